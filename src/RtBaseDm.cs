/*
 * Declares the lock modes used by the process and thread data items, and a static table of
 * configuration values shared by the debug monitor. The table holds component GUIDs, the engine
 * load context, the accepted engine versions, and the status codes that mean success from the
 * native utility calls.
 */
using System;

using Microsoft.VisualStudio.Debugger;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Native;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using System.ComponentModel;
using Microsoft.VisualStudio.Debugger.Stepping;
using Microsoft.VisualStudio.Debugger.Symbols;
using System.Windows.Forms;
using System.ServiceProcess;
using Microsoft.VisualStudio.Debugger.Start;

namespace RennoLix.RtBaseDm

    {
     /// <summary>
     /// Each value selects a ReaderWriterLockSlim mode in AcquireLock and ReleaseLock. Those
     /// methods test only Read and Write and treat any other value as upgradeable read.
     /// </summary>
     public enum LockType
    {
        Read = 0x01,
        Write = 0x02,
        UpgradeableRead = 0x03
    }

    public static class RtxConfigData
    {
        // Component GUID for RTSSDbgLib.dll
        public static readonly Guid RtComponentIdGuid = new Guid("8AE3C36B-4E13-4F50-99AA-1F02D783640D");

        // Component GUID for RtxDebugger.dll
        public static readonly Guid RtBaseDmIdGuid = new Guid("BE05B74B-77CE-42EF-9169-10DB4EEF62D1");

        // Context used to load native engine
        public static readonly string LoadContext = "RtBaseDm";

        // BdmDbgEng.dll version 
        public static UInt32 RtxBaseDmVersionCurrent = 6;
        /// <summary>
        /// Both version values are static fields, not constants or readonly, so unlike the values
        /// below they can be reassigned at run time.
        /// </summary>
        public static UInt32 RtxBaseDmVersionMinimum = 6;

        // Success values returned by RtBaseDmUtil.dll
        public const UInt32 UTIL_INIT_SUCCESS = 0;
        /// <summary>
        /// Every utility success code is zero, so comparing a status against any of them is the
        /// same as comparing it against 0.
        /// </summary>
        public const UInt32 UTIL_CHECK_DBG_VERSION_SUCCESS = 0;
        public const UInt32 UTIL_CREATE_DBGD_PROCESS_SUCCESS = 0;
        public const UInt32 UTIL_DEBUG_ACTIVE_PROCESS_SUCCESS = 0;
        public const UInt32 UTIL_CONTINUE_DEBUG_EVENT_SUCCESS = 0;
        public const UInt32 UTIL_READ_MEMORY_SUCCESS = 0;
        public const UInt32 UTIL_READ_MEM_POINTER_SUCCESS = 0;
        public const UInt32 UTIL_WRITE_MEMORY_SUCCESS = 0;
        public const UInt32 UTIL_ENABLE_INSTRUCTION_BP_SUCCESS = 0;
        public const UInt32 UTIL_RESTORE_ORIGINAL_INSTRUCTION_SUCCESS = 0;
        public const UInt32 UTIL_SET_TRAP_FLAG_SUCCESS = 0;
        public const UInt32 UTIL_CLEAR_TRAP_FLAG_SUCCESS = 0;
        public const UInt32 UTIL_REWIND_RIP_SUCCESS = 0;
        public const UInt32 UTIL_RESET_RIP_SUCCESS = 0;
        public const UInt32 UTIL_SET_CONTEXT_SUCCESS = 0;
        public const UInt32 UTIL_GET_THREAD_PROPERTIES_SUCCESS = 0;
        public const UInt32 UTIL_GET_RTSS_CPU_FEATURES_SUCCESS = 0;

        // x86 breakpoint instruction
        public const Byte INT3_INSTRUCTION = 0xCC;

        /// <summary>
        /// Matches the Windows MAX_PATH limit of 260 characters, including the terminating null.
        /// </summary>
        public const Int32 MAX_PATH = 260;
    }
}
