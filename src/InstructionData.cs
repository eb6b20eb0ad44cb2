/*
 * Per-address breakpoint record stored in RtxProcessDataItem's dictionary. Being a struct, it is
 * copied on every read, but InstrBpList remains one list shared by all the copies.
 */
using System;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.Symbols;

namespace RennoLix.RtBaseDm
{
    //Define Structure 
    public struct InstructionData
    {
        public UInt64 InstructionPointer;
        public bool bReported ;
        public byte Instruction ;
        public System.Collections.Generic.List<DkmRuntimeInstructionBreakpoint> InstrBpList ; 
    }
}
