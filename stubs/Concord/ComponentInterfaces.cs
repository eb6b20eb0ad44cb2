// Stand-in for the Visual Studio debugger engine (Concord): the interfaces through which the debugger calls a base
// debug monitor, each with the members the component implements. Not shipped; it runs the component under Mono.
using System;
using System.Collections.ObjectModel;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Exceptions;
using Microsoft.VisualStudio.Debugger.Start;
using Microsoft.VisualStudio.Debugger.Stepping;
using Microsoft.VisualStudio.Debugger.Symbols;
using Microsoft.VisualStudio.Debugger.ThreadProperties;

namespace Microsoft.VisualStudio.Debugger.ComponentInterfaces
{
    public interface IDkmMemoryOperation
    {
        int ReadMemory(DkmProcess process, ulong address, DkmReadMemoryFlags flags, byte[] buffer);
        byte[] ReadMemoryString(DkmProcess process, ulong address, DkmReadMemoryFlags flags, ushort characterSize, int maxCharacters);
        void WriteMemory(DkmProcess process, ulong address, byte[] data);
        void InvisibleWriteMemory(DkmProcess process, ulong address, byte[] data);
    }

    public interface IDkmVolatileMemoryOperation
    {
        void VolatileReadMemory(DkmProcess process, ulong address, byte[] buffer);
        void VolatileWriteMemory(DkmProcess process, ulong address, byte[] data);
    }

    public interface IDkmAsyncBreak
    {
        void AsyncBreak(DkmProcess process, bool stopImmediately);
    }

    public interface IDkmBaseFuncEvalService
    {
        void BeginFuncEvalExecution(DkmThread thread, DkmFuncEvalFlags flags);
    }

    public interface IDkmContinueExecution
    {
        void ContinueExecution(DkmThread thread);
    }

    public interface IDkmExceptionController
    {
        bool CanModifyProcessing(DkmExceptionInformation exception);
        void SquashProcessing(DkmExceptionInformation exception);
    }

    public interface IDkmInstructionStepper
    {
        void EnableSingleStep(DkmSingleStepRequest singleStepRequest);
        void ClearSingleStep(DkmSingleStepRequest singleStepRequest);
    }

    public interface IDkmRuntimeMonitorBreakpointHandler
    {
        void EnableRuntimeBreakpoint(DkmRuntimeBreakpoint runtimeBreakpoint);
        void TestRuntimeBreakpoint(DkmRuntimeBreakpoint runtimeBreakpoint);
        void DisableRuntimeBreakpoint(DkmRuntimeBreakpoint runtimeBreakpoint);
    }

    public interface IDkmExtendedRegisters
    {
        DkmUnwoundRegister[] GetExtendedRegisters(DkmThread thread);
        void SetExtendedRegisterValue(DkmThread thread, int registerIndex, ReadOnlyCollection<byte> value);
    }

    public interface IDkmThreadContextOperation
    {
        void SetContext(DkmThread thread, byte[] context);
        void GetContext(DkmThread thread, int contextFlags, byte[] context);
    }

    public interface IDkmThreadSuspension
    {
        uint Suspend(DkmThread thread, bool internalSuspension);
        uint Resume(DkmThread thread, bool internalSuspension);
        uint GetSuspensionCount(DkmThread thread, bool showInternal);
        uint GetDebuggerSuspensionCount(DkmThread thread);
    }

    public interface IDkmVolatileThreadProperties
    {
        void GetVolatileProperties(DkmThread thread, out int priority, out ulong affinityMask);
        DkmVolatileThreadFlags GetVolatileFlags(DkmThread thread);
    }

    public interface IDkmModuleSymbolsLoaded
    {
        void RaiseSymbolsLoadedEvent(DkmModuleInstance moduleInstance, DkmModule module, bool isReload);
    }

    public interface IDkmStartDebuggingOperations
    {
        DkmProcess AttachToProcess(DkmProcessAttachRequest request);
        DkmLaunchedProcessInfo LaunchDebuggedProcess(DkmProcessLaunchRequest request);
        DkmProcess ResumeDebuggedProcess(DkmProcessLaunchRequest request, Guid uniqueProcessId);
    }

    public interface IDkmStopDebuggingOperations
    {
        void Detach(DkmProcess process);
        void Terminate(DkmProcess process, int exitCode);
    }

    public interface IDkmPerformanceMeasurement140
    {
        void QueryPerformanceCounters(DkmProcess process, DkmWorkList workList, DkmCompletionRoutine<DkmPerformanceCountersAsyncResult> completionRoutine);
    }
}
