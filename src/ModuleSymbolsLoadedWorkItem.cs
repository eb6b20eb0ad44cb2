/*
 * Defines three concrete work items that carry debugger objects, each with a type code fixed by
 * its constructor. ModuleSymbolsLoadedWorkItem and ContinueExecutionWorkItem also each own an
 * EventWaitHandle, so the thread that queues the item can block on WaitHandle until another thread
 * signals it. AsyncBreakImmediateWorkItem has no handle and carries only the process.
 */
using System;
using System.Threading;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Symbols;

namespace RennoLix.RtBaseDm
{
    public class ModuleSymbolsLoadedWorkItem : EventQueueWorkItem
    {
        #region Public APIs

        /// <summary>
        /// Every instance creates its own handle, so the waiting thread and the signalling thread
        /// must both hold this same object for the wait to end.
        /// </summary>
        public ModuleSymbolsLoadedWorkItem(DkmModuleInstance moduleInstance,
                                           DkmModule module,
                                           Boolean isReload)
            : base(WorkItemType.ModuleSymbolsLoaded)
        {
            m_moduleInstance = moduleInstance;
            m_module = module;
            m_isReload = isReload;
            // Created unsignaled and auto-reset: WaitOne blocks until Set is called, and one Set
            // releases a single waiter before the handle resets itself.
            m_waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        public DkmModuleInstance ModuleInstance
        {
            get { return m_moduleInstance; }
        }

        public DkmModule Module
        {
            get { return m_module; }
        }

        public Boolean bIsReload
        {
            get { return m_isReload; }
        }

        public EventWaitHandle WaitHandle
        {
            get { return m_waitHandle; }
        }

        #endregion

        #region Private APIs

        private DkmModuleInstance m_moduleInstance;
        private DkmModule m_module;
        private Boolean m_isReload;
        private EventWaitHandle m_waitHandle;

        #endregion
    }



    public class ContinueExecutionWorkItem : EventQueueWorkItem
    {
        #region Public APIs

        public ContinueExecutionWorkItem(DkmThread thread)
            : base(WorkItemType.ContinueExecution)
        {
            m_thread = thread;
            m_waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        public DkmThread Thread
        {
            get { return m_thread; }
        }

        public EventWaitHandle WaitHandle
        {
            get { return m_waitHandle; }
        }

        #endregion

        #region Private APIs

        private DkmThread m_thread;
        private EventWaitHandle m_waitHandle;

        #endregion
    }



    /// <summary>
    /// Carries only the process, so there is nothing for the sender to wait on once it is queued.
    /// </summary>
    public class AsyncBreakImmediateWorkItem : EventQueueWorkItem
    {
        #region Public APIs

        public AsyncBreakImmediateWorkItem(DkmProcess process)
            : base(WorkItemType.AsyncBreakImmediate)
        {
            m_process = process;
        }

        public DkmProcess Process
        {
            get { return m_process; }
        }

        #endregion

        #region Private APIs

        private DkmProcess m_process;

        #endregion
    }
}
