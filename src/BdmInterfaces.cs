/*
 * Drives a debugged real-time process for the Visual Studio debug engine through a native utility
 * layer, the NativeMethods.Util* calls. Instance methods are called by the debugger. Most either
 * call the native layer at once, or queue a work item on the process's BdmProcessContext and block
 * on its WaitHandle until the event thread runs the matching static EventThread* handler; that
 * thread also handles native debug events. Per-process state lives in RtxProcessDataItem (the
 * address-keyed InstructionData breakpoint table, frozen-break, load and exit flags) and
 * per-thread state in RtxThreadDataItem (pending single step, saved breakpoint address,
 * embedded-break flag, suspension counts), guarded by their read/write locks and BreakpointMutex.
 * A software breakpoint writes INT3 over one code byte, puts the saved byte back when hit, rewinds
 * the instruction pointer, and is armed again on the following single-step event.
 */
using System;
using System.Diagnostics;

namespace RennoLix.RtBaseDm
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using Microsoft.VisualStudio.Debugger;
    using Microsoft.VisualStudio.Debugger.Breakpoints;
    using Microsoft.VisualStudio.Debugger.CallStack;
    using Microsoft.VisualStudio.Debugger.Clr;
    using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
    using Microsoft.VisualStudio.Debugger.DefaultPort;
    using Microsoft.VisualStudio.Debugger.Evaluation;
    using Microsoft.VisualStudio.Debugger.Exceptions;
    using Microsoft.VisualStudio.Debugger.Native;
    using Microsoft.VisualStudio.Debugger.Start;
    using Microsoft.VisualStudio.Debugger.Stepping;
    using Microsoft.VisualStudio.Debugger.Symbols;
    using Microsoft.VisualStudio.Debugger.ThreadProperties;
    using System.Windows.Forms;

    /// <summary>
    /// Instance members are the interface entry points the debugger calls. The public static
    /// EventThread* members and the helpers take the process or thread objects they work on as
    /// arguments, so the class itself holds no state beyond its constants.
    /// </summary>
    public sealed class BdmInterfaces :
        IDkmMemoryOperation,
        IDkmVolatileMemoryOperation,
        IDkmAsyncBreak,
        IDkmBaseFuncEvalService,
        IDkmContinueExecution,
        IDkmExceptionController,
        IDkmInstructionStepper,
        IDkmRuntimeMonitorBreakpointHandler,
        IDkmExtendedRegisters,
        IDkmThreadContextOperation,
        IDkmThreadSuspension,
        IDkmVolatileThreadProperties,
        IDkmModuleSymbolsLoaded,
        IDkmStartDebuggingOperations,
        IDkmStopDebuggingOperations,
        IDkmPerformanceMeasurement140
    {
        /// <summary>
        /// Upper bounds, in milliseconds, for blocking on a queued work item's WaitHandle: function
        /// evaluation, continue, symbols loaded, terminate and process start each have their own.
        /// DetachMilliSecondsTimeout is scaled per breakpoint and per thread in Detach. When a wait
        /// expires, the caller throws ApplicationException.
        /// </summary>
        private const int FuncEvalWorkItemTimeOut = 5000;  // milliseconds
        private const int ContinueExecutionWorkItemTimeOut = 5000;  // milliseconds
        private const int SymbolLoadMillisecondsTimeout = 5000;
        private const int TerminateMillisecondsTimeout = 5000;
        private const int StartThreadMillisecondsTimeout = 30000;
        private const int DetachMilliSecondsTimeout = 1000;
        /// <summary>
        /// Sets the size of the unmanaged buffer Terminate allocates for the process enumeration:
        /// this many DBG_RTX_ENUM_PROCESSES_RETURN records.
        /// </summary>
        private const int MaxEnumeratedProcesses = 1000;
        private const uint UTIL_READ_MEMORY_PARTIAL = 299;  // ERROR_PARTIAL_COPY
        private const uint ERROR_INVALID_PARAMETER = 87;
        /// <summary>
        /// HRESULT values thrown as DkmExceptionCode inside DkmException. E_DKM_MEMORY_ACCESS
        /// covers a zero address and failed reads or writes in ReadMemory, ReadMemoryString,
        /// WriteMemory and enableInstructionBreakpoint.
        /// </summary>
        private const int E_DKM_MEMORY_ACCESS = unchecked((int)0x92330010);
        private const int E_DKM_INVALID_LENGTH = unchecked((int)0x92330031);
        private const int E_DKM_BREAKPOINT_WRITE = unchecked((int)0x92330002);
        private const int E_DKM_FAIL = unchecked((int)0x80004005);
        private const int E_DKM_BREAKPOINT_REENABLE = unchecked((int)0x80040160);
        /// <summary>
        /// Windows group names tested by HasSubsysStartPermissions; membership in either one is
        /// enough.
        /// </summary>
        private static readonly string RTX64_ADMIN_GROUP = "RTX64Administrators";
        private static readonly string WIN_ADMIN_GROUP = "Administrators";

        /// <summary>
        /// Every call throws NotImplementedException, so the invisible-write path of
        /// IDkmMemoryOperation is unavailable for this process.
        /// </summary>
        public void InvisibleWriteMemory(DkmProcess process, UInt64 address, byte[] data)
        {
            throw new NotImplementedException("RTSS Debugger: InvisibleWriteMemory is not supported");
        }

        // Returns the number of bytes successfully read.
        public int ReadMemory(DkmProcess process, UInt64 address, DkmReadMemoryFlags flags, byte[] buffer)
        {
            // Address 0 is refused before any native call, so a null pointer in the target fails
            // with the same memory-access code as an unreadable page.
            if (address == 0)
            {
                throw new DkmException((DkmExceptionCode)E_DKM_MEMORY_ACCESS);
            }

            uint bufLength = (uint)buffer.Length;

            // Looks up the data item attached to the DkmProcess in
            // EventThreadResumeDebuggedProcess; it supplies the instance key and process handle
            // that every Util call needs.
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(process);

            //
            // Read process memory.
            //

            uint bytesRead = 0;

            uint Status = NativeMethods.UtilReadMemory(processDataItem.InstanceKey,
                                                       processDataItem.hProcess,
                                                       address,
                                                       bufLength,
                                                       buffer,
                                                       ref bytesRead);

            // On success the count reported by the native layer is returned. Any status other than
            // success, or a partial copy without ExecutableOnly, falls through to the throw at the
            // end.
            if (Status == RtxConfigData.UTIL_READ_MEMORY_SUCCESS)
            {
                return (int)bytesRead;
            }
            else if (Status == UTIL_READ_MEMORY_PARTIAL)
            {
                //
                // Only part of the memory could be read; this is accepted
                // only when the caller passed the matching flag.
                //

                if (flags.HasFlag(DkmReadMemoryFlags.ExecutableOnly))
                {
                    return (int)bytesRead;
                }
            }

            throw new DkmException((DkmExceptionCode)E_DKM_MEMORY_ACCESS);
        }


        // Reads a string of the given character size and at most maxCharacters characters from the specified address.
        // Returns the bytes read up to and including the terminating 0. If no terminating 0 is found, all bytes read
        // are returned when the API version supports it; otherwise null is returned, which the debugger treats as an
        // empty string. Returns null as well if nothing could be read.
        public byte[] ReadMemoryString(DkmProcess process, UInt64 address, DkmReadMemoryFlags flags, UInt16 characterSize, int maxCharacters)
        {
            if (address == 0)
            {
                throw new DkmException((DkmExceptionCode)E_DKM_MEMORY_ACCESS);
            }

            if (maxCharacters < 1)
            {
                throw new DkmException((DkmExceptionCode)E_DKM_INVALID_LENGTH);
            }
            if ((characterSize == 0) || (characterSize > 2))
            {
                throw new System.ArgumentException("RTSS Debugger: ReadMemoryString: Invalid characterSize", "characterSize");
            }

            // Sized for the full character limit in one native call. For example, maxCharacters
            // 260 with characterSize 2 reads up to 520 bytes.
            byte[] buffer = new byte[maxCharacters * characterSize];
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(process);

            uint bytesRead = 0;

            uint Status = NativeMethods.UtilReadMemory(processDataItem.InstanceKey,
                                                       processDataItem.hProcess,
                                                       address,
                                                       (uint)buffer.Length,
                                                       buffer,
                                                       ref bytesRead);

            // Note: UtilReadMemory's return values of RtxConfigData.UTIL_READ_MEMORY_SUCCESS and
            // UTIL_READ_MEMORY_PARTIAL have the same meaning with respect to a call
            // to ReadMemoryString. Note that though UtilReadMemory may have returned UTIL_READ_MEMORY_PARTIAL,
            // ReadMemoryString should signal a memory error if flags lacks DkmReadMemoryFlags.ExecutableOnly.

            if ((Status != RtxConfigData.UTIL_READ_MEMORY_SUCCESS) &&
                (Status != UTIL_READ_MEMORY_PARTIAL) ||
                    ((Status == UTIL_READ_MEMORY_PARTIAL)
                       && (!flags.HasFlag(DkmReadMemoryFlags.ExecutableOnly))))
            {
                throw new DkmException((DkmExceptionCode)E_DKM_MEMORY_ACCESS);
            }

            // A read that returned no bytes at all gives null, even though the status check above
            // passed.
            if (bytesRead == 0)
            {
                return null;
            }

            byte[] ret = null;

            if (characterSize == 1)
            {
                // Scans for the first zero byte. Reading the bytes 'a', 'b', 0 gives eos 2, so
                // returnSize 3 returns both characters plus the terminator. When no zero byte
                // exists, eos stays 0, and the eos == 0 branch below tells this apart from an
                // empty string only by looking at buffer[0].
                uint i = 0;
                uint eos = 0;
                for (i = 0; i < bytesRead; i++)
                {
                    if (buffer[i] == 0)
                    {
                        eos = i;
                        break;
                    }  
                }

                if (eos > maxCharacters)
                {
                    // Note that if we did not find a zero terminating character in the buffer,
                    // we must not return more than the maximum number of characters available.
                    eos = (uint)maxCharacters;
                }

                uint returnSize = eos + 1;
                // When eos is 0, newer API versions get every byte read if no terminator was
                // found, or the terminator alone, and older ones get null, which the debugger
                // shows as an empty string.
                if (eos == 0)
                {
                    if (DkmComponentManager.IsApiVersionSupported(DkmApiVersion.VS15RTM))
                    {
                        if (buffer[0] != 0)
                            returnSize = bytesRead;
                    }
                    else
                    {
                        return null;
                    }
                }

                // Copies from the start of the read buffer, so the result begins at address.
                // returnSize is either eos + 1, with eos an index inside the bytes read, or
                // bytesRead itself.
                ret = new byte[returnSize];
                Buffer.BlockCopy(buffer, 0, ret, 0, ret.Length);

            }
            else if (characterSize == 2)
            {
                // Unicode strings are 2 bytes each. 
                uint bytes = bytesRead / 2;
                // Reinterprets the bytes as 16-bit units in host byte order; bytes counts whole
                // characters, so 6 bytes read give 3 units.
                ushort[] memory = new ushort[bytes];
                Buffer.BlockCopy(buffer, 0, memory, 0, (int)bytesRead);

                uint i = 0;
                uint eos = 0;
                for (i = 0; i < bytes; i++)
                {
                    if (memory[i] == 0)
                    {
                        eos = i;
                        break;
                    }
                }

                // Example: the units 'h', 'i', 0 give eos 2 and returnSize (2 + 1) * 2 = 6 bytes
                // including the terminator. With no zero unit, eos stays 0 and the branch below
                // decides.
                uint returnSize = (eos + 1) * 2;
                if (eos == 0)
                {
                    if (DkmComponentManager.IsApiVersionSupported(DkmApiVersion.VS15RTM))
                    {
                        // On newer API versions a missing terminator returns every whole character
                        // read (bytes * 2). A string whose first unit is 0 keeps returnSize 2,
                        // which is just the terminator.
                        if ((bytes == 0) || (memory[0] != 0))
                            returnSize = bytes * 2;
                    }
                    else
                    {
                        return null;
                    }
                }

                if (eos > maxCharacters)
                {
                    returnSize = (uint)((maxCharacters + 1) * 2);
                }

                ret = new byte[returnSize];
                // Copies the bytes straight back out of the 16-bit array, so no byte-order
                // conversion takes place.
                Buffer.BlockCopy(memory, 0, ret, 0, ret.Length);
            }

            return ret;
        }

        /// <summary>
        /// A zero address and empty data are rejected up front with different codes. Only a success
        /// status is accepted and no count is returned, so the caller sees either a completed write
        /// or a DkmException.
        /// </summary>
        public void WriteMemory(DkmProcess process, UInt64 address, byte[] data)
        {
            if (address == 0)
            {
                throw new DkmException((DkmExceptionCode)E_DKM_MEMORY_ACCESS);
            }

            if (data.Length < 1)
            {
                throw new DkmException((DkmExceptionCode)E_DKM_FAIL);
            }

            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(process);

            uint Status = NativeMethods.UtilWriteMemory(processDataItem.InstanceKey,
                                                        processDataItem.hProcess, 
                                                        address, 
                                                        (uint)data.Length, 
                                                        data);

            if (Status != RtxConfigData.UTIL_WRITE_MEMORY_SUCCESS)
            {
                throw new DkmException((DkmExceptionCode)E_DKM_MEMORY_ACCESS);
            }
        }

        public void VolatileReadMemory(DkmProcess process, UInt64 address, byte[] buffer)
        {
            // Called with flags None, so a partial copy throws here; the byte count ReadMemory
            // returns is dropped.
            ReadMemory(process, address, DkmReadMemoryFlags.None, buffer);
        }

        public void VolatileWriteMemory(DkmProcess process, UInt64 address, byte[] data)
        {
            // Uses the same path as WriteMemory, with no separate handling for volatile writes.
            WriteMemory(process, address, data);
        }

        /// <summary>
        /// Suspends every thread through its data item before queuing, so the target stops running
        /// at once even though the break is reported later on the event thread. The false argument
        /// is the same internalSuspension value that Suspend forwards for debugger-requested
        /// suspensions.
        /// </summary>
        public void AsyncBreak(DkmProcess processObject, bool stopImmediately)
        {
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);

            DkmThread[] threadList = processObject.GetSystemThreads();
            foreach (DkmThread thread in threadList)
            {
                RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(thread);
                threadDataItem.SuspendThread(false);
            }

            // stopImmediately selects the work item the event thread gets.
            // EventThreadAsyncBreakImmediate reports an ImmediateBreak and
            // EventThreadAsyncBreakFrozen a FrozenBreak; both then settle the threads suspended
            // here.
            if (stopImmediately)
            {
                AsyncBreakImmediateWorkItem asyncBreakImmediateWorkItem = new AsyncBreakImmediateWorkItem(processObject);
                processDataItem.BdmProcess.InsertQueue(asyncBreakImmediateWorkItem);

                return;
            }

            AsyncBreakFrozenWorkItem asyncBreakFrozenWorkItem = new AsyncBreakFrozenWorkItem(processObject);
            processDataItem.BdmProcess.InsertQueue(asyncBreakFrozenWorkItem);
        }

        /// <summary>
        /// Runs on the event thread for AsyncBreak with stopImmediately set. The break is reported
        /// on the main thread object stored by EventThreadCompleteProcessInitialization. No native
        /// debug event is continued, since the target was stopped by suspending its threads.
        /// </summary>
        public static void EventThreadAsyncBreakImmediate(BdmProcessContext bdmProcess, AsyncBreakImmediateWorkItem asyncBreakImmediateWorkItem)
        {
            DkmProcess processObject = asyncBreakImmediateWorkItem.Process;
            stoppingEventStart(processObject);

            // Sits between stoppingEventStart and StoppingEventProcessingContinue, the same
            // bracket every stop report in this class uses.
            processObject.OnAsyncBreakComplete(DkmAsyncBreakStatus.ImmediateBreak, bdmProcess.ThreadObjectMain);

            //
            // Call the stopping event completion routine.
            //
            DkmStoppingEventProcessingNextAction nextAction = processObject.StoppingEventProcessingContinue();
            switch (nextAction)
            {
                // ResumeTarget undoes the suspension that AsyncBreak applied to each thread.
                case DkmStoppingEventProcessingNextAction.ResumeTarget:
                    DkmThread[] threads = processObject.GetSystemThreads();
                    foreach (DkmThread t in threads)
                    {
                        RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(t);
                        threadDataItem.ResumeThread(false);
                    }
                    break;

                // When the debugger stays stopped, the threads remain suspended and the
                // frozen-break flag records this. EventThreadContinueExecution,
                // EventThreadTerminate and EventThreadDetach then resume each thread instead of
                // continuing a debug event, and clear the flag.
                case DkmStoppingEventProcessingNextAction.SlipTarget:
                case DkmStoppingEventProcessingNextAction.EnterStoppedState:
                    RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);
                    processDataItem.ModifyFrozenBreakFlag(true);
                    break;

                default:
                    // This is programmer error. Should never get here.
                    throw new InvalidOperationException("RTSS Debugger: EventThreadAsyncBreakImmediate: unexpected nextAction");
            }
        }

        /// <summary>
        /// Same sequence as EventThreadAsyncBreakImmediate, but reports FrozenBreak and takes the
        /// main thread object from the data item's BdmProcess instead of the passed context.
        /// </summary>
        public static void EventThreadAsyncBreakFrozen(BdmProcessContext bdmProcess, AsyncBreakFrozenWorkItem asyncBreakFrozenWorkItem)
        {
            DkmProcess processObject = asyncBreakFrozenWorkItem.Process;
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);

            stoppingEventStart(processObject);

            processObject.OnAsyncBreakComplete(DkmAsyncBreakStatus.FrozenBreak, processDataItem.BdmProcess.ThreadObjectMain);

            //
            // Call the stopping event completion routine.
            //
            DkmStoppingEventProcessingNextAction nextAction = processObject.StoppingEventProcessingContinue();
            switch (nextAction)
            {
                case DkmStoppingEventProcessingNextAction.ResumeTarget:
                    DkmThread[] threads = processObject.GetSystemThreads();
                    foreach (DkmThread t in threads)
                    {
                        RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(t);
                        threadDataItem.ResumeThread(false);
                    }
                    break;

                case DkmStoppingEventProcessingNextAction.SlipTarget:
                case DkmStoppingEventProcessingNextAction.EnterStoppedState:
                    processDataItem.ModifyFrozenBreakFlag(true);
                    break;

                default:
                    // This is programmer error. Should never get here.
                    throw new InvalidOperationException("RTSS Debugger: EventThreadAsyncBreakImmediate: unexpected nextAction");
            }
        }

        /// <summary>
        /// Handles a single-step event on a thread whose async-break flag is set, as routed by
        /// EventThreadSingleStep. The break is reported as ActiveBreak on that thread, and
        /// stoppingEventComplete then continues the native event or leaves it pending.
        /// </summary>
        private static void eventThreadAsyncBreakActive(DkmProcess processObject, 
                                                        DkmThread threadObject,
                                                        ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);

            // The timer is stopped first. Then every thread's async-break flag and trap flag are
            // cleared, so the remaining threads stop taking part in the break before it is
            // reported.
            processDataItem.DisableAsyncBreakTimer();

            DkmThread[] threadList = processObject.GetSystemThreads();

            RtxThreadDataItem threadDataItem = null;
            for (int i = 0; i < threadList.Length; i++)
            {
                threadDataItem = RtxThreadDataItem.GetInstance(threadList[i]);
                threadDataItem.ModifyAsyncBreakFlag(false);
                // If the trap flag cannot be cleared on some thread, a Win32Exception aborts
                // before the break is reported, and the threads later in the list are left
                // untouched.
                uint Status = NativeMethods.UtilClearSingleStep(processDataItem.InstanceKey, threadDataItem.hThread);

                if (Status != RtxConfigData.UTIL_CLEAR_TRAP_FLAG_SUCCESS)
                {
                    throw new Win32Exception((int)Status, "RTSS Debugger: eventThreadAsyncBreakActive: Error disabling single step");
                }
            }

            stoppingEventStart(processObject);
            processObject.OnAsyncBreakComplete(DkmAsyncBreakStatus.ActiveBreak, threadObject);
            stoppingEventComplete(processObject, ref utilDebugEvent);
        }

        /// <summary>
        /// Queues the request and blocks for up to FuncEvalWorkItemTimeOut (5000 ms) until
        /// EventThreadFuncEval sets the handle; on timeout an ApplicationException is thrown.
        /// </summary>
        public void BeginFuncEvalExecution(DkmThread threadObject, DkmFuncEvalFlags flags)
        {
            FuncEvalWorkItem funcEvalWorkItem = new FuncEvalWorkItem(threadObject, flags);
            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(threadObject);
            threadDataItem.BdmProcess.InsertQueue(funcEvalWorkItem);

            bool timedOut = !funcEvalWorkItem.WaitHandle.WaitOne(FuncEvalWorkItemTimeOut);
            if (timedOut)
            {
                throw new ApplicationException("RTSS Debugger: BeginFuncEvalExecution timeout");
            }

            return;
        }

        public static void EventThreadFuncEval(FuncEvalWorkItem funcEvalWorkItem)
        {
            DkmThread threadObject = funcEvalWorkItem.Thread;
            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(threadObject);

            // The thread's pending debug event is continued with DBG_CONTINUE, letting the
            // evaluation run, only when the debugger answers true; otherwise the thread stays
            // stopped. The handle below is set after this decision.
            if (threadObject.OnBeginFuncEvalExecution(funcEvalWorkItem.FuncEvalFlags))
            {
                int Status = (int)NativeMethods.UtilContinueDebugEvent(threadDataItem.BdmProcess.InstanceKey,
                                                                       threadDataItem.BdmProcess.ProcessId,
                                                                       threadDataItem.ThreadId,
                                                                       (uint)DebugContinueStatus.DBG_CONTINUE);
                if (Status != RtxConfigData.UTIL_CONTINUE_DEBUG_EVENT_SUCCESS)
                {
                    throw new Win32Exception(Status, "RTSS Debugger: EventThreadFuncEval: UtilContinueDebugEvent failed");
                }
            }

            funcEvalWorkItem.WaitHandle.Set();
        }

        /// <summary>
        /// Blocks the calling thread until the event thread has run EventThreadContinueExecution,
        /// or until ContinueExecutionWorkItemTimeOut (5000 ms) passes.
        /// </summary>
        public void ContinueExecution(DkmThread threadObject)
        {
            ContinueExecutionWorkItem continueExecutionWorkItem = new ContinueExecutionWorkItem(threadObject);
            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(threadObject);

            // A thread stopped by EventThreadBreakpointHit with bRestoreSingleStep has both
            // BreakpointAddress and IsStoppedForEmbeddedBreak set, and UtilResetRip adjusts its
            // instruction pointer before it runs again. Only the flag is cleared here:
            // BreakpointAddress stays for EventThreadSingleStep, which re-arms the breakpoint at
            // that address.
            if (threadDataItem.BreakpointAddress != 0 && threadDataItem.IsStoppedForEmbeddedBreak != 0)
            {
                RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(threadObject.Process);
                uint Status = NativeMethods.UtilResetRip(processDataItem.InstanceKey,
                                                         processDataItem.hProcess,
                                                         threadDataItem.hThread,
                                                         false);

                if (Status != RtxConfigData.UTIL_RESET_RIP_SUCCESS)
                {
                    throw new Win32Exception((int)Status, "RTSS Debugger: ContinueExecution: Unable to reset instruction pointer");
                }

                threadDataItem.IsStoppedForEmbeddedBreak = 0;
            }

            // The reset above runs on the calling thread before queuing, so the event thread
            // continues a thread whose context is already adjusted.
            threadDataItem.BdmProcess.InsertQueue(continueExecutionWorkItem);
            bool timedOut = !continueExecutionWorkItem.WaitHandle.WaitOne(ContinueExecutionWorkItemTimeOut);
            if (timedOut)
            {
                throw new ApplicationException("RTSS Debugger: ContinueExecution timeout");
            }
        }

        /// <summary>
        /// Runs on the event thread for ContinueExecution. OnContinueExecution decides whether the
        /// target resumes; when it returns false, nothing is continued and Status keeps its initial
        /// 0.
        /// </summary>
        public static void EventThreadContinueExecution(ContinueExecutionWorkItem conExWorkItem)
        {
            DkmThread threadObject = conExWorkItem.Thread;
            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(threadObject);
            DkmProcess processObject = threadDataItem.BdmProcess.ProcessObject;
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);

            bool resume = threadObject.OnContinueExecution();
            uint Status = 0;

            if (resume)
            {
                // Without a frozen break, continuing the thread's pending native event is enough.
                // After a frozen break, which AsyncBreak brought about by suspending threads,
                // every thread is resumed instead and the flag is cleared.
                if (!processDataItem.IsFrozenBreakSet)
                {
                    Status = NativeMethods.UtilContinueDebugEvent(threadDataItem.BdmProcess.InstanceKey,
                                                              threadDataItem.BdmProcess.ProcessId,
                                                              threadDataItem.ThreadId,
                                                              (uint)DebugContinueStatus.DBG_CONTINUE);
                }
                else
                {
                    // Needed when modifying breakpoints while frozen.
                    DkmThread[] threadList = processObject.GetSystemThreads();

                    foreach (DkmThread t in threadList)
                    {
                        threadDataItem = RtxThreadDataItem.GetInstance(t);
                        threadDataItem.ResumeThread(false);
                    }
                    processDataItem.ModifyFrozenBreakFlag(false);
                }
            }

            // The handle is set before the status check. The waiting ContinueExecution therefore
            // returns even when continuing failed, and the Win32Exception is raised on the event
            // thread.
            conExWorkItem.WaitHandle.Set();

            if (Status != RtxConfigData.UTIL_CONTINUE_DEBUG_EVENT_SUCCESS)
            {
                throw new Win32Exception((int)Status, "RTSS Debugger: EventThreadContinueExecution: UtilContinueDebugEvent failed");
            }
        }

        /// <summary>
        /// Dispatches on the tag: instruction breakpoints go to disableInstructionBreakpoint, and
        /// anything else is treated as a hardware data breakpoint, which throws
        /// NotImplementedException.
        /// </summary>
        public void DisableRuntimeBreakpoint(DkmRuntimeBreakpoint runtimeBreakpoint)
        {
            if (runtimeBreakpoint.TagValue == DkmRuntimeBreakpoint.Tag.InstructionBreakpoint)
            {
                DkmRuntimeInstructionBreakpoint instrBpObj = runtimeBreakpoint as DkmRuntimeInstructionBreakpoint;
                disableInstructionBreakpoint(runtimeBreakpoint.Process, instrBpObj);
            }
            else
            {
                DkmRuntimeHardwareDataBreakpoint dataBpObj = runtimeBreakpoint as DkmRuntimeHardwareDataBreakpoint;
                disableDataBreakpoint(runtimeBreakpoint.Process, dataBpObj);
            }
        }

        private static void disableDataBreakpoint(DkmProcess processObject,
                                                  DkmRuntimeHardwareDataBreakpoint dataBp)
        {
            throw new NotImplementedException("RTSS Debugger: disableDataBreakpoint: Data Breakpoints are not supported");
        }

        /// <summary>
        /// Removes this breakpoint object from the table entry for its address and writes the saved
        /// byte back when it was the last object there. The runtime breakpoint's data item is
        /// marked disabled, so a later enable can reuse it.
        /// </summary>
        public static void disableInstructionBreakpoint(DkmProcess processObject,
                                                               DkmRuntimeInstructionBreakpoint instrBpObj)
        {
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);
            // The write lock is taken before BreakpointMutex, in the order the event thread takes
            // them. The callees take the same mutex again, which works because a Mutex can be
            // re-entered by its owning thread.
            processDataItem.AcquireLock(LockType.Write);
            processDataItem.BreakpointMutex.WaitOne();

            try
            {
                // Once EventThreadExitProcess, Terminate or a detach has set bExitInProgress,
                // disabling is skipped; the finally block still releases both locks.
                if (processDataItem.bExitInProgress)
                {
                    // Nothing to do, unloading in progress
                    return;
                }

                // Native and CLR addresses both carry a CPU instruction pointer, which is the key
                // of the breakpoint table; other address kinds are rejected by the switch.
                UInt64 instructionPointer = instrBpObj.InstructionAddress.CPUInstructionPart.InstructionPointer;

                DkmInstructionAddress.Tag tagValue = instrBpObj.InstructionAddress.TagValue;
                switch (tagValue)
                {
                    case DkmInstructionAddress.Tag.NativeAddress:
                    case DkmInstructionAddress.Tag.ClrAddress:
                        deleteInstructionBreakpoint(processDataItem, instrBpObj, instructionPointer);

                        RtxRuntimeBreakpointDataItem rtBpDataItem = RtxRuntimeBreakpointDataItem.GetInstance(instrBpObj);

                        if (rtBpDataItem != null)
                        {
                            // bDisabled lets enableInstructionBreakpoint recognise this breakpoint
                            // object later, so it skips creating a second data item.
                            rtBpDataItem.bDisabled = true;
                        }

                        break;

                    default:
                        throw new ArgumentException("RTSS Debugger: disableInstructionBreakpoint: Unsupported TagValue", "instrBpObj");
                }

            }
            finally
            {
                processDataItem.BreakpointMutex.ReleaseMutex();
                processDataItem.ReleaseLock(LockType.Write);
            }
        }

        // Assumes exclusive access to process control structure
        private static void deleteInstructionBreakpoint(RtxProcessDataItem processDataItem,
                                                                 DkmRuntimeInstructionBreakpoint instrBpObj,
                                                                 UInt64 instructionPointer)
        {
            // Looks up the table entry for the address. A missing entry throws
            // InvalidOperationException, which the caller's finally blocks pass on after releasing
            // their locks.
            InstructionData instrData = new InstructionData();
            processDataItem.BreakpointMutex.WaitOne();

            try
            {
                bool bStatus = processDataItem.GetInstructionData(instructionPointer, ref instrData);
                if (bStatus == false)
                {
                    throw new InvalidOperationException("RTSS Debugger: deleteInstructionBreakpoint: Error clearing breakpoint");
                }

                // Remove drops only the first matching object. If the same object was added twice,
                // one copy remains and the INT3 stays in place.
                instrData.InstrBpList.Remove(instrBpObj);

                // Purge unloaded breakpoint objects, if any
                if (instrData.InstrBpList.Count > 0)
                {
                   purgeUnloadedBreakpointObjects(processDataItem, instrData);
                }

                // There are remaining breakpoints for this INT3 instruction; keep it.
                if (instrData.InstrBpList.Count > 0)
                {
                    return;
                }

                byte instruction = instrData.Instruction;

                // The entry leaves the table before the byte is restored. A single-step event that
                // arrives later finds no entry, so reenableBreakpoint does not write INT3 back.
                processDataItem.ThreadSafeInstructionDictRemove(instructionPointer);

                uint Status = NativeMethods.UtilRestoreOriginalInstruction(processDataItem.InstanceKey,
                                                                           processDataItem.hProcess,
                                                                           instructionPointer,
                                                                           instruction);

                if (Status != RtxConfigData.UTIL_RESTORE_ORIGINAL_INSTRUCTION_SUCCESS)
                {
                    // During process exit a failed restore is ignored; the entry is already gone
                    // from the table either way.
                    if (processDataItem.bExitInProgress)
                    {
                        // Ignore errors, the process is shutting down
                        return;
                    }

                    throw new Win32Exception((int)Status, "RTSS Debugger: deleteInstructionBreakpoint: Error clearing breakpoint");
                }
            }
            finally
            {
                processDataItem.BreakpointMutex.ReleaseMutex();
            }
        }


        // Assumes exclusive access to process control structure
        private static void purgeUnloadedBreakpointObjects (RtxProcessDataItem processDataItem,
            InstructionData instrData)
        {
            // An empty list has nothing to purge, so the mutex is not taken.
            if (instrData.InstrBpList.Count == 0)
            {
                return;
            }
            
            processDataItem.BreakpointMutex.WaitOne();

            try
            {
                int count = instrData.InstrBpList.Count;
                // RemoveAll with isBreakpointUnloaded drops the breakpoint objects whose
                // IsUnloaded is true. Example: three objects, one of them unloaded, leave count 3
                // and a list of 2, so the shortened entry is stored back under its
                // InstructionPointer.
                instrData.InstrBpList.RemoveAll(isBreakpointUnloaded);
                if (count > instrData.InstrBpList.Count)
                {
                    // Some breakpoint objects were removed
                    processDataItem.ThreadSafeSetInstructionData(instrData.InstructionPointer, instrData);
                }
            }
            finally
            {
                processDataItem.BreakpointMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Predicate for List.RemoveAll in purgeUnloadedBreakpointObjects.
        /// </summary>
        private static bool isBreakpointUnloaded (DkmRuntimeInstructionBreakpoint instrBpObj)
        {
            return instrBpObj.IsUnloaded;
        }

        /// <summary>
        /// Same dispatch as DisableRuntimeBreakpoint; hardware data breakpoints throw
        /// NotImplementedException.
        /// </summary>
        public void EnableRuntimeBreakpoint(DkmRuntimeBreakpoint runtimeBreakpoint)
        {
            if (runtimeBreakpoint.TagValue == DkmRuntimeBreakpoint.Tag.InstructionBreakpoint)
            {
                enableInstructionBreakpoint(runtimeBreakpoint);
            }
            else
            {
                DkmRuntimeHardwareDataBreakpoint dataBpObj = runtimeBreakpoint as DkmRuntimeHardwareDataBreakpoint;
                enableDataBreakpoint(runtimeBreakpoint.Process, dataBpObj);
            }
        }

        private static void enableDataBreakpoint(DkmProcess processObject,
                                                 DkmRuntimeHardwareDataBreakpoint dataBp)
        {
            throw new NotImplementedException("RTSS Debugger: enableDataBreakpoint: Data Breakpoints are not supported");
        }

        /// <summary>
        /// Arms a software breakpoint. It reads the byte at the address, records that byte and the
        /// breakpoint object in the table entry for the address, and writes INT3 unless the byte
        /// already is one. Several breakpoint objects can share one address and one INT3.
        /// </summary>
        private static void enableInstructionBreakpoint(DkmRuntimeBreakpoint runtimeBreakpoint)
        {
            DkmProcess processObject = runtimeBreakpoint.Process;
            DkmRuntimeInstructionBreakpoint instrBpObj = runtimeBreakpoint as DkmRuntimeInstructionBreakpoint;
            UInt64 instructionPointer = instrBpObj.InstructionAddress.CPUInstructionPart.InstructionPointer;

            DkmInstructionAddress.Tag tagValue = instrBpObj.InstructionAddress.TagValue;
            switch (tagValue)
            {
                case DkmInstructionAddress.Tag.NativeAddress:
                case DkmInstructionAddress.Tag.ClrAddress:
                    RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);
                    processDataItem.AcquireLock(LockType.Write);

                    try
                    {
                        // One byte is enough because only the first byte of the instruction is
                        // replaced by the one-byte INT3. A short read is treated like a failed
                        // one.
                        byte[] buffer = new byte[1];

                        uint bytesRead = 0;

                        uint Status = NativeMethods.UtilReadMemory(processDataItem.InstanceKey,
                                                                   processDataItem.hProcess,
                                                                   instructionPointer,
                                                                   (uint)buffer.Length,
                                                                   buffer,
                                                                   ref bytesRead);

                        if (Status != RtxConfigData.UTIL_READ_MEMORY_SUCCESS)
                        {
                            throw new DkmException((DkmExceptionCode)E_DKM_MEMORY_ACCESS);
                        }

                        if (bytesRead != buffer.Length)
                        {
                            throw new DkmException((DkmExceptionCode)E_DKM_MEMORY_ACCESS);
                        }

                        // For the first breakpoint at an address, the byte just read is the real
                        // instruction and is saved as Instruction. Later breakpoints at the same
                        // address read the INT3 already written, so they only join InstrBpList and
                        // the saved byte is left alone. Example: a byte 0x55 gives Instruction
                        // 0x55, and a second enable reads INT3 and only appends.
                        if (!processDataItem.ThreadSafeInstructionDictContains(instructionPointer))
                        {
                            InstructionData instrData = new InstructionData();

                            instrData.bReported = false;
                            instrData.Instruction = buffer[0];
                            instrData.InstructionPointer = instructionPointer;
                            instrData.InstrBpList = new List<DkmRuntimeInstructionBreakpoint>();
                            instrData.InstrBpList.Add(instrBpObj);

                            processDataItem.ThreadSafeInstructionDictAdd(instructionPointer, instrData);
                        }
                        else
                        {
                            InstructionData instrData = processDataItem.ThreadSafeGetInstructionData(instructionPointer);

                            // bReported is reset so the next hit at this address is reported to
                            // the enlarged list rather than skipped as already reported by a
                            // single step.
                            instrData.bReported = false;

                            instrData.InstrBpList.Add(instrBpObj);

                            processDataItem.ThreadSafeSetInstructionData(instructionPointer, instrData);
                        }

                        // The INT3 is written only when the byte is not INT3 already, so
                        // re-enabling a shared address does not overwrite it.
                        if ((buffer[0] != RtxConfigData.INT3_INSTRUCTION) &&
                            (NativeMethods.UtilEnableInstructionBreakpoint(processDataItem.InstanceKey,
                                                                           processDataItem.hProcess,
                                                                           instructionPointer) !=
                                                                           RtxConfigData.UTIL_ENABLE_INSTRUCTION_BP_SUCCESS))
                        {
                            throw new DkmException((DkmExceptionCode)E_DKM_BREAKPOINT_WRITE);
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        processDataItem.ReleaseLock(LockType.Write);
                    }

                    RtxRuntimeBreakpointDataItem rtBpDataItem = RtxRuntimeBreakpointDataItem.GetInstance(instrBpObj);

                    // A breakpoint object that was disabled earlier already carries a data item,
                    // and clearing bDisabled reuses it. Otherwise a new data item is created and
                    // attached to the breakpoint.
                    if ((rtBpDataItem != null) && rtBpDataItem.bDisabled)
                    {
                        rtBpDataItem.bDisabled = false;
                        return;
                    }

                    rtBpDataItem = new RtxRuntimeBreakpointDataItem(runtimeBreakpoint);
                    
                    rtBpDataItem.SetInstance(runtimeBreakpoint);

                    break;

                default:
                    throw new ArgumentException("RTSS Debugger: enableInstructionBreakpoint: Unsupported TagValue", "instrBpObj");
            }
        }

        /// <summary>
        /// Runs on the event thread for an INT3 exception. If the address is in the breakpoint
        /// table, the saved byte is put back and the hit is reported to matching breakpoint
        /// objects, unless a single step already reported it. An INT3 that is not in the table is
        /// reported as an embedded breakpoint. The instruction pointer is then rewound, and where
        /// needed the address is saved so it can be re-armed after the next single step.
        /// </summary>
        public static void EventThreadBreakpointHit(DkmProcess processObject,
                                                    RtxProcessDataItem processDataItem,
                                                    ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            bool bRestoreSingleStep = false;  // Used when enabled
            // The thread must exist, and its data item must agree with both the event and the
            // DkmThread on the id; any mismatch throws before memory is changed.
            DkmThread threadObject = processObject.FindSystemThread((int)utilDebugEvent.threadId);

            if (threadObject == null)
            {
                throw new ApplicationException("RTSS Debugger: EventThreadBreakpointHit: Unable to restore original instruction");
            }

            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(threadObject);

            if (threadDataItem.ThreadId != utilDebugEvent.threadId)
            {
                throw new ApplicationException("RTSS Debugger: EventThreadBreakpointHit: Unable to restore original instruction");
            }

            if (threadDataItem.ThreadId != threadObject.SystemPart.Id)
            {
                throw new ApplicationException("RTSS Debugger: EventThreadBreakpointHit: Unable to restore original instruction");
            }

            // Assume the break instruction is not embedded.
            bool reported = false;
            // reFocus is passed to UtilRewindRip and also decides whether the thread records the
            // breakpoint address. isExecutionThread counts breakpoint objects that reported a hit
            // on this thread.
            bool reFocus = false;
            uint isExecutionThread = 0;

            uint Status;
            UInt64 breakpointAddress = utilDebugEvent.address;

            // The process write lock covers reading the entry, restoring the byte and updating the
            // entry, so enableInstructionBreakpoint and disableInstructionBreakpoint cannot change
            // it midway.
            processDataItem.AcquireLock(LockType.Write);

            try
            {
                InstructionData instrData = new InstructionData();

                if (processDataItem.GetInstructionData(breakpointAddress, ref instrData))
                {
                    // An entry whose saved byte is 0 is refused rather than written back.
                    if (instrData.Instruction == 0)
                    {
                        throw new ApplicationException("RTSS Debugger: EventThreadBreakpointHit: Unable to restore original instruction");
                    }

                    Status = NativeMethods.UtilRestoreOriginalInstruction(processDataItem.InstanceKey, processDataItem.hProcess, breakpointAddress, instrData.Instruction);
                    if (Status != RtxConfigData.UTIL_RESTORE_ORIGINAL_INSTRUCTION_SUCCESS)
                    {
                        throw new Win32Exception((int)Status, "RTSS Debugger: EventThreadBreakpointHit: Unable to restore original instruction");
                    }

                    // When the saved byte is itself INT3, the first enable found an INT3 already
                    // present in the target. The thread is then marked to stop as an embedded
                    // break and the address is kept.
                    if (instrData.Instruction == RtxConfigData.INT3_INSTRUCTION)
                    {
                        bRestoreSingleStep = true;
                        reFocus = true;
                    }

                    // bReported is set by EventThreadSingleStep when a step landed on this address
                    // and the hit was reported there. The flag is consumed here, and execution
                    // continues without a second report.
                    if (instrData.bReported)
                    {
                        instrData.bReported = false;
                        processDataItem.ThreadSafeSetInstructionData(breakpointAddress, instrData);
                        reported = true;

                        // Purge unloaded breakpoint objects, if any
                        purgeUnloadedBreakpointObjects(processDataItem, instrData);
                        if (instrData.InstrBpList.Count > 0)
                        {
                            reFocus = true;
                        }
                    }
                    else
                    {
                        // Opens a stopping event before the OnHit calls. reFocus comes back true
                        // when a live breakpoint remains at the address, so it is re-armed later.
                        stoppingEventStart(processObject);
                        isExecutionThread = eventThreadReportOnHit(processDataItem, threadObject, instrData, ref reFocus);
                    }
                }
                else
                {
                    // No table entry means an INT3 built into the target code. It is reported
                    // through an address made from the module at the process base address and the
                    // raw instruction pointer. The address saved below later finds no table entry
                    // in reenableBreakpoint, so nothing is rewritten there.
                    DkmNativeRuntimeInstance runtimeInstance = processObject.GetNativeRuntimeInstance();

                    DkmNativeModuleInstance nativeModuleInstance = runtimeInstance.FindNativeModuleInstance(processDataItem.BaseAddress);

                    DkmInstructionAddress.CPUInstruction cpuInstruction = new DkmInstructionAddress.CPUInstruction(breakpointAddress);

                    DkmNativeInstructionAddress nativeInstructionAddress = DkmNativeInstructionAddress.Create(runtimeInstance, nativeModuleInstance, 0, cpuInstruction);

                    stoppingEventStart(processObject);
                    // the bool is whether stopping on the breakpoint is sticky
                    threadObject.OnEmbeddedBreakpointHit(nativeInstructionAddress, true);
                    ++isExecutionThread;
                    reFocus = true;
                    bRestoreSingleStep = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                processDataItem.ReleaseLock(LockType.Write);
            }

            // Runs after the process lock is released, for both reported and unreported hits; a
            // failure throws Win32Exception.
            Status = NativeMethods.UtilRewindRip(processDataItem.InstanceKey, threadDataItem.hThread, reFocus);
            if (Status != RtxConfigData.UTIL_REWIND_RIP_SUCCESS)
            {
                throw new Win32Exception((int)Status, "RTSS Debugger: EventThreadBreakpointHit: Unable to rewind instruction pointer");
            }

            // The thread's write lock guards BreakpointAddress and IsStoppedForEmbeddedBreak,
            // which EventThreadSingleStep reads and clears under the same lock.
            if (reFocus)
            {
                threadDataItem.AcquireLock(LockType.Write);
                try
                {
                    threadDataItem.BreakpointAddress = breakpointAddress;
                    if (bRestoreSingleStep)
                    {
                        threadDataItem.IsStoppedForEmbeddedBreak = 1;
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    threadDataItem.ReleaseLock(LockType.Write);
                }
            }

            // A freshly reported stop hands control to stoppingEventComplete, which continues the
            // native event only for ResumeTarget.
            if (!reported)
            {
                stoppingEventComplete(processObject, ref utilDebugEvent);
                if (isExecutionThread == 0)
                {
                    return;
                }
            }
            else
            {
                // A hit that was already reported is continued directly: any embedded-break
                // adjustment is undone first with UtilResetRip, then the event is continued with
                // its own continue status.
                if ((threadDataItem.BreakpointAddress != 0) && (threadDataItem.IsStoppedForEmbeddedBreak != 0))
                {
                    Status = NativeMethods.UtilResetRip(processDataItem.InstanceKey, processDataItem.hProcess, threadDataItem.hThread, false);
                    if (Status != RtxConfigData.UTIL_RESET_RIP_SUCCESS)
                    {
                        throw new Win32Exception((int)Status, "RTSS Debugger: EventThreadBreakpointHit: Unable to reset instruction pointer");
                    }
                    threadDataItem.IsStoppedForEmbeddedBreak = 0;
                }

                Status = NativeMethods.UtilContinueDebugEvent(processDataItem.InstanceKey,
                                                              utilDebugEvent.processId,
                                                              utilDebugEvent.threadId,
                                                              utilDebugEvent.continueStatus);

                if (Status != RtxConfigData.UTIL_CONTINUE_DEBUG_EVENT_SUCCESS)
                {
                    throw new Win32Exception((int)Status, "RTSS Debugger: EventThreadBreakpointHit: UtilContinueDebugEvent failed");
                }
            }
        }

        /// <summary>
        /// Purges unloaded objects, then calls OnHit for each remaining breakpoint that has no
        /// thread filter or is bound to this thread, and returns how many were reported.
        /// bRestoreBreakPoint is set when any hit was reported or any loaded breakpoint remains.
        /// Example: two breakpoints, one bound to another thread, give count 1 and true; a single
        /// breakpoint bound to another thread gives 0 and true, so the INT3 is kept for later hits.
        /// </summary>
        public static uint eventThreadReportOnHit(RtxProcessDataItem processDataItem,
                                                         DkmThread threadObject, 
                                                         InstructionData instrData, 
                                                         ref bool bRestoreBreakPoint)
        {
            uint count = 0, countUnloaded = 0, countTotal = 0;

            // Purge unloaded breakpoint objects, if any
            purgeUnloadedBreakpointObjects(processDataItem, instrData);
            // Reset before counting, so a list with nothing left after the purge leaves it false.
            bRestoreBreakPoint = false;

            foreach (DkmRuntimeInstructionBreakpoint instrBpObj in instrData.InstrBpList)
            {
                countTotal++;

                if (instrBpObj.IsUnloaded)
                {
                    countUnloaded++;
                    continue;    
                }

                if ((instrBpObj.Thread == null) || (instrBpObj.Thread.Equals(threadObject)))
                {
                    instrBpObj.OnHit(threadObject, false);
                    count++; 
                }
            }

            if (count > 0 || countTotal != countUnloaded)
            {
                bRestoreBreakPoint = true;
            }

            return count;
        }

        public void TestRuntimeBreakpoint(DkmRuntimeBreakpoint runtimeBreakpoint)
        {
        }

        /// <summary>
        /// Drops the pending request under the thread lock, then clears the trap flag. A thread
        /// without a data item is ignored.
        /// </summary>
        public void ClearSingleStep(DkmSingleStepRequest singleStepRequest)
        {
            if (singleStepRequest.Thread == null)
            {
                throw new ArgumentException("RTSS Debugger: ClearSingleStep: Thread object is null", "singleStepRequest");
            }

            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(singleStepRequest.Thread);
            if (threadDataItem != null)
            {
                threadDataItem.AcquireLock(LockType.Write);

                try
                {
                    threadDataItem.SingleStepRequest = null;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    threadDataItem.ReleaseLock(LockType.Write);
                }

                uint Status = NativeMethods.UtilClearSingleStep(threadDataItem.BdmProcess.InstanceKey,
                                                                threadDataItem.hThread);

                if (Status != RtxConfigData.UTIL_CLEAR_TRAP_FLAG_SUCCESS)
                {
                    throw new Win32Exception((int)Status, "RTSS Debugger: ClearSingleStep: Error disabling single step");
                }
            }
        }

        /// <summary>
        /// Only one request can be pending per thread, so a second enable before the step completes
        /// throws. The trap flag is set while the thread's write lock is held, and the request is
        /// stored only after the native call succeeds, so a failure leaves SingleStepRequest null.
        /// </summary>
        public void EnableSingleStep(DkmSingleStepRequest singleStepRequest)
        {
            if (singleStepRequest.Thread == null)
            {
                throw new ArgumentException("RTSS Debugger: EnableSingleStep: Thread object is null", "singleStepRequest");
            }

            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(singleStepRequest.Thread);
            threadDataItem.AcquireLock(LockType.Write);
            try
            {
                if (threadDataItem.SingleStepRequest != null)
                {
                    throw new InvalidOperationException("RTSS Debugger: EnableSingleStep: Error: single step already enabled");
                }

                uint Status = NativeMethods.UtilEnableSingleStep(threadDataItem.BdmProcess.InstanceKey, threadDataItem.hThread);
                if (Status != RtxConfigData.UTIL_SET_TRAP_FLAG_SUCCESS)
                {
                    throw new Win32Exception((int)Status, "RTSS Debugger: EnableSingleStep: Error enabling single step");
                }

                threadDataItem.SingleStepRequest = singleStepRequest;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                threadDataItem.ReleaseLock(LockType.Write);
            }
        }

        /// <summary>
        /// Runs on the event thread for a single-step exception. The thread's pending request and
        /// saved breakpoint address are taken and cleared together under its lock. The saved
        /// address is re-armed first. Then the step is either continued unreported, when no request
        /// is pending, or reported; in that case an armed breakpoint at the new address is reported
        /// as hit and marked bReported.
        /// </summary>
        public static void EventThreadSingleStep(Microsoft.VisualStudio.Debugger.DkmProcess processObject, 
                                                 ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            uint Status;
            UInt64 instructionPointer = utilDebugEvent.address;
            DkmThread threadObject = GetThreadObjectFromId(processObject, utilDebugEvent.threadId);
            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(threadObject);
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);
            DkmSingleStepRequest singleStepRequest = null;

            UInt64 breakpointAddress = 0;

            // A thread in an async break hands the whole event to eventThreadAsyncBreakActive, and
            // the request handling below is skipped.
            if (threadDataItem.bAsyncBreakInProgress)
            {
                eventThreadAsyncBreakActive(processObject, threadObject, ref utilDebugEvent);
                return;
            }

            threadDataItem.AcquireLock(LockType.Write);

            try
            {
                singleStepRequest = threadDataItem.SingleStepRequest;
                breakpointAddress = threadDataItem.BreakpointAddress;
                threadDataItem.SingleStepRequest = null;
                threadDataItem.BreakpointAddress = 0;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                threadDataItem.ReleaseLock(LockType.Write);
            }

            // Re-enable the breakpoint if it was overwritten.
            if (breakpointAddress != 0)
            {
                reenableBreakpoint(breakpointAddress, processDataItem, ref utilDebugEvent);
            }
                     
            // If no single step was requested, continue the event and return.
            if (singleStepRequest == null)
            {
                // No request is pending, so the step is not reported and the native event is
                // continued with its own continue status.
                Status = NativeMethods.UtilContinueDebugEvent(processDataItem.InstanceKey,
                                                              utilDebugEvent.processId,
                                                              utilDebugEvent.threadId,
                                                              utilDebugEvent.continueStatus);

                if (Status != RtxConfigData.UTIL_CONTINUE_DEBUG_EVENT_SUCCESS)
                {
                    throw new Win32Exception((int)Status, "RTSS Debugger: EventThreadSingleStep: UtilContinueDebugEvent failed");
                }
            }
            else
            {
                // The step completion is reported before the table is checked, inside the same
                // stopping event as any breakpoint hits at the new address.
                stoppingEventStart(processObject);
                singleStepRequest.OnSingleStepComplete();

                processDataItem.AcquireLock(LockType.Write);

                try
                {
                    // The step landed on an armed address whose INT3 has not executed yet, so its
                    // breakpoints are reported now. bReported then lets EventThreadBreakpointHit
                    // continue without a second report when that INT3 fires.
                    if (processDataItem.ThreadSafeInstructionDictContains(instructionPointer))
                    {
                        InstructionData instrData = new InstructionData();

                        if (!processDataItem.GetInstructionData(instructionPointer, ref instrData))
                        {
                            throw new InvalidOperationException("RTSS Debugger: EventThreadSingleStep: Error reporting breakpoint");
                        }

                        if (instrData.Instruction == 0)
                        {
                            throw new ApplicationException("RTSS Debugger: EventThreadBreakpointHit: Unable to restore original instruction");
                        }

                        bool bRestore = false;

                        // Only a count above 0 marks the entry as reported, so a step onto a
                        // breakpoint bound to another thread leaves the entry unflagged.
                        if (eventThreadReportOnHit(processDataItem, threadObject, instrData, ref bRestore) > 0)
                        {
                            instrData.bReported = true;
                            processDataItem.ThreadSafeSetInstructionData(instructionPointer, instrData);
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    processDataItem.ReleaseLock(LockType.Write);
                }

                stoppingEventComplete(processObject, ref utilDebugEvent);
            }
        }

        /// <summary>
        /// Takes only the read lock because the table is not changed. The breakpoint is rewritten
        /// through the same native call enableInstructionBreakpoint uses to arm it.
        /// </summary>
        public static void reenableBreakpoint(UInt64 breakpointAddress,
                                                  RtxProcessDataItem processDataItem,
                                                  ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            // A running thread may have entered an entire breakpoint replace->step->reset cycle
            // before this point, replacing our original instruction with a break. Call ReplaceBreakpoint again
            // to check.
            processDataItem.AcquireLock(LockType.Read);

            try
            {
                // If the breakpoint was deleted in the meantime, deleteInstructionBreakpoint has
                // already restored the byte, so nothing is written.
                if (!processDataItem.ThreadSafeInstructionDictContains(breakpointAddress))
                {
                    return;
                }

                if ((NativeMethods.UtilEnableInstructionBreakpoint(processDataItem.InstanceKey,
                                                                   processDataItem.hProcess,
                                                                   breakpointAddress) != RtxConfigData.UTIL_ENABLE_INSTRUCTION_BP_SUCCESS) &&
                                                                   (processDataItem.bExitInProgress == false))
                {
                    throw new DkmException((DkmExceptionCode)E_DKM_BREAKPOINT_REENABLE);
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                processDataItem.ReleaseLock(LockType.Read);
            }
        }

        /// <summary>
        /// Reports a debug monitor exception from the native event to the debugger. The exception
        /// object is built from u32Array[0], u32Array[1] and the event address, marked both thrown
        /// and unhandled, and given no extra parameters. It is reported inside a stopping event
        /// whose result decides whether the native event is continued.
        /// </summary>
        public static void EventThreadOnDebugMonitorException(DkmProcess processObject,
                                                              ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            DkmThread threadObject = GetThreadObjectFromId(processObject, utilDebugEvent.threadId);
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);

            DkmNativeRuntimeInstance runtimeInstance = processObject.GetNativeRuntimeInstance();

            // The module looked up is the one at the process base address, not the module holding
            // the faulting address.
            DkmNativeModuleInstance nativeModuleInstance = runtimeInstance.FindNativeModuleInstance(processDataItem.BaseAddress);

            DkmInstructionAddress.CPUInstruction cpuInstruction = new DkmInstructionAddress.CPUInstruction(utilDebugEvent.address);

            DkmNativeInstructionAddress nativeInstructionAddress = DkmNativeInstructionAddress.Create(runtimeInstance, nativeModuleInstance, 0, cpuInstruction);

            ReadOnlyCollection<UInt64> emptyParamCollection = new ReadOnlyCollection<UInt64>(new List<UInt64>(0));

            DkmExceptionProcessingStage optionFlag = DkmExceptionProcessingStage.Thrown | DkmExceptionProcessingStage.Unhandled;

            DkmWin32ExceptionInformation exceptionObject = DkmWin32ExceptionInformation.Create(runtimeInstance,
                                                                                               threadObject,
                                                                                               nativeInstructionAddress,
                                                                                               utilDebugEvent.u32Array[0],
                                                                                               optionFlag,
                                                                                               utilDebugEvent.u32Array[1],
                                                                                               0,
                                                                                               utilDebugEvent.address,
                                                                                               emptyParamCollection);

            stoppingEventStart(processObject);

            exceptionObject.OnDebugMonitorException();

            stoppingEventComplete(processObject, ref utilDebugEvent);
        }

        /// <summary>
        /// Lets the debugger change exception processing only when the exception's flags are 0.
        /// </summary>
        public bool CanModifyProcessing (DkmExceptionInformation exception)
        {
            var exceptionInformation = exception as DkmWin32ExceptionInformation;

            if (exceptionInformation.ExceptionFlags == 0)
            {
                return true;
            }

            return false;
        }

        public void SquashProcessing (DkmExceptionInformation exception)
        {
        }

        //
        // Based on the stop state of the process, enter or stop entering the stopping event.
        //
        private static void stoppingEventStart(DkmProcess processObject)
        {
            if (processObject.IsStopped())
            {
                processObject.StoppingEventProcessingBegin(true);
            }
            else
            {
                processObject.StoppingEventProcessingBegin(false);
            }
        }

        //
        // Based on the returned action from stopping event completion, continue the event as needed.
        //
        private static DkmStoppingEventProcessingNextAction stoppingEventComplete(DkmProcess processObject, ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            // Used after stop reports that came from native debug events; the caller must already
            // have opened the stopping event with stoppingEventStart.
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);
            // The returned action from the stopping event completion routine.
            DkmStoppingEventProcessingNextAction nextAction = processObject.StoppingEventProcessingContinue();

            // SlipTarget leaves the debug event pending, so nothing is continued here.
            if (nextAction == DkmStoppingEventProcessingNextAction.SlipTarget)
            {
                return nextAction;
            }

            if (nextAction == DkmStoppingEventProcessingNextAction.ResumeTarget)
            {
                // Only ResumeTarget continues the native debug event, using the continue status
                // stored in the event.
                uint Status = NativeMethods.UtilContinueDebugEvent(processDataItem.InstanceKey,
                                                                   utilDebugEvent.processId,
                                                                   utilDebugEvent.threadId,
                                                                   utilDebugEvent.continueStatus);

                if (Status == RtxConfigData.UTIL_CONTINUE_DEBUG_EVENT_SUCCESS)
                {
                    return nextAction;
                }

                throw new Win32Exception((int)Status, "RTSS Debugger: stoppingEventComplete: UtilContinueDebugEvent failed");
            }

            // EnterStoppedState leaves the native event pending; a later ContinueExecution
            // continues it through EventThreadContinueExecution.
            if (nextAction == DkmStoppingEventProcessingNextAction.EnterStoppedState)
            {
                return nextAction;
            }

            // Any other next action is unexpected for these events and throws.
            throw new InvalidOperationException("RTSS Debugger: stoppingEventComplete: Unsupported NextAction");
        }

        public DkmUnwoundRegister[] GetExtendedRegisters (DkmThread thread)
        {
            // AVX register values come from the native helper; writing them is refused by
            // SetExtendedRegisterValue.
            return NativeMethods.GetAvxRegistersHelper(thread);
        }

        public void SetExtendedRegisterValue(DkmThread thread, int registerIndex, ReadOnlyCollection<byte> value)
        {
            RtxThreadDataItem.GetInstance(thread);
            throw new NotImplementedException("RTSS Debugger: SetExtendedRegisterValue (AVX) is not supported");
        }

        public void GetContext(DkmThread thread, int contextFlags, byte[] context)
        {
            // The buffer is zeroed before the size check, so even a rejected short buffer comes
            // back cleared. The context flags are passed to the native helper unchanged.
            Array.Clear(context, 0, context.Length);
            if (context.Length < NativeMethods.CONTEXT_SIZE)
            {
                throw new ArgumentException("RTSS Debugger: context.Length is less than CONTEXT_SIZE", "context");
            }

            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(thread);

            NativeMethods.GetThreadContextHelper(threadDataItem.BdmProcess.InstanceKey,
                                                 threadDataItem.hThread,
                                                 contextFlags, 
                                                 context);
        }

        public void SetContext(DkmThread thread, byte[] context)
        {
            // Only buffers shorter than CONTEXT_SIZE are rejected; the whole buffer and its length
            // go to the native call.
            if (context.Length < NativeMethods.CONTEXT_SIZE)
            {
                throw new ArgumentException("RTSS Debugger: context.Length is less than CONTEXT_SIZE", "context");
            }

            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(thread);

            uint Status = NativeMethods.UtilSetContext(threadDataItem.BdmProcess.InstanceKey,
                                                       threadDataItem.hThread, 
                                                       context, 
                                                       (uint)context.Length);

            if (Status != RtxConfigData.UTIL_SET_CONTEXT_SUCCESS)
            {
                throw new Win32Exception((int)Status, "RTSS Debugger: SetContext: SetContext failed");
            }
        }


        public uint GetDebuggerSuspensionCount(DkmThread threadObject)
        {
            // Reads the count without taking the thread lock, unlike GetSuspensionCount.
            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(threadObject);

            return threadDataItem.DebuggerSuspensionCount;
        }

        /// <summary>
        /// Example: with SuspensionCount 3 and DebuggerSuspensionCount 1, the result is 3 with
        /// showInternal and 2 without. Counts of 1 and 1, or a total below the debugger's share,
        /// report 0 without showInternal.
        /// </summary>
        public uint GetSuspensionCount(DkmThread threadObject, bool showInternal)
        {
            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(threadObject);
            uint Count = 0;

            threadDataItem.AcquireLock(LockType.Read);

            try
            {
                // With showInternal the total count is used. Without it, a count above the
                // debugger's own suspensions is reported as that excess.
                if (showInternal)
                {
                    Count = threadDataItem.SuspensionCount;
                }

                else if (threadDataItem.SuspensionCount > threadDataItem.DebuggerSuspensionCount)
                {
                    Count = threadDataItem.SuspensionCount - threadDataItem.DebuggerSuspensionCount;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                threadDataItem.ReleaseLock(LockType.Read);
            }

            return Count;
        }

        public uint Resume(DkmThread threadObject, bool internalSuspension)
        {
            // Both Resume and Suspend forward to the thread's data item and return its result.
            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(threadObject);
            return threadDataItem.ResumeThread(internalSuspension);
        }

        public uint Suspend(DkmThread threadObject, bool internalSuspension)
        {
            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(threadObject);
            return threadDataItem.SuspendThread(internalSuspension);
        }

        public DkmVolatileThreadFlags GetVolatileFlags(DkmThread thread)
        {
            // Reports no volatile flags for any thread.
            return default(DkmVolatileThreadFlags);
        }

        /// <summary>
        /// Reads priority and affinity from the native layer on each call; both outputs are zeroed
        /// before the call.
        /// </summary>
        public void GetVolatileProperties(DkmThread thread,
                                          out Int32 priority,
                                          out UInt64 affinityMask)
        {
            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(thread);
            BdmProcessContext bdmProcess = threadDataItem.BdmProcess;
            priority = 0;
            affinityMask = 0;

            uint Status = NativeMethods.UtilGetVolatileProperties(bdmProcess.InstanceKey,
                                                                  bdmProcess.hProcess,
                                                                  threadDataItem.hThread,
                                                                  ref priority,
                                                                  ref affinityMask);

            if (Status != RtxConfigData.UTIL_GET_THREAD_PROPERTIES_SUCCESS)
            {
                throw new Win32Exception((int)Status, "RTSS Debugger: GetVolatileProperties: UtilGetVolatileProperties failed");
            }

            // Only a change from the last seen priority posts a line to the Output window, so
            // repeated polling does not repeat the message. Example: a stored 10 and a read 64
            // post once and store 64.
            if (priority != threadDataItem.Priority)
            {
                outputThreadPriority(threadDataItem, priority);
                threadDataItem.Priority = priority;
            }
        }

        /// <summary>
        /// Builds the text from the thread id and the priority, and posts it as an unfiltered
        /// Output window message for the thread's process.
        /// </summary>
        public static void outputThreadPriority(RtxThreadDataItem threadDataItem, Int32 priority)
        {
            DkmProcess processObject = threadDataItem.BdmProcess.ProcessObject;

            StringBuilder stBuilder = new StringBuilder();
            stBuilder.AppendFormat("RtBaseDm: Thread ID: {0}. Real-time thread priority: {1}.\n",
                                    threadDataItem.ThreadId, priority);
            String messageText = stBuilder.ToString();

            var userMessage = DkmUserMessage.Create(processObject.Connection,
                                                    processObject,
                                                    DkmUserMessageOutputKind.UnfilteredOutputWindowMessage,
                                                    messageText,
                                                    0, 
                                                    0);
            userMessage.Post();

            return;
        }

        /// <summary>
        /// True only when the subsystem's Windows service reports Running; a stopped, starting or
        /// paused service counts as not started.
        /// </summary>
        private static bool IsSubsystemStarted()
        {
            using (ServiceController ctlService = new ServiceController("RTX64Server"))
            {
                return (ServiceControllerStatus.Running == ctlService.Status);
            }
        }

        /// <summary>
        /// Checks the current Windows identity against the built-in Administrators group and the
        /// subsystem's administrator group.
        /// </summary>
        private static bool HasSubsysStartPermissions()
        {
            WindowsPrincipal winPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

            if (!winPrincipal.IsInRole(WIN_ADMIN_GROUP) && !winPrincipal.IsInRole(RTX64_ADMIN_GROUP)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Refuses only when a check is requested, the service is not running and the user could
        /// not start it; then a message box is shown and false returned. Otherwise the native
        /// platform detach runs and true is returned.
        /// </summary>
        public static bool DebuggerUtilUnload(bool CheckSubsystemState)
        {
            if (CheckSubsystemState &&
                (!IsSubsystemStarted()) &&
                (!HasSubsysStartPermissions())) {

                System.Windows.Forms.MessageBox.Show("The subsystem must be started by an RTX64 Administrator, prior to debugging RTSS applications.");
                return false;
            }

            NativeMethods.UtilPlatformDetach();
            return true;
        }

        /// <summary>
        /// When the service is not running, the user must be able to start it, or a message box
        /// explains this and false is returned.
        /// </summary>
        public static bool DebuggerUtilInit()
        {
            bool IsSubsysStarted = IsSubsystemStarted();

            //
            // if the subsystem is not started, ensure that the user has permissions to start the subsystem
            //

            if ((!IsSubsysStarted) &&
                (!HasSubsysStartPermissions())) {

                System.Windows.Forms.MessageBox.Show("The subsystem must be started by an RTX64 Administrator, prior to debugging RTSS applications.");
                return false;
            }

            // UtilInit gets true when the subsystem was found not running; any status other than
            // success throws ApplicationException.
            uint Status = NativeMethods.UtilInit(!IsSubsysStarted);

            if (Status != RtxConfigData.UTIL_INIT_SUCCESS)
            {
                throw new ApplicationException("Internal Error initializing debugger!");
            }

            return true;
        }

        /// <summary>
        /// Turns a native thread id into its DkmThread. An unknown id throws instead of returning
        /// null, so callers need no null check.
        /// </summary>
        public static DkmThread GetThreadObjectFromId(DkmProcess processObject, UInt32 threadId)
        {
            DkmThread threadObject = processObject.FindSystemThread((int)threadId);
            if (threadObject == null)
            {
                throw new ApplicationException("RTSS Debugger: GetThreadObjectFromId: FindSystemThread failed");
            }

            return threadObject;
        }

        /// <summary>
        /// Attach requests throw; attaching to a running process happens only through the /attach
        /// option read by eventThreadCreateProcess.
        /// </summary>
        public DkmProcess AttachToProcess(DkmProcessAttachRequest request)
        {
            throw new NotImplementedException("RTSS Debugger: AttachToProcess is not supported");
        }

        /// <summary>
        /// Only prepares and checks: it initialises the native layer and compares component
        /// versions. No process is created here; the returned info carries zeros and the current
        /// local time in ticks, and the process is created on the event thread started by
        /// ResumeDebuggedProcess.
        /// </summary>
        public DkmLaunchedProcessInfo LaunchDebuggedProcess(DkmProcessLaunchRequest request)
        {
            uint Status;
            uint ComponentVersion = 0;
            bool VersionOkay = true;

            if (!DebuggerUtilInit())
            {
                throw new ApplicationException("Error initializing RtBaseDmUtil!");
            }

            Status = NativeMethods.UtilCheckDebuggerVersion(RtxConfigData.RtxBaseDmVersionCurrent,
                                                            RtxConfigData.RtxBaseDmVersionMinimum, 
                                                            ref ComponentVersion);

            if (Status == RtxConfigData.UTIL_CHECK_DBG_VERSION_SUCCESS)
            {
               // The component fails only if it differs from the current version and is also below
               // the minimum. Example with current 5 and minimum 3: 5 and 4 pass, 2 fails, 7
               // passes.
               if ((ComponentVersion != RtxConfigData.RtxBaseDmVersionCurrent) &&
                    (ComponentVersion < RtxConfigData.RtxBaseDmVersionMinimum))
                {
                    VersionOkay = false;
                }
            }
            else
            {
                VersionOkay = false;
            }

            // On a mismatch the user sees a message box with error code 50, and the launch then
            // aborts with ApplicationException.
            if (!VersionOkay)
            {
                RtxDisplayErrorMessageBox(request.Connection,
                                          null,
                                          "The RennoLix Real-time debugger is not compatible with the target RTSS runtime. Debugging will be aborted.",
                                          50 /* ERROR_NOT_SUPPORTED */);
                throw new ApplicationException();
            }

            DateTime startTime = DateTime.Now;

            return new DkmLaunchedProcessInfo(0, startTime.Ticks, 0);
        }

        /// <summary>
        /// Starts a background event thread for this process and blocks for up to
        /// StartThreadMillisecondsTimeout (30000 ms). The thread publishes the new DkmProcess in
        /// startData.ProcessObject; a timeout or a null object means creation failed.
        /// </summary>
        public DkmProcess ResumeDebuggedProcess(DkmProcessLaunchRequest request, Guid uniqueProcessId)
        {
            EventThreadStartData startData = new EventThreadStartData(request, uniqueProcessId);

            Thread eventThread = new Thread(EventThread.EventThreadMain);
            // A background thread does not keep the hosting process alive when it exits.
            eventThread.IsBackground = true;
            eventThread.Name = "RtxBDM_EventThread" + eventThread.ManagedThreadId.ToString();

            eventThread.Start(startData);

            //
            // Wait until thread initialization complete or failed.
            //
            bool timedOut = !startData.WaitHandle.WaitOne(StartThreadMillisecondsTimeout);
            if (timedOut || (startData.ProcessObject == null))
            {
                throw new ApplicationException("RTSS Debugger: ResumeDebuggedProcess: Process creation failed");
            }

            return startData.ProcessObject;
        }

        /// <summary>
        /// Runs on the event thread. It creates or attaches the native process, reads its PE header
        /// and describes the system for the debugger. It then creates the DkmProcess with a native
        /// runtime instance, attaches an RtxProcessDataItem, and publishes the process in startData
        /// and bdmProcess.
        /// </summary>
        public static void EventThreadResumeDebuggedProcess(EventThreadStartData startData, BdmProcessContext bdmProcess)
        {
            DkmProcessLaunchRequest request = startData.Request;
            eventThreadCreateProcess(startData, bdmProcess);
            // The header is read from target memory at the base address that
            // eventThreadCreateProcess stored; its processor architecture must match this
            // machine's.
            bdmProcess.FileHeader = new PeFileHeader(bdmProcess.InstanceKey, bdmProcess.hProcess, bdmProcess.BaseAddress);

            var osVersionInfo = NativeMethods.GetVersionInfoExHelper();

            // Packs four version bytes into one int, from high to low: platform id, major, minor,
            // service pack major. Each field is cut to a byte before shifting. Example: 2, 10, 0,
            // 0 give 0x020A0000.
            int osVersion = (byte)osVersionInfo.dwPlatformId << 24 |
                            (byte)osVersionInfo.dwMajorVersion << 16 |
                            (byte)osVersionInfo.dwMinorVersion << 8 |
                            (byte)osVersionInfo.wServicePackMajor;

            ushort suiteMask = osVersionInfo.wSuiteMask;

            DkmProcessorArchitecture arch = bdmProcess.FileHeader.ProcessorArchitecture;
            if (arch != NativeMethods.GetSystemProcessorArchitecture())
            {
                throw new ApplicationException("RTSS Debugger: Unsupported processor architecture");
            }

            DkmSystemInformationFlags flags;

            // Is64Bit is set only when this process itself is also 64-bit.
            if (Environment.Is64BitOperatingSystem && Environment.Is64BitProcess)
            {
                flags = DkmSystemInformationFlags.Is64Bit;
            }
            else
            {
                flags = DkmSystemInformationFlags.Default;
            }  
            
            // The subsystem's own CPU features are needed because AVX is reported only when
            // Windows has XSAVE enabled and the subsystem also reports AVX or AVX2.
            NativeMethods.DBG_RTSS_CPU_FEATURE rtssCpuFeatures = 0;
            uint Status = NativeMethods.UtilGetRtssCpuFeatures(ref rtssCpuFeatures);
            if (Status != RtxConfigData.UTIL_GET_RTSS_CPU_FEATURES_SUCCESS)
            {
                throw new Win32Exception((int)Status, "RTSS Debugger: EventThreadResumeDebuggedProcess: UtilGetRtssCpuFeatures failed");
            }


            DkmProcessorFeatures features = 0;

            if (NativeMethods.IsProcessorFeaturePresentHelper(NativeMethods.ProcessorFeature.MMXInstructionsAvailable))
            {
                features |= DkmProcessorFeatures.MMX;
            }

            if (NativeMethods.IsProcessorFeaturePresentHelper(NativeMethods.ProcessorFeature.XMMIInstructionsAvailable))
            {
                features |= DkmProcessorFeatures.SSE;  
            }

            if (NativeMethods.IsProcessorFeaturePresentHelper(NativeMethods.ProcessorFeature.XMMI64InstructionsAvailable))
            {
                features |= DkmProcessorFeatures.SSE2;
            }

            if (NativeMethods.IsProcessorFeaturePresentHelper(NativeMethods.ProcessorFeature.AMD3DNowInstructionAvailable))
            {
                features |= DkmProcessorFeatures.AMD3DNow;
            }

            if (NativeMethods.IsProcessorFeaturePresentHelper(NativeMethods.ProcessorFeature.XSAVEEnabled))
            {
                if (rtssCpuFeatures.HasFlag(NativeMethods.DBG_RTSS_CPU_FEATURE.AVX_ENABLED) ||
                    rtssCpuFeatures.HasFlag(NativeMethods.DBG_RTSS_CPU_FEATURE.AVX2_ENABLED))
                {
                    features |= DkmProcessorFeatures.AVX;
                }
            }

            // The page size is taken from this machine, not from the target.
            DkmSystemInformation systemInformation = DkmSystemInformation.Create(arch,
                                                                                 Environment.SystemPageSize,
                                                                                 osVersion,
                                                                                 suiteMask,
                                                                                 flags,
                                                                                 features);

            // Registers the process as launched, under the unique id the debugger passed to
            // ResumeDebuggedProcess and with this component's id RtBaseDmIdGuid.
            DkmProcess processObject = DkmProcess.Create(request.Connection,
                                                         request.FileName,
                                                         startData.UniqueProcessId,
                                                         DkmStartMethod.Launch,
                                                         request.EngineSettings,
                                                         request.DebugLaunchSettings,
                                                         systemInformation,
                                                         RtxConfigData.RtBaseDmIdGuid,
                                                         true,
                                                         null,
                                                         null);

            DkmRuntimeInstanceId runtimeInstanceId = new DkmRuntimeInstanceId(DkmRuntimeId.Native, 0);

            DkmNativeRuntimeInstance runtimeInstance = DkmNativeRuntimeInstance.Create(processObject,
                                                                                       runtimeInstanceId,
                                                                                       null);


            // Copies the handles, ids, base address and instance key gathered by
            // eventThreadCreateProcess into the data item that other methods retrieve with
            // RtxProcessDataItem.GetInstance.
            RtxProcessDataItem processDataItem = new RtxProcessDataItem(bdmProcess,
                                                                        bdmProcess.BaseAddress,
                                                                        bdmProcess.hProcess,
                                                                        bdmProcess.hThreadMain,
                                                                        bdmProcess.ProcessId,
                                                                        bdmProcess.ThreadIdMain,
                                                                        bdmProcess.InstanceKey,
                                                                        runtimeInstance);
            processDataItem.SetInstance(processObject);

            // startData.ProcessObject is what ResumeDebuggedProcess returns, and setting it is the
            // success signal that method checks.
            startData.ProcessObject = processObject;
            bdmProcess.ProcessObject = processObject;

            StringBuilder stBuilder = new StringBuilder();
            stBuilder.AppendFormat("RtBaseDm: Created RTSS Process ID: {0}. Main Thread ID: {1}.\n",
                                    bdmProcess.ProcessId, bdmProcess.ThreadIdMain);
            string messageText = stBuilder.ToString();

            var userMessage = DkmUserMessage.Create(processObject.Connection,
                                                    processObject,
                                                    DkmUserMessageOutputKind.UnfilteredOutputWindowMessage,
                                                    messageText,
                                                    0, 
                                                    0);
            userMessage.Post();

            return;
        }

        /// <summary>
        /// Builds the command line and parses the launch options. It then either attaches to a
        /// running process (/attach) or creates a new one under debugging, and stores the resulting
        /// handles and ids in bdmProcess.
        /// </summary>
        private static void eventThreadCreateProcess(EventThreadStartData startData, 
                                                     BdmProcessContext bdmProcess)
        {
            DkmProcessLaunchRequest request = startData.Request;

            //
            // Construct the full command line string.
            //

            string appName = request.FileName;

            // With arguments, the application name is passed as null and the quoted path leads the
            // command line, as in "prog" -v; without arguments only appName is set.
            string cmdLine = null;

            // We only append the application name if there are arguments.
            if (request.Arguments != null)
            {
                if (request.Arguments.Length > 0)
                {
                    StringBuilder stBuilder = new StringBuilder();
                    stBuilder.AppendFormat("\"{0}\" {1}", request.FileName, request.Arguments);
                    appName = null;
                    cmdLine = stBuilder.ToString();
                }
            }

            //
            // Create the debugged process and save some information about it,
            // such as its handle and process ID, in a per-process data structure.
            //
            NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent = new NativeMethods.UTIL_DEBUG_EVENT();
            // Three slots are allocated for the native call to fill; slot 0 becomes the instance
            // key.
            utilDebugEvent.u32Array = new uint[3];

            uint consolePid = 0;
            ulong priTimeMax = 0;
            ulong virCacheMax = 0;
            uint options = 0;
            uint newProcessGroup = 0;
            ulong newProcessAffinity = 0;

            // Some settings are in the full command line
            string[] commands = startData.Request.DebugLaunchSettings.OptionsString.Split(' ');

            // Options are separated by spaces. /l and /n only set bits. /a, /p, /c and /e set a
            // bit and consume the next token as a number, which must be present and numeric, or
            // the index or Convert call throws. /attach reads the next token as a process id
            // without skipping it, so that token is then just compared against the option names.
            for (int i = 0; i < commands.Length; i++)
            {
                if (commands[i].Equals("/a"))
                {
                    // This setting passes the affinity mask
                    options |= 0x4;
                    newProcessAffinity = Convert.ToUInt64(commands[i + 1]);
                    i++;
                    continue;
                }
                else if (commands[i].Equals("/p"))
                {
                    // This setting passes the thread priority
                    options |= 0x2;
                    newProcessGroup = Convert.ToUInt32(commands[i + 1]);
                    i++;
                    continue;
                }
                else if (commands[i].Equals("/l"))
                {
                    options |= 0x1;
                    continue;
                }
                else if (commands[i].Equals("/c"))
                {
                    // This setting passes a size in kilobytes
                    options |= 0x10;
                    // Example: /c 64 sets bit 0x10 and virCacheMax to 64 * 1024 = 65536; /e is
                    // scaled the same way into priTimeMax.
                    virCacheMax = Convert.ToUInt64(commands[i + 1]) * 1024;
                    i++;
                    continue;
                }
                else if (commands[i].Equals("/e"))
                {
                    // This setting passes a size in kilobytes
                    options |= 0x20;
                    priTimeMax = Convert.ToUInt64(commands[i + 1]) * 1024;
                    i++;
                    continue;
                }
                else if (commands[i].Equals("/n"))
                {
                    options |= 0x8;
                    continue; 
                }
                else if (commands[i].Equals("/attach"))
                {
                    consolePid = (uint)Convert.ToInt32(commands[i + 1]);
                }
            }

            uint Error = 0;

            // We only do this if the /attach <pid> option was passed
            if (consolePid != 0)
            {
                // Attaching uses only consolePid; the other parsed options are not passed to this
                // call.
                Error = NativeMethods.UtilDebugActiveProcess(consolePid, ref utilDebugEvent);

                if (Error != RtxConfigData.UTIL_DEBUG_ACTIVE_PROCESS_SUCCESS)
                {
                    // ERROR_INVALID_PARAMETER (87) from the native layer gets a message box for
                    // the user before the throw; other failures throw without one.
                    if (Error == ERROR_INVALID_PARAMETER)
                    {
                        RtxDisplayErrorMessageBox(request.Connection,
                                                  null,
                                                  "The RennoLix Real-time process could not be attached due to an invalid parameter or option.",
                                                  (int)ERROR_INVALID_PARAMETER);

                        throw new Win32Exception((int)Error, "RTSS Debugger: Process attach failed.");
                    }

                    throw new ApplicationException("RTSS Debugger: UtilDebugActiveProcess failed");
                }
            }
            else
            {
                // consolePid is 0 in this branch.
                Error = NativeMethods.UtilCreateDebuggedProcess(appName, 
                                                                cmdLine,
                                                                (uint)request.Win32Flags, 
                                                                consolePid,
                                                                newProcessAffinity, 
                                                                newProcessGroup, 
                                                                options,
                                                                virCacheMax,
                                                                priTimeMax,
                                                                ref utilDebugEvent);

                if (Error != RtxConfigData.UTIL_CREATE_DBGD_PROCESS_SUCCESS)
                {
                    if (Error == ERROR_INVALID_PARAMETER)
                    {
                        RtxDisplayErrorMessageBox(request.Connection,
                                                  null,
                                                  "The RennoLix Real-time process could not be created due to an invalid parameter or option.",
                                                 (int)ERROR_INVALID_PARAMETER);

                        throw new Win32Exception((int)Error, "RTSS Debugger: Process creation failed.");
                    }

                    throw new ApplicationException("RTSS Debugger: UtilCreateDebuggedProcess failed");
                }
            }

            // The event filled by the native call describes the new process: its handle, main
            // thread handle, ids, the image base in address, and the instance key that later Util
            // calls pass.
            bdmProcess.hProcess = utilDebugEvent.hProcess;
            bdmProcess.hThreadMain = utilDebugEvent.hThread;
            bdmProcess.ProcessId = utilDebugEvent.processId;
            bdmProcess.ThreadIdMain = utilDebugEvent.threadId;
            bdmProcess.BaseAddress = utilDebugEvent.address;
            bdmProcess.InstanceKey = (int)utilDebugEvent.u32Array[0];
        }

        /// <summary>
        /// Runs on the event thread once the process object exists. It registers the main image as
        /// a module, then creates the main DkmThread with its data item. AsyncBreak reporting later
        /// uses that thread through ThreadObjectMain.
        /// </summary>
        public static void EventThreadCompleteProcessInitialization(EventThreadStartData startData, BdmProcessContext bdmProcess)
        {
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(bdmProcess.ProcessObject);

            createModuleInstance(bdmProcess, bdmProcess.FileHeader, startData.Request.FileName);

            DkmThread.System systemThreadId = new DkmThread.System((int)processDataItem.ThreadIdMain);

            RtxThreadDataItem threadDataItem = new RtxThreadDataItem(bdmProcess,
                                                                     processDataItem.hThreadMain,
                                                                     processDataItem.ThreadIdMain);

            DkmThread threadObject = DkmThread.Create(bdmProcess.ProcessObject,
                                                      0,
                                                      0,
                                                      true,
                                                      systemThreadId,
                                                      threadDataItem);

            bdmProcess.ThreadObjectMain = threadObject;
        }

        /// <summary>
        /// Reads a new DLL's PE header at the event address and its name through the pointer in
        /// address2; u32Array[2] says whether the name is Unicode. When the name cannot be read, no
        /// module is created.
        /// </summary>
        public static void EventThreadLoadDll(BdmProcessContext bdmProcess, ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            PeFileHeader fileHeader = new PeFileHeader(bdmProcess.InstanceKey,
                                                       bdmProcess.hProcess,
                                                       utilDebugEvent.address);

            string dllName = readDllName(bdmProcess, utilDebugEvent.address2, utilDebugEvent.u32Array[2]);

            if (dllName != null)
            {
                createModuleInstance(bdmProcess, fileHeader, dllName);
            }
        }

        /// <summary>
        /// address2 holds the address of a pointer to the name, so two reads are needed. Up to
        /// MAX_PATH characters are read and cut at the first terminator. Only bytesRead is checked,
        /// so a partial read still yields the characters it got.
        /// </summary>
        private static string readDllName (BdmProcessContext bdmProcess,
                                           UInt64 pImageName,
                                           UInt32 fUnicode)
        {
            UInt64 ImageName = 0;

            uint Status = NativeMethods.UtilReadMemoryPointer(bdmProcess.InstanceKey, bdmProcess.hProcess, pImageName, ref ImageName);
            if (Status != RtxConfigData.UTIL_READ_MEM_POINTER_SUCCESS)
            {
                return null;
            }

            if (ImageName == 0)
            {
                return null;
            }

            bool isUnicode;
            byte[] buffer;

            // A nonzero flag means UTF-16 characters of 2 bytes each, so the buffer is twice as
            // large.
            if (fUnicode != 0)
            {
                isUnicode = true;
                buffer = new byte[2 * RtxConfigData.MAX_PATH];
            }
            else
            {
                isUnicode = false;
                buffer = new byte[RtxConfigData.MAX_PATH];
            }

            uint bytesRead = 0;

            Status = NativeMethods.UtilReadMemory(bdmProcess.InstanceKey,
                                                  bdmProcess.hProcess,
                                                  ImageName,
                                                  (uint)buffer.Length,
                                                  buffer,
                                                  ref bytesRead);

            if (bytesRead == 0)
            {
                return null;
            }
            
            int i;
            string tempString;
            
            if (isUnicode)
            {
                // Example: the bytes 'a', 0, 'b', 0, 0, 0 stop at i 4 and decode to "ab". With no
                // terminator, i ends at bytesRead and everything read is decoded.
                for (i = 0; i < (int)bytesRead; i += 2)
                {
                    if (buffer[i] == 0 && buffer[i + 1] == 0)
                    {
                        break;
                    }
                }

                tempString = Encoding.Unicode.GetString(buffer, 0, i);
            }
            else
            {
                for (i = 0; i < (int)bytesRead; i++)
                {
                    if (buffer[i] == 0)
                    {
                        break;
                    }
                }

                // Single-byte names are decoded as UTF-8, so plain ASCII names come through
                // unchanged.
                tempString = Encoding.UTF8.GetString(buffer, 0, i);
            }

            return tempString;
        }

        /// <summary>
        /// Creates the DkmNativeModuleInstance for an image at fileHeader.BaseAddress. The short
        /// name comes from the path, the version resource from the file on this machine, and the
        /// symbol file id and timestamp from the header. Each call takes the next LoadOrder number.
        /// </summary>
        private static void createModuleInstance(BdmProcessContext bdmProcess,
                                                 PeFileHeader fileHeader,
                                                 string fullFileName)
        {
            if (fullFileName == null)
            {
                throw new ApplicationException("RTSS Debugger: createModuleInstance: fullFileName is null");
            }

            string moduleName = Path.GetFileName(fullFileName);

            // Null when the file is not found on this machine; the module is still created,
            // without version data.
            DkmModuleVersion version = getModuleVersionInfo(fullFileName);

            DkmPdbFileId symbolFileId = fileHeader.GetSymbolFileId();

            // The header timestamp is passed as a Windows FILETIME value.
            UInt64 timestamp = (UInt64)fileHeader.TimeDateStamp.ToFileTime();

            // Every module is declared as backed by a file whose path is resolved, whatever the file
            // actually holds.
            DkmModuleFlags flags = DkmModuleFlags.FileBacked | DkmModuleFlags.FileResolved;

            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(bdmProcess.ProcessObject);

            // The module data item links the module back to its BdmProcessContext, which
            // RaiseSymbolsLoadedEvent uses to tell whether it already runs on the event thread.
            RtxNativeModuleDataItem moduleDataItem = new RtxNativeModuleDataItem(bdmProcess);
            
            DkmNativeModuleInstance.Create(moduleName,
                                           fullFileName,
                                           timestamp,
                                           version,
                                           symbolFileId,
                                           flags,
                                           DkmModuleMemoryLayout.MemoryPE,
                                           bdmProcess.LoadOrder,
                                           RtxConfigData.LoadContext,
                                           processDataItem.RuntimeInstance,
                                           fileHeader.BaseAddress,
                                           fileHeader.SizeOfImage,
                                           DkmClrHeaderStatus.NativeBinary,
                                           false,
                                           null,
                                           null,
                                           moduleDataItem);

            bdmProcess.LoadOrder++;
        }

        /// <summary>
        /// Builds a DkmModuleVersion from the file's version resource, mapping each FileVersionInfo
        /// boolean to its VS_FF flag.
        /// </summary>
        private static DkmModuleVersion getModuleVersionInfo(String fileName)
        {
            FileInfo fileInfo = new FileInfo(fileName);
            if (!fileInfo.Exists)
            {
                return null;
            }

            FileVersionInfo vsInfo = FileVersionInfo.GetVersionInfo(fileInfo.FullName);

            NativeMethods.VS_VERSION_FILE_FLAGS flags = 0;

            if (vsInfo.IsDebug)
            {
                flags |= NativeMethods.VS_VERSION_FILE_FLAGS.VS_FF_DEBUG;
            }
            if (vsInfo.IsPatched)
            {
                flags |= NativeMethods.VS_VERSION_FILE_FLAGS.VS_FF_PATCHED;
            }
            if (vsInfo.IsPreRelease)
            {
                flags |= NativeMethods.VS_VERSION_FILE_FLAGS.VS_FF_PRERELEASE;
            }
            if (vsInfo.IsPrivateBuild)
            {
                flags |= NativeMethods.VS_VERSION_FILE_FLAGS.VS_FF_PRIVATEBUILD;
            }
            if (vsInfo.IsSpecialBuild)
            {
                flags |= NativeMethods.VS_VERSION_FILE_FLAGS.VS_FF_SPECIALBUILD;
            }

            // Each pair of 16-bit parts is packed into one word, high part first. Example: file
            // version 10.0.19041.1 gives fileVersion 0x000A0000 and fileVersionMS 0x4A610001.
            uint fileVersion = (uint)(vsInfo.FileMajorPart << 16 | vsInfo.FileMinorPart);
            uint fileVersionMS = (uint)(vsInfo.FileBuildPart << 16 | vsInfo.FilePrivatePart);
            uint productVersion = (uint)(vsInfo.ProductMajorPart << 16 | vsInfo.ProductMinorPart);
            uint productVersionMS = (uint)(vsInfo.ProductBuildPart << 16 | vsInfo.ProductPrivatePart);

            return DkmModuleVersion.Create(vsInfo.FileVersion,
                                           vsInfo.CompanyName,
                                           fileVersion,
                                           fileVersionMS,
                                           productVersion,
                                           productVersionMS,
                                           (uint)flags);
        }

        /// <summary>
        /// An unload at an address with no known module is ignored.
        /// </summary>
        public static void EventThreadUnloadDll(BdmProcessContext bdmProcess, ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            DkmNativeModuleInstance moduleInstance = bdmProcess.ProcessObject.FindNativeModule(utilDebugEvent.address);
            if (moduleInstance != null)
            {
                moduleInstance.Unload();
            }
        }

        /// <summary>
        /// Marks load as complete on both the DkmProcess and the data item, then continues the
        /// event.
        /// </summary>
        public static void EventThreadOnLoadComplete(DkmProcess processObject, ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            processObject.OnLoadComplete();

            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);
            processDataItem.bLoadIsComplete = true;

            int Status = (int)NativeMethods.UtilContinueDebugEvent(processDataItem.InstanceKey,
                                                                   utilDebugEvent.processId,
                                                                   utilDebugEvent.threadId,
                                                                   utilDebugEvent.continueStatus);
            if (Status != RtxConfigData.UTIL_CONTINUE_DEBUG_EVENT_SUCCESS)
            {
                throw new Win32Exception(Status, "RTSS Debugger: EventThreadOnLoadComplete: UtilContinueDebugEvent failed");
            }
        }

        /// <summary>
        /// The data item is passed to DkmThread.Create, so lookups by thread work as soon as the
        /// debugger sees the thread; the event is continued afterwards.
        /// </summary>
        public static void EventThreadCreateThread(BdmProcessContext bdmProcess, ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            RtxThreadDataItem threadDataItem = new RtxThreadDataItem(bdmProcess,
                                                                     utilDebugEvent.hThread,
                                                                     utilDebugEvent.threadId);

            DkmThread.System systemThreadId = new DkmThread.System((int)utilDebugEvent.threadId);

            DkmThread.Create(bdmProcess.ProcessObject,
                             utilDebugEvent.address2,
                             0,
                             false,
                             systemThreadId,
                             threadDataItem);

            int Status = (int)NativeMethods.UtilContinueDebugEvent(bdmProcess.InstanceKey,
                                                                   utilDebugEvent.processId,
                                                                   utilDebugEvent.threadId,
                                                                   utilDebugEvent.continueStatus);
            if (Status != RtxConfigData.UTIL_CONTINUE_DEBUG_EVENT_SUCCESS)
            {
                throw new Win32Exception(Status, "RTSS Debugger: EventThreadCreateThread: UtilContinueDebugEvent failed");
            }
        }

        /// <summary>
        /// The DkmThread is unloaded before the event is continued. The data item is invalidated
        /// only after the continue, which still reads its BdmProcess.
        /// </summary>
        public static void EventThreadExitThread(DkmProcess processObject, ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            uint exitCode = utilDebugEvent.u32Array[0];

            DkmThread threadObject = GetThreadObjectFromId(processObject, utilDebugEvent.threadId);
            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(threadObject);

            threadObject.Unload((int)exitCode);

            int Status = (int)NativeMethods.UtilContinueDebugEvent(threadDataItem.BdmProcess.InstanceKey,
                                                                   utilDebugEvent.processId,
                                                                   utilDebugEvent.threadId,
                                                                   utilDebugEvent.continueStatus);
            if (Status != RtxConfigData.UTIL_CONTINUE_DEBUG_EVENT_SUCCESS)
            {
                throw new Win32Exception(Status, "RTSS Debugger: EventThreadExitThread: UtilContinueDebugEvent failed");
            }

            threadDataItem.Invalidate();
        }

        /// <summary>
        /// bExitInProgress is set before unloading, so breakpoint removal during teardown skips
        /// target memory or ignores failures (see disableInstructionBreakpoint and
        /// deleteInstructionBreakpoint).
        /// </summary>
        public static void EventThreadExitProcess(DkmProcess processObject, ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            uint exitCode = utilDebugEvent.u32Array[0];

            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);
            processDataItem.bExitInProgress = true;
            
            processObject.Unload((int)exitCode);

            // Errors are ignored, the process is exiting.
            NativeMethods.UtilContinueDebugEvent(processDataItem.InstanceKey,
                                                 utilDebugEvent.processId,
                                                 utilDebugEvent.threadId,
                                                 utilDebugEvent.continueStatus);

            // Invalidated last, because the continue above still reads InstanceKey from it.
            processDataItem.Invalidate();
        }

        /// <summary>
        /// Only native module instances are accepted. On the event thread OnSymbolsLoaded is called
        /// directly. From any other thread the call is queued to EventThreadModuleSymbolsLoaded and
        /// waited on for up to SymbolLoadMillisecondsTimeout (5000 ms).
        /// </summary>
        public void RaiseSymbolsLoadedEvent(DkmModuleInstance moduleInstance,
                                            DkmModule module, bool isReload)
        {
            if (moduleInstance.TagValue != DkmModuleInstance.Tag.NativeModuleInstance)
            {
                throw new ArgumentException("RTSS Debugger: RaiseSymbolsLoadedEvent: Invalid moduleInstance.TagValue");
            }

            RtxNativeModuleDataItem moduleData = RtxNativeModuleDataItem.GetInstance(moduleInstance as DkmNativeModuleInstance);

            // Calling directly keeps the event thread from waiting on a work item that it alone
            // would process.
            if (moduleData.BdmProcess.IsEventThread())
            {
                // Fast-path
                moduleInstance.OnSymbolsLoaded(module, isReload);
            }
            else
            {
                ModuleSymbolsLoadedWorkItem moduleSymbolsLoadedWorkItem =
                    new ModuleSymbolsLoadedWorkItem(moduleInstance, module, isReload);

                moduleData.BdmProcess.InsertQueue(moduleSymbolsLoadedWorkItem);

                bool timedOut = !moduleSymbolsLoadedWorkItem.WaitHandle.WaitOne(SymbolLoadMillisecondsTimeout);
                if (timedOut)
                {
                    throw new ApplicationException("RTSS Debugger: RaiseSymbolsLoadedEvent timeout");
                }

            }
        }

        /// <summary>
        /// Runs on the event thread; the handle is set after OnSymbolsLoaded returns, which
        /// releases RaiseSymbolsLoadedEvent.
        /// </summary>
        public static void EventThreadModuleSymbolsLoaded(ModuleSymbolsLoadedWorkItem symbolsLoaded)
        {
            DkmModuleInstance moduleInstance = symbolsLoaded.ModuleInstance;
            DkmModule module = symbolsLoaded.Module;
            bool isReload = symbolsLoaded.bIsReload;

            moduleInstance.OnSymbolsLoaded(module, isReload);
            symbolsLoaded.WaitHandle.Set();
        }

        /// <summary>
        /// Queues a DetachWorkItem and waits with a timeout that grows with the work
        /// EventThreadDetach has to do.
        /// </summary>
        public void Detach(DkmProcess processObject)
        {
            try
            {
                RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);

                DetachWorkItem detachWorkItem = new DetachWorkItem(processObject, (int)processDataItem.ProcessId);

                processDataItem.BdmProcess.InsertQueue(detachWorkItem);

                int numBreakpoints = processDataItem.ThreadSafeInstructionDataCount();
                int numThreads = processObject.GetSystemThreads().Count();

                // One second as a base, plus one second per breakpoint address and per thread.
                // Example: 3 table entries and 2 threads give 1000 + 3000 + 2000 = 6000 ms.
                int totalMillisecondTimeout = DetachMilliSecondsTimeout + 
                                              (numBreakpoints * DetachMilliSecondsTimeout) +
                                              (numThreads * DetachMilliSecondsTimeout);

                bool timedOut = !detachWorkItem.WaitHandle.WaitOne(totalMillisecondTimeout);
                if (timedOut)
                {
                    throw new ApplicationException("RTSS Debugger: Detach process timeout");
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// For a process whose path ends in .rtss, the native process list is searched for this
        /// process id with IsExitHandler set. If it is found, the process is terminated and
        /// detached in one work item; otherwise a plain TerminateWorkItem is queued. Both wait for
        /// up to TerminateMillisecondsTimeout (5000 ms).
        /// </summary>
        public void Terminate(DkmProcess processObject, Int32 exitCode)
        {
            bool IsExitHandler = false;
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(processObject);
            // Set first, so breakpoint work that overlaps the termination skips target memory or
            // tolerates failed writes.
            processDataItem.bExitInProgress = true;

            if (processObject.Path.EndsWith(".rtss", StringComparison.CurrentCultureIgnoreCase))
            {
                IntPtr addr = IntPtr.Zero;
                int length = Marshal.SizeOf(typeof(NativeMethods.DBG_RTX_ENUM_PROCESSES_RETURN)) * MaxEnumeratedProcesses;
                
                addr = Marshal.AllocHGlobal(length);
                try
                {
                    NativeMethods.UtilEnumProcess(addr, length, out int bytesWritten);
                    // Only whole records are read: bytesWritten divided by the record size, each
                    // read at the next record offset. Example: with 16-byte records, 40 bytes
                    // written give 2 records.
                    int procCount = bytesWritten / Marshal.SizeOf(typeof(NativeMethods.DBG_RTX_ENUM_PROCESSES_RETURN));
                    int intOffset = 0;
                    for (int i = 0; i < procCount; i++)
                    {
                        var obj = (NativeMethods.DBG_RTX_ENUM_PROCESSES_RETURN)Marshal.PtrToStructure(IntPtr.Add(addr, intOffset), typeof(NativeMethods.DBG_RTX_ENUM_PROCESSES_RETURN));
                        intOffset += Marshal.SizeOf(typeof(NativeMethods.DBG_RTX_ENUM_PROCESSES_RETURN));
                        if ((obj.IsExitHandler == 1) && (obj.ProcessId == processDataItem.ProcessId))
                        {
                            IsExitHandler = true;
                            break;
                        }
                    }
                }
                finally
                {
                    // The unmanaged buffer is freed however the enumeration ends.
                    Marshal.FreeHGlobal(addr);
                }
            }

            if (IsExitHandler)
            {
                //
                // Cannot terminate the target process if exit handler is running
                //

                TerminateAndDetachWorkItem terminateanddetachWorkItem = new TerminateAndDetachWorkItem(processObject, exitCode);
                processDataItem.BdmProcess.InsertQueue(terminateanddetachWorkItem);

                bool timedOut = !terminateanddetachWorkItem.WaitHandle.WaitOne(TerminateMillisecondsTimeout);
                if (timedOut)
                {
                    throw new ApplicationException("RTSS Debugger: Terminate and Detach process timeout");
                }

                return;
            }

            TerminateWorkItem terminateWorkItem = new TerminateWorkItem(processObject, exitCode);
            processDataItem.BdmProcess.InsertQueue(terminateWorkItem);

            bool timedOut2 = !terminateWorkItem.WaitHandle.WaitOne(TerminateMillisecondsTimeout);
            if (timedOut2)
            {
                throw new ApplicationException("RTSS Debugger: Terminate process timeout");
            }
        }

        /// <summary>
        /// Runs on the event thread. It terminates the process and then, if the debugger holds it
        /// stopped, releases it: by continuing the main thread's debug event, or, after a frozen
        /// break, by resuming every thread.
        /// </summary>
        public static void EventThreadTerminate(TerminateWorkItem terminateWorkItem)
        {
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(terminateWorkItem.Process);

            NativeMethods.UtilTerminateProcess(processDataItem.InstanceKey, processDataItem.hProcess, (uint)terminateWorkItem.ExitCode);

            if (terminateWorkItem.Process.IsStopped())
            {
                if (!processDataItem.IsFrozenBreakSet)
                {
                    // Errors are ignored, the process is being terminated.
                    NativeMethods.UtilContinueDebugEvent(processDataItem.InstanceKey,
                                                         processDataItem.ProcessId,
                                                         processDataItem.ThreadIdMain,
                                                         (uint)DebugContinueStatus.DBG_CONTINUE);
                }
                else
                {
                    // Needed when modifying breakpoints while frozen.
                    DkmThread[] threadList = terminateWorkItem.Process.GetSystemThreads();

                    foreach (DkmThread thread in threadList)
                    {
                        RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(thread);
                        threadDataItem.ResumeThread(false);
                    }
                    processDataItem.ModifyFrozenBreakFlag(false);
                }
            }

            terminateWorkItem.WaitHandle.Set();
        }

        /// <summary>
        /// Runs on the event thread. It restores every saved byte, empties the table, clears
        /// async-break and trap flags, and undoes embedded-break adjustments. Then it releases the
        /// stopped target, stops debugging, unloads the process and signals Detach.
        /// </summary>
        public static void EventThreadDetach (DetachWorkItem detachWorkItem)
        {
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(detachWorkItem.Process);

            uint Status;

            // Remove all breakpoints
            for (int i = 0; i < processDataItem.ThreadSafeInstructionDataCount(); ++i)
            {
                // Entries are read by index without being removed, so the count stays fixed during
                // the loop; the table is cleared in one step afterwards.
                KeyValuePair<UInt64, InstructionData> pairKVP = processDataItem.ThreadSafeGetElementAtInstructionData(i);

                byte instruction = pairKVP.Value.Instruction;

                UInt64 instructionPointer = pairKVP.Value.InstructionPointer;

                Status = NativeMethods.UtilRestoreOriginalInstruction(processDataItem.InstanceKey,
                                                                      processDataItem.hProcess,
                                                                      instructionPointer,
                                                                      instruction);

                if ((Status != RtxConfigData.UTIL_RESTORE_ORIGINAL_INSTRUCTION_SUCCESS) && 
                    (processDataItem.bExitInProgress == false))
                {
                    throw new Win32Exception((int)Status, "RTSS Debugger: EventThreadDetach: Error clearing breakpoint");
                }
            }

            // Clear the dictionary
            processDataItem.ThreadSafeInstructionDataClear();


            // Remove any single stepping
            DkmThread[] threadList = detachWorkItem.Process.GetSystemThreads();

            RtxThreadDataItem threadDataItem = null;
            for (int i = 0; i < threadList.Length; i++)
            {
                threadDataItem = RtxThreadDataItem.GetInstance(threadList[i]);
                threadDataItem.ModifyAsyncBreakFlag(false);
                Status = NativeMethods.UtilClearSingleStep(processDataItem.InstanceKey, threadDataItem.hThread);

                if (Status != RtxConfigData.UTIL_CLEAR_TRAP_FLAG_SUCCESS)
                {
                    throw new Win32Exception((int)Status, "RTSS Debugger: EventThreadDetach: Error disabling single step");
                }

                // Rewind the instruction pointer because we replaced a breakpoint with the original instruction
                // It's also necessary to check for stepping over the replaced breakpoint.
                if (threadDataItem.BreakpointAddress != 0 && threadDataItem.IsStoppedForEmbeddedBreak != 0)
                {
                    // The same adjustment ContinueExecution makes before running a thread that
                    // EventThreadBreakpointHit left stopped.
                    Status = NativeMethods.UtilResetRip(processDataItem.InstanceKey, processDataItem.hProcess,
                                                        threadDataItem.hThread, false);
                    if (Status != RtxConfigData.UTIL_RESET_RIP_SUCCESS)
                    {
                        throw new Win32Exception((int)Status, "RTSS Debugger: EventThreadDetach: Unable to reset instruction pointer");
                    }
                    threadDataItem.IsStoppedForEmbeddedBreak = 0;
                }
            }

            // Releases the target the same way EventThreadContinueExecution does: continue the
            // main thread's event, or resume the threads after a frozen break.
            if (!processDataItem.IsFrozenBreakSet)
            {
                // Errors are ignored, detaching continues anyway.
                NativeMethods.UtilContinueDebugEvent(processDataItem.InstanceKey,
                                                     processDataItem.ProcessId,
                                                     processDataItem.ThreadIdMain,
                                                     (uint)DebugContinueStatus.DBG_CONTINUE);
            }
            else
            {
                // Needed when modifying breakpoints while frozen.
                for (int i = 0; i < threadList.Length; i++)
                {
                    threadDataItem = RtxThreadDataItem.GetInstance(threadList[i]);
                    threadDataItem.ResumeThread(false);
                }
                processDataItem.ModifyFrozenBreakFlag(false);
            }

            NativeMethods.UtilDebugActiveProcessStop(processDataItem.BdmProcess.InstanceKey, 
                                                     processDataItem.ProcessId);

            // Set only after the native detach. The process object is unloaded and the data item
            // invalidated before the waiting Detach is released.
            processDataItem.bExitInProgress = true;

            detachWorkItem.Process.Unload(0);

            processDataItem.Invalidate();

            detachWorkItem.WaitHandle.Set();

        }

        /// <summary>
        /// Used when the target is running an exit handler. Breakpoints and single stepping are
        /// cleaned up only if the debugger holds the process stopped; the process is then
        /// terminated with exit code 0, unloaded and invalidated.
        /// </summary>
        public static void EventThreadTerminateAndDetach(TerminateAndDetachWorkItem terminateanddetachWorkItem)
        {
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(terminateanddetachWorkItem.Process);

            if (terminateanddetachWorkItem.Process.IsStopped())
            {
                // Remove all breakpoints, from the last entry down, since each one is removed as
                // it is restored
                for (int i = processDataItem.ThreadSafeInstructionDataCount() - 1; i >= 0; --i)
                {
                    KeyValuePair<UInt64, InstructionData> pairKVP = processDataItem.ThreadSafeGetElementAtInstructionData(i);

                    byte instruction = pairKVP.Value.Instruction;

                    UInt64 instructionPointer = pairKVP.Value.InstructionPointer;

                    processDataItem.ThreadSafeInstructionDictRemove(instructionPointer);

                    uint Status = NativeMethods.UtilRestoreOriginalInstruction(processDataItem.InstanceKey,
                                                                           processDataItem.hProcess,
                                                                           instructionPointer,
                                                                           instruction);

                    if ((Status != RtxConfigData.UTIL_RESTORE_ORIGINAL_INSTRUCTION_SUCCESS) &&
                                                (processDataItem.bExitInProgress == false))
                    {
                        throw new Win32Exception((int)Status, "RTSS Debugger: deleteInstructionBreakpoint: Error clearing breakpoint");
                    }
                }

                // Stop any single stepping
                DkmThread[] threadList = terminateanddetachWorkItem.Process.GetSystemThreads();

                RtxThreadDataItem threadDataItem = null;
                for (int i = 0; i < threadList.Length; i++)
                {
                    threadDataItem = RtxThreadDataItem.GetInstance(threadList[i]);
                    threadDataItem.ModifyAsyncBreakFlag(false);
                    uint Status = NativeMethods.UtilClearSingleStep(processDataItem.InstanceKey, threadDataItem.hThread);

                    if (Status != RtxConfigData.UTIL_CLEAR_TRAP_FLAG_SUCCESS)
                    {
                        throw new Win32Exception((int)Status, "RTSS Debugger: eventThreadAsyncBreakActive: Error disabling single step");
                    }
                }
            }

            NativeMethods.UtilTerminateProcess(processDataItem.InstanceKey, processDataItem.hProcess, 0);

            processDataItem.bExitInProgress = true;

            terminateanddetachWorkItem.Process.Unload(0);

            processDataItem.Invalidate();

            terminateanddetachWorkItem.WaitHandle.Set();

        }

        /// <summary>
        /// Shows an error message box through the debugger. The process's connection is preferred
        /// over the one passed in; with neither, there is nowhere to post and the call returns.
        /// </summary>
        public static void RtxDisplayErrorMessageBox(DkmTransportConnection connection,
                                            DkmProcess processObject,
                                            string messageText,
                                            int errorCode)
        {
            const int ErrorMessageBoxFlags = 0x1010;  // MB_ICONERROR | MB_SYSTEMMODAL

            DkmTransportConnection theConnection;

            if (processObject != null)
            {
                theConnection = processObject.Connection;
            }
            else
            {
                theConnection = connection;
            }

            if (theConnection == null)
            {
                return;
            }

            try
            {
                var userMessage = DkmUserMessage.Create(theConnection,
                                                        processObject,
                                                        DkmUserMessageOutputKind.MessageBox, 
                                                        messageText,
                                                        (MessageBoxFlags)ErrorMessageBoxFlags, 
                                                        errorCode);
                userMessage.Post();
            }
            catch (Exception)
            {
                // Showing the message is best effort.
            }
        }

        public void QueryPerformanceCounters(DkmProcess process, DkmWorkList workList, DkmCompletionRoutine<DkmPerformanceCountersAsyncResult> completionRoutine)
        {
        }
    }
}
