using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.VisualStudio.Debugger;

namespace RennoLix.RtBaseDm
{
    public sealed class EventThread
    {
        private static readonly int RtxWaitForDebugEventInterval = 250;

        /// <summary>
        ///  Will contain the code that the Event Thread will execute.  
        /// </summary>
        /// <param name="startDataParam">
        /// Data that the main starting method of the thread requires that is passed to the constructor of this object.
        /// </param>
        public static void EventThreadMain(Object startDataParam)
        {
            EventThreadStartData eventThreadStartData = startDataParam as EventThreadStartData;
            
            // Make sure this thread is properly initialized for using DkmXxx() functions.
            DkmComponentManager.InitializeThread(RtxConfigData.RtComponentIdGuid);
            // **********************************************
            // Create Instance Object and // Startup Process:
            // **********************************************
            BdmProcessContext processContext = new BdmProcessContext();
            try
            {
                BdmInterfaces.EventThreadResumeDebuggedProcess(eventThreadStartData, processContext);
            }
            catch (Exception)
            {
                // A failed resume ends this thread after reporting it, uninitializing it and
                // unloading the utility; the loop below never starts.
                BdmInterfaces.RtxDisplayErrorMessageBox(eventThreadStartData.Request.Connection, null, "The RennoLix Real-time debugger was unable to debug a process. Debugging will be aborted.", 31);
                DkmComponentManager.UninitializeThread(RtxConfigData.RtComponentIdGuid);
                BdmInterfaces.DebuggerUtilUnload(false);
                return;
            }
            finally
            {
                // Set in finally so the thread waiting on this handle is released whether the
                // resume succeeded or failed; without it that thread would block forever after an
                // error.
                eventThreadStartData.WaitHandle.Set();
            }

            // This is essentially a replacement for performing RtIndebugHostProcess().
            BdmInterfaces.EventThreadCompleteProcessInitialization(eventThreadStartData, processContext);
            // The process start event has to be continued once before any further debug events can
            // arrive from the target.
            int status = (int)NativeMethods.UtilContinueDebugEvent(processContext.InstanceKey, processContext.ProcessId, processContext.ThreadIdMain, (uint)NativeMethods.UTIL_EVENT.UTIL_EVENT_PROCESS_START);
            if (status != RtxConfigData.UTIL_CONTINUE_DEBUG_EVENT_SUCCESS)
            {
                throw new Win32Exception(status, "RTSS Debugger: EventThreadMain: UtilContinueDebugEvent failed");
            }
            // *****************
            // Run Process Loop:
            // *****************
            NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent;
            utilDebugEvent = new NativeMethods.UTIL_DEBUG_EVENT();
            utilDebugEvent.u32Array = new uint[3];
            bool tryAgain = true;
            uint bdmInstanceEvent = 1;
            // The loop only ends when an event sets BDM_EVENT_RETURN or a detach request is
            // handled. Exit process alone does not end it.
            while (bdmInstanceEvent != (uint)NativeMethods.BDM_ENGINE_EVENT.BDM_EVENT_RETURN)
            {
                // A return of 0 means an event was received and already handled, including any
                // continue it needed.
                status = getNextDebugEvent(processContext, ref utilDebugEvent);
                if (status == 0)
                {
                    bdmInstanceEvent = utilDebugEvent.bdmEvent;
                    // Cleared after each event so stale fields never carry over into the next
                    // wait.
                    ReInitializeDebugEvent(ref utilDebugEvent);
                    tryAgain = false;
                }
                else
                {
                    if (status == (int)RtxStatusCodes.CompleteRetry)
                    {
                        // CompleteRetry is treated as fatal here, like any status other than
                        // Excessive.
                        throw new Win32Exception(status, "RTSS Debugger: EventThreadMain: getNextDebugEvent failed");
                    }
                    else if (status != (int)RtxStatusCodes.Excessive)
                    {
                        throw new Win32Exception(status, "RTSS Debugger: EventThreadMain: getNextDebugEvent failed");
                    }
                    else
                    {
                        // UTIL_WAIT_FOR_DEBUG_MIN_TIME or UTIL_WAIT_FOR_DEBUG_TIME_LIMIT has elapsed.
                        bdmInstanceEvent = (uint)NativeMethods.BDM_ENGINE_EVENT.BDM_EVENT_NONE;
                    }
                }
                // Queued requests are worked off on every pass, with or without an event, so
                // breaks, evaluations and detaches are not held back by a quiet target.
                if (processRequestQueue(processContext))
                {
                    tryAgain = false;
                    // After a detach no more debug events may be waited for, so the loop is left
                    // at once.
                    if (processContext.b_processdetached)
                        break;
                }
                // The thread sleeps only when neither an event nor a request was handled, which
                // keeps the polling down while idle and lets busy passes run back to back.
                if (tryAgain)
                {
                    Thread.Sleep(RtxWaitForDebugEventInterval);
                }
                else
                {
                    tryAgain = true;
                }
            }

            // At this point here, we must be ready to wind down the RTSS debugger because the
            // process loop has ended which means that the process has exited so we were unable
            // to execute valid debugger code within the RTSS target so it is no longer safe to call
            // NativeMethods.UtilWaitForDebugEventSimple() any longer since interacting with the RTSS
            // debug stack requires a valid RT process. The rest of the stuff we can handle via NI.

            // Uninitialize this thread to stop using DkmXxx() functions.
            DkmComponentManager.UninitializeThread(RtxConfigData.RtComponentIdGuid);
            BdmInterfaces.DebuggerUtilUnload(false);

            return;
        }


        /// <summary>
        /// Method by which we reinitialize the data object that contains the event description.
        /// </summary>
        /// <param name="debugEvent">
        /// Event description to be initialized.
        /// </param>
        public static void ReInitializeDebugEvent(ref NativeMethods.UTIL_DEBUG_EVENT debugEvent)
        {
            debugEvent.bdmEvent = (uint)NativeMethods.BDM_ENGINE_EVENT.BDM_EVENT_NONE;
            debugEvent.processId = 0;
            debugEvent.threadId = 0;
            debugEvent.continueStatus = 0;
            debugEvent.hProcess = UIntPtr.Zero;
            debugEvent.hThread = UIntPtr.Zero;
            debugEvent.address = 0;
            // Only the first two slots are cleared because only those are read, as the wide flag
            // and the length of a debug string.
            debugEvent.u32Array[0] = 0;
            debugEvent.u32Array[1] = 0;
        }

        /// <summary>
        /// Method in which we look at the request queue and process all the items.
        /// </summary>
        /// <param name="bdmProcess">
        /// Attached process object.
        /// </param>
        private static bool processRequestQueue(BdmProcessContext bdmProcess)
        {
            bool retvalue = false;
            EventQueueWorkItem eventQueueWorkItem = null;
            // Drains the whole queue in one call; work items added while it runs are handled in
            // the same pass.
            while ((eventQueueWorkItem = bdmProcess.RemoveQueue()) != null)
            {
                switch (eventQueueWorkItem.TypeCode)
                {
                    case WorkItemType.ModuleSymbolsLoaded:
                        BdmInterfaces.EventThreadModuleSymbolsLoaded((ModuleSymbolsLoadedWorkItem)eventQueueWorkItem);
                        break;
                    case WorkItemType.ContinueExecution:
                        BdmInterfaces.EventThreadContinueExecution((ContinueExecutionWorkItem)eventQueueWorkItem);
                        break;
                    case WorkItemType.AsyncBreakImmediate:
                        BdmInterfaces.EventThreadAsyncBreakImmediate(bdmProcess, (AsyncBreakImmediateWorkItem)eventQueueWorkItem);
                        break;
                    case WorkItemType.AsyncBreakFrozen:
                        BdmInterfaces.EventThreadAsyncBreakFrozen(bdmProcess, (AsyncBreakFrozenWorkItem)eventQueueWorkItem);
                        break;
                    case WorkItemType.FuncEval:
                        BdmInterfaces.EventThreadFuncEval((FuncEvalWorkItem)eventQueueWorkItem);
                        break;
                    case WorkItemType.Terminate:
                        BdmInterfaces.EventThreadTerminate((TerminateWorkItem)eventQueueWorkItem);
                        break;
                    case WorkItemType.Detach:
                        BdmInterfaces.EventThreadDetach((DetachWorkItem)eventQueueWorkItem);
                        // The flag is set after the detach call, so the event loop stops only once
                        // the detach has been issued.
                        bdmProcess.b_processdetached = true;
                        break;
                    case WorkItemType.TerminateAndDetach:
                        BdmInterfaces.EventThreadTerminateAndDetach((TerminateAndDetachWorkItem)eventQueueWorkItem);
                        bdmProcess.b_processdetached = true;
                        break;
                    default:
                        throw new ArgumentException("RTSS Debugger: processRequestQueue: Unknown workItemType code");
                }
                // True means at least one request was handled, which tells the caller to skip its
                // idle sleep.
                retvalue = true;
            }
            return retvalue;
        }

        /// <summary>
        /// Method in which we wait for a debug event.
        /// </summary>
        /// <param name="utilDebugEvent">
        /// Reference to debug event object.
        /// </param>
        /// <returns>
        /// Zero when an event was received and handled, otherwise the status of the wait.
        /// </returns>
        private static int getNextDebugEvent(BdmProcessContext bdmProcess, ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            // The wait lasts at most RtxWaitForDebugEventInterval milliseconds, the same value as
            // the idle sleep in the loop.
            int status = (int)NativeMethods.UtilWaitForDebugEvent(
                bdmProcess.InstanceKey,
                (UInt32)EventThread.RtxWaitForDebugEventInterval,
                ref utilDebugEvent);

            if (status != 0)
            {
                return status;
            }

            DkmProcess process = bdmProcess.ProcessObject;

            // Make sure the right process is being targeted.
            if (bdmProcess.ProcessId != (int)utilDebugEvent.processId)
            {
                throw new ApplicationException("RTSS Debugger: processDebugEvent: Incorrect ProcessId");
            }

            // ************
            // Debug Event:
            // ************
            uint debugEvent = utilDebugEvent.bdmEvent;
            switch (debugEvent)
            {
                case (uint)NativeMethods.BDM_ENGINE_EVENT.BDM_EVENT_LOAD_DLL:
                    BdmInterfaces.EventThreadLoadDll(bdmProcess, ref utilDebugEvent);

                    // This is essentially a replacement for performing UtilContinueDebugEvent().
                    status = (int)NativeMethods.UtilContinueDebugEvent(bdmProcess.InstanceKey, utilDebugEvent.processId, utilDebugEvent.threadId, utilDebugEvent.continueStatus);
                    if (status != RtxConfigData.UTIL_CONTINUE_DEBUG_EVENT_SUCCESS)
                    {
                        throw new Win32Exception(status, "RTSS Debugger: processDebugEvent: UtilContinueDebugEvent failed");
                    }
                    // This is essentially a replacement for performing UtilContinueDebugEvent().
                    return status;

                case (uint)NativeMethods.BDM_ENGINE_EVENT.BDM_EVENT_CREATE_THREAD:
                    BdmInterfaces.EventThreadCreateThread(bdmProcess, ref utilDebugEvent);
                    return 0;

                case (uint)NativeMethods.BDM_ENGINE_EVENT.BDM_EVENT_BREAKPOINT_HIT:
                    {
                        RtxProcessDataItem processContext = RtxProcessDataItem.GetInstance(process);
                        // Breakpoints hit before load is complete belong to load time setup and go
                        // to load completion instead of normal breakpoint handling.
                        if (processContext.bLoadIsComplete)
                        {
                            BdmInterfaces.EventThreadBreakpointHit(process, processContext, ref utilDebugEvent);
                        }
                        else // This is a load time breakpoint hit.
                        {
                            BdmInterfaces.EventThreadOnLoadComplete(process, ref utilDebugEvent);
                        }
                        return 0;
                    }
                case (uint)NativeMethods.BDM_ENGINE_EVENT.BDM_EVENT_DSTEP_COMPLETE:
                    BdmInterfaces.EventThreadSingleStep(process, ref utilDebugEvent);
                    return 0;

                case (uint)NativeMethods.BDM_ENGINE_EVENT.BDM_EVENT_EXIT_THREAD:
                    BdmInterfaces.EventThreadExitThread(process, ref utilDebugEvent);
                    return 0;

                case (uint)NativeMethods.BDM_ENGINE_EVENT.BDM_EVENT_EXIT_PROCESS:
                    BdmInterfaces.EventThreadExitProcess(process, ref utilDebugEvent);
                    return 0;

                case (uint)NativeMethods.BDM_ENGINE_EVENT.BDM_EVENT_UNLOAD_DLL:
                    BdmInterfaces.EventThreadUnloadDll(bdmProcess, ref utilDebugEvent);

                    // This is essentially a replacement for performing UtilContinueDebugEvent().
                    status = (int)NativeMethods.UtilContinueDebugEvent(bdmProcess.InstanceKey, utilDebugEvent.processId, utilDebugEvent.threadId, utilDebugEvent.continueStatus);
                    if (status != RtxConfigData.UTIL_CONTINUE_DEBUG_EVENT_SUCCESS)
                    {
                        throw new Win32Exception(status, "RTSS Debugger: processDebugEvent: UtilContinueDebugEvent failed");
                    }
                    // This is essentially a replacement for performing UtilContinueDebugEvent().
                    return status;

                case (uint)NativeMethods.BDM_ENGINE_EVENT.BDM_EVENT_DEBUG_MONITOR_EXCEPTION:
                    BdmInterfaces.EventThreadOnDebugMonitorException(process, ref utilDebugEvent);
                    return 0;

                case (uint)NativeMethods.BDM_ENGINE_EVENT.BDM_EVENT_DEBUG_STRING:
                    eventThreadOutputString(bdmProcess, ref utilDebugEvent);

                    // This is essentially a replacement for performing UtilContinueDebugEvent().
                    status = (int)NativeMethods.UtilContinueDebugEvent(bdmProcess.InstanceKey, utilDebugEvent.processId, utilDebugEvent.threadId, utilDebugEvent.continueStatus);
                    if (status != RtxConfigData.UTIL_CONTINUE_DEBUG_EVENT_SUCCESS)
                    {
                        throw new Win32Exception(status, "RTSS Debugger: processDebugEvent: UtilContinueDebugEvent failed");
                    }
                    // This is essentially a replacement for performing UtilContinueDebugEvent().
                    return 0;
                default:
                    // Any event code not listed is fatal and ends the event thread.
                    throw new ArgumentException("RTSS Debugger: processDebugEvent: Unknown bdmEvent");
            }
        } // getNextDebugEvent()

        private static void eventThreadOutputString(BdmProcessContext bdmProcess, ref NativeMethods.UTIL_DEBUG_EVENT utilDebugEvent)
        {
            DkmProcess process = bdmProcess.ProcessObject;
            uint isWide = utilDebugEvent.u32Array[0];
            int length = (int)utilDebugEvent.u32Array[1];

            // The reported length counts the terminator, so it is dropped here; a length of 0 or 1
            // leaves nothing to show. Example: 6 becomes 5 characters.
            length--;
            if (length < 1)
                return;

            if (isWide != 0) {
                // Wide strings use two bytes per character, so 5 wide characters become a 10-byte
                // read.
                length *= 2;
            }

            byte[] temp = new byte[length];
            RtxProcessDataItem processDataItem = RtxProcessDataItem.GetInstance(process);
            uint bytesRead = 0;
            // A failed read or a read of zero bytes drops the message without raising an error, so
            // one bad debug string cannot end the event loop.
            if (RtxConfigData.UTIL_READ_MEMORY_SUCCESS != NativeMethods.UtilReadMemory(
                bdmProcess.InstanceKey,
                processDataItem.hProcess,
                utilDebugEvent.address,
                (uint)temp.Length,
                temp,
                ref bytesRead)
            || bytesRead < 1) {
                return;
            }

            string LogMessage = null;
            if (0 == isWide) {
                // Only the bytes read are decoded, even when bytesRead is smaller than the buffer.
                LogMessage = System.Text.Encoding.UTF8.GetString(temp, 0, (int)bytesRead);
            } else {
                LogMessage = System.Text.Encoding.Unicode.GetString(temp, 0, (int)bytesRead);
            } // if (bIsWide)

            DkmUserMessage userMessage = DkmUserMessage.Create(process.Connection, process, DkmUserMessageOutputKind.UnfilteredOutputWindowMessage, LogMessage, 0, 0);
            userMessage.Post();
        }
    }
}
