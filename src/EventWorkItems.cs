/*
 * Defines the work items that other threads place on a BdmProcessContext queue for the event
 * thread. Each passes its WorkItemType tag to the base constructor so the consumer can tell them
 * apart. Every item here except AsyncBreakFrozenWorkItem owns an auto-reset wait handle, created
 * unsignaled, which lets a requester block until that single item is signalled. The async-break
 * item has no handle, so it cannot be waited on; RtxProcessDataItem's timer callback queues it.
 */
using System.Threading;

using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation;

namespace RennoLix.RtBaseDm
{
    // Handle Event on Break Frozen/Late On Time Socket Event
    public class AsyncBreakFrozenWorkItem : EventQueueWorkItem
    {
        private DkmProcess m_process;

        /// <summary>
        /// Built by RtxProcessDataItem's timer callback with the process read from the context at
        /// the moment the timer fired; that process may be null.
        /// </summary>
        public AsyncBreakFrozenWorkItem(DkmProcess process)
            : base(WorkItemType.AsyncBreakFrozen)
        {
            m_process = process;
        }

        public DkmProcess Process
        {
            get { return m_process; }
        }
    } // class AsyncBreakFrozenWorkItem : EventQueueWorkItem

    // Handle Function Evaluation Event
    public class FuncEvalWorkItem : EventQueueWorkItem
    {
        private DkmThread m_thread;
        private DkmFuncEvalFlags m_flags;
        private EventWaitHandle m_waitHandle;

        public FuncEvalWorkItem(DkmThread thread, DkmFuncEvalFlags flags)
            : base(WorkItemType.FuncEval)
        {
            m_thread = thread;
            m_flags = flags;
            // Each item owns a separate handle, so signalling one request never releases a waiter
            // on another request.
            m_waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        public DkmThread Thread
        {
            get { return m_thread; }
        }

        public DkmFuncEvalFlags FuncEvalFlags
        {
            get { return m_flags; }
        }

        public EventWaitHandle WaitHandle
        {
            get { return m_waitHandle; }
        }
    } // class FuncEvalWorkItem : EventQueueWorkItem

    // Handle Process Termination Event
    public class TerminateWorkItem : EventQueueWorkItem
    {
        private DkmProcess m_process;
        private int m_exitCode;
        private EventWaitHandle m_waitHandle;

        /// <summary>
        /// The exit code is a signed int and is stored unchanged, negative values included.
        /// </summary>
        public TerminateWorkItem(DkmProcess process, int exitCode)
            : base(WorkItemType.Terminate)
        {
            m_process = process;
            m_exitCode = exitCode;
            m_waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        public DkmProcess Process
        {
            get { return m_process; }
        }

        public int ExitCode
        {
            get { return m_exitCode; }
        }

        public EventWaitHandle WaitHandle
        {
            get { return m_waitHandle; }
        }
    } // class TerminateWorkItem : EventQueueWorkItem

    // Handle Detach 
    public class DetachWorkItem : EventQueueWorkItem
    {
        private DkmProcess m_process;
        /// <summary>
        /// Process ids here are int, while BdmProcessContext and RtxProcessDataItem keep UInt32, so
        /// callers convert between the two.
        /// </summary>
        private int m_processid;
        private EventWaitHandle m_waitHandle;

        public DetachWorkItem(DkmProcess process, int processid)
            : base(WorkItemType.Detach)
        {
            m_process = process;
            m_processid = processid;
            m_waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        public DkmProcess Process
        {
            get { return m_process; }
        }

        public int ProcessId
        {
            get { return m_processid; }
        }

        public EventWaitHandle WaitHandle
        {
            get { return m_waitHandle; }
        }
    } // class DetachWorkItem : EventQueueWorkItem

    // Handle process to Terminate & detach
    public class TerminateAndDetachWorkItem : EventQueueWorkItem
    {
        private DkmProcess m_process;
        private int m_processid;
        private EventWaitHandle m_waitHandle;

        /// <summary>
        /// Same shape as DetachWorkItem; only the WorkItemType tag passed to the base constructor
        /// differs.
        /// </summary>
        public TerminateAndDetachWorkItem(DkmProcess process, int processid)
            : base(WorkItemType.TerminateAndDetach)
        {
            m_process = process;
            m_processid = processid;
            m_waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        public DkmProcess Process
        {
            get { return m_process; }
        }

        public int ProcessId
        {
            get { return m_processid; }
        }

        public EventWaitHandle WaitHandle
        {
            get { return m_waitHandle; }
        }
    } // class TerminateAndDetachWorkItem : EventQueueWorkItem
} // namespace RennoLix.RtBaseDm
