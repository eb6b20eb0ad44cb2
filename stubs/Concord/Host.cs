// Stand-in for the Visual Studio debugger engine (Concord): the host's side of data containers, stopping events and
// the one ordered log of everything the component reports. Not shipped; it runs the component under Mono.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Microsoft.VisualStudio.Debugger
{
    /// <summary>What the debugger itself would show or decide; tests read the log and may set the next answer.</summary>
    public static class StandInHost
    {
        private static readonly List<string> s_log = new List<string>();
        private static readonly Dictionary<int, int> s_initializedThreads = new Dictionary<int, int>();
        internal static readonly object Lock = new object();

        /// <summary>Answer of the next StoppingEventProcessingContinue, used once.</summary>
        public static DkmStoppingEventProcessingNextAction? NextAnswer { get; set; }

        public static void Add(string entry)
        {
            lock (s_log)
            {
                s_log.Add(entry);
                Monitor.PulseAll(s_log);
            }
        }

        public static string[] Entries()
        {
            lock (s_log) { return s_log.ToArray(); }
        }

        public static void Clear()
        {
            lock (s_log) { s_log.Clear(); }
            NextAnswer = null;
        }

        /// <summary>Waits until an entry starting with the prefix is logged.</summary>
        public static bool WaitFor(string prefix, int millisecondsTimeout = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(millisecondsTimeout);
            lock (s_log)
            {
                while (!s_log.Any(e => e.StartsWith(prefix, StringComparison.Ordinal)))
                {
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0)
                        return false;
                    Monitor.Wait(s_log, left);
                }
                return true;
            }
        }

        /// <summary>How often a thread is initialized for the engine's API right now.</summary>
        public static int InitializedCount(int managedThreadId)
        {
            lock (s_initializedThreads)
            {
                return s_initializedThreads.TryGetValue(managedThreadId, out int count) ? count : 0;
            }
        }

        internal static void CountThread(int delta)
        {
            lock (s_initializedThreads)
            {
                int id = Thread.CurrentThread.ManagedThreadId;
                s_initializedThreads.TryGetValue(id, out int count);
                s_initializedThreads[id] = count + delta;
            }
        }
    }

    public static class DkmComponentManager
    {
        public static void InitializeThread(Guid componentId)
        {
            // In this stub the call only adds one to the calling managed thread's count and
            // ignores componentId, unlike Concord, where it sets the thread up for calls into the
            // engine.
            StandInHost.CountThread(1);
        }

        public static void UninitializeThread(Guid componentId)
        {
            // Only subtracts one from that count; componentId is ignored.
            StandInHost.CountThread(-1);
        }

        // The package is the one of VS 2022.
        public static bool IsApiVersionSupported(DkmApiVersion version)
        {
            // A fixed comparison against VS17RTM rather than a query of the running debugger as in
            // Concord, so any version up to that value is reported as supported.
            return version <= DkmApiVersion.VS17RTM;
        }
    }

    public abstract class DkmDataContainer : MarshalByRefObject
    {
        private readonly Dictionary<Type, DkmDataItem> m_items = new Dictionary<Type, DkmDataItem>();
        private bool m_unloaded;

        public void SetDataItem<T>(DkmDataCreationDisposition CreationDisposition, T Item) where T : DkmDataItem
        {
            lock (m_items)
            {
                if (CreationDisposition == DkmDataCreationDisposition.CreateNew && m_items.ContainsKey(typeof(T)))
                    throw new InvalidOperationException("A data item of this type already exists");
                m_items[typeof(T)] = Item;
            }
        }

        public T GetDataItem<T>() where T : DkmDataItem
        {
            lock (m_items)
            {
                return m_items.TryGetValue(typeof(T), out DkmDataItem item) ? (T)item : null;
            }
        }

        public bool IsUnloaded
        {
            get { return m_unloaded; }
        }

        // Unload or close: the container is gone and its data items are closed.
        internal bool MarkUnloaded()
        {
            DkmDataItem[] items;
            lock (m_items)
            {
                if (m_unloaded)
                    return false;
                m_unloaded = true;
                items = m_items.Values.ToArray();
            }
            foreach (DkmDataItem item in items)
                item.Close();
            return true;
        }

        internal void SetFirstDataItem(DkmDataItem item)
        {
            if (item != null)
                lock (m_items) { m_items[item.GetType()] = item; }
        }
    }

    public abstract class DkmDataItem
    {
        protected DkmDataItem()
        {
        }

        protected virtual void OnClose()
        {
        }

        internal void Close()
        {
            OnClose();
        }
    }

    public class DkmException : ApplicationException
    {
        public DkmException(DkmExceptionCode code)
            : base("Debugger engine error 0x" + ((int)code).ToString("X8"))
        {
            Code = code;
        }

        public DkmExceptionCode Code { get; private set; }
    }

    public enum DkmExceptionCode
    {
        E_FAIL = unchecked((int)0x80004005)
    }

    public enum DkmApiVersion
    {
        VS15RTM = 0x0F000000,
        VS17RTM = 0x11000001
    }

    public enum DkmDataCreationDisposition
    {
        CreateNew = 0,
        CreateAlways = 1
    }

    public enum DkmAsyncBreakStatus
    {
        ActiveBreak = 0,
        FrozenBreak = 1,
        ImmediateBreak = 2
    }

    public enum DkmStoppingEventProcessingNextAction
    {
        ResumeTarget = 0,
        SlipTarget = 1,
        EnterStoppedState = 3
    }

    public enum DkmProcessorArchitecture : ushort
    {
        PROCESSOR_ARCHITECTURE_INTEL = 0,
        PROCESSOR_ARCHITECTURE_ARM = 5,
        PROCESSOR_ARCHITECTURE_AMD64 = 9
    }

    [Flags]
    public enum DkmReadMemoryFlags
    {
        None = 0,
        AllowPartialRead = 1,
        ExecutableOnly = 2
    }

    [Flags]
    public enum DkmModuleFlags
    {
        None = 0,
        FileBacked = 1,
        FileResolved = 2
    }

    public enum DkmModuleMemoryLayout
    {
        Unknown = 0,
        MemoryPE = 1
    }

    public enum DkmUserMessageOutputKind
    {
        UnfilteredOutputWindowMessage = 0,
        MessageBox = 3
    }

    [Flags]
    public enum MessageBoxFlags
    {
        None = 0,
        MB_ICONERROR = 0x10,
        MB_SYSTEMMODAL = 0x1000
    }
}
