/*
 * Holds the per-process state of the debug monitor: the debugged process's Visual Studio debugger
 * objects, its native handles and ids, load data, and a work-item queue. The thread that
 * constructs the object is recorded as the event thread, and IsEventThread lets code check whether
 * it is running there. Other threads hand work to that thread with InsertQueue, and it is drained
 * with RemoveQueue. Both lock the queue object itself, so they can run on different threads. Most
 * other members are plain get/set pairs with no checks or locking.
 */
using System;
using System.Collections.Generic;

using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Native;

namespace RennoLix.RtBaseDm
{
    public class BdmProcessContext
    {
        // Native Debugger Info
        private PeFileHeader m_fileHeader;
        /// <summary>
        /// Win32 id of the constructing thread; it is fixed for the object's life because only the
        /// constructor writes it.
        /// </summary>
        private UInt32 m_win32EventThreadId;

        // Load-time Info
        private UInt32 m_loadOrder;
        
        // Process Info
        private DkmProcess m_processObject;
        private DkmThread m_threadObjectMain;

        // Native Process Info

        public bool b_processdetached;

        private UIntPtr m_hProcess;
        private UIntPtr m_hThreadMain;
        private UInt32 m_processId;
        private UInt32 m_threadIdMain;
        private Int32 m_InstanceKey;

        // Memory image
        private UInt64 m_baseAddress;

        // Event Thread Work item queue
        private Queue<EventQueueWorkItem> m_eventQueue;

        public BdmProcessContext()
        {
            m_eventQueue = new Queue<EventQueueWorkItem>();

            // We take the Win32 Thread Id for the current thread
            // and specify it to be the Win32 Thread Id of the 
            // event notification.
            m_win32EventThreadId = NativeMethods.GetCurrentThreadId();
        }
        
        /// <summary>
        /// Compares the caller's Win32 thread id with the one recorded at construction. A context
        /// built on thread 1200 answers true only when asked from thread 1200.
        /// </summary>
        public bool IsEventThread()
        {
            if (m_win32EventThreadId == NativeMethods.GetCurrentThreadId())
                return true;

            return false;
        }

        // PE File Header
        public PeFileHeader FileHeader
        {
            get { return m_fileHeader; }
            set { m_fileHeader = value; }
        }

        public UInt32 LoadOrder
        {
            get { return m_loadOrder; }
            set { m_loadOrder = value; }
        }

        // Memory Image Info
        public UInt64 BaseAddress
        {
            get { return m_baseAddress; }
            set { m_baseAddress = value; }
        }

        // Event-receiving Process
        public DkmProcess ProcessObject
        {
            get { return m_processObject; }
            set { m_processObject = value; }
        }

        public DkmThread ThreadObjectMain
        {
            get { return m_threadObjectMain; }
            set { m_threadObjectMain = value; }
        }

        // Native Process Info
        public UIntPtr hProcess
        {
            get { return m_hProcess; }
            set { m_hProcess = value; }
        }

        public UIntPtr hThreadMain
        {
            get { return m_hThreadMain; }
            set { m_hThreadMain = value; }
        }

        public UInt32 ProcessId
        {
            get { return m_processId; }
            set { m_processId = value; }
        }

        public UInt32 ThreadIdMain
        {
            get { return m_threadIdMain; }
            set { m_threadIdMain = value; }
        }

        public Int32 InstanceKey
        {
            get { return m_InstanceKey; }
            set { m_InstanceKey = value; }
        }

        // Event Queue
        public void InsertQueue(EventQueueWorkItem workItem)
        {
            // Locking on the queue instance pairs with RemoveQueue, because Queue<T> is not safe
            // for concurrent use. Queue<T> accepts a null item, and RemoveQueue would then return
            // null just as it does for an empty queue.
            System.Threading.Monitor.Enter(m_eventQueue);
            try
            {
                m_eventQueue.Enqueue(workItem);
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                System.Threading.Monitor.Exit(m_eventQueue);
            }
        }

        public EventQueueWorkItem RemoveQueue()
        {
            System.Threading.Monitor.Enter(m_eventQueue);
            try
            {
                // Returns null instead of blocking or throwing on an empty queue, so callers poll;
                // Dequeue alone would throw InvalidOperationException here.
                if (m_eventQueue.Count == 0)
                    return null;

                return m_eventQueue.Dequeue();
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                System.Threading.Monitor.Exit(m_eventQueue);
            }
        }
    }
}
