/*
 * Carries a process launch request and its unique id between threads, and brings a DkmProcess back
 * through ProcessObject, the only settable member. The auto-reset wait handle gives the two sides
 * a one-shot signal: each Set releases one WaitOne, and the handle then resets itself.
 */
using System;
using System.Threading;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation;
using Microsoft.VisualStudio.Debugger.Native;
using Microsoft.VisualStudio.Debugger.Start;

namespace RennoLix.RtBaseDm
{
    public class EventThreadStartData
    {
        // Start Data
        private DkmProcessLaunchRequest m_request;
        private Guid m_uniqueProcessId;
        private EventWaitHandle m_waitHandle;

        // Output
        DkmProcess m_processObject;

        public EventThreadStartData(
            DkmProcessLaunchRequest request,
            Guid uniqueProcessId)
        {
            m_request = request;
            m_uniqueProcessId = uniqueProcessId;
            // Created unsignaled, so a WaitOne issued before any Set blocks.
            m_waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        public DkmProcessLaunchRequest Request
        {
            get { return m_request; }
        }

        public Guid UniqueProcessId
        {
            get { return m_uniqueProcessId; }
        }

        public EventWaitHandle WaitHandle
        {
            get { return m_waitHandle; }
        }

        public DkmProcess ProcessObject
        {
            get { return m_processObject; }
            set { m_processObject = value; }
        }
    } // class EventThreadStartData
}
