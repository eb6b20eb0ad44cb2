// Stand-in for the Visual Studio debugger engine (Concord): processes, threads, runtime and module instances, and
// the messages the component posts. Not shipped; it runs the component under Mono.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.DefaultPort;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Native;
using Microsoft.VisualStudio.Debugger.Start;
using Microsoft.VisualStudio.Debugger.Symbols;

namespace Microsoft.VisualStudio.Debugger
{
    public class DkmProcess : DkmDataContainer
    {
        internal readonly List<DkmThread> Threads = new List<DkmThread>();
        internal readonly List<DkmRuntimeInstance> RuntimeInstances = new List<DkmRuntimeInstance>();
        private bool m_stoppingNotified;
        private bool m_stopped;

        public sealed class Live
        {
        }

        private DkmProcess()
        {
        }

        public DkmTransportConnection Connection { get; private set; }
        public string Path { get; private set; }
        public DkmSystemInformation SystemInformation { get; private set; }

        public static DkmProcess Create(DkmTransportConnection Connection, string Path, Guid UniqueId, DkmStartMethod StartMethod,
                                        DkmEngineSettings EngineSettings, DkmDebugLaunchSettings DebugLaunchSettings,
                                        DkmSystemInformation SystemInformation, Guid BaseDebugMonitorId, bool IsNativeDebugging,
                                        Live LivePart, DkmDataItem DataItem)
        {
            // Only Connection, Path, SystemInformation and the data item are kept. UniqueId,
            // StartMethod, the settings, BaseDebugMonitorId, IsNativeDebugging and LivePart are
            // dropped, unlike Concord's DkmProcess, which exposes them as properties.
            DkmProcess process = new DkmProcess();
            process.Connection = Connection;
            process.Path = Path;
            process.SystemInformation = SystemInformation;
            process.SetFirstDataItem(DataItem);
            StandInHost.Add("process create " + Path);
            return process;
        }

        public DkmThread[] GetSystemThreads()
        {
            lock (Threads) { return Threads.Where(t => !t.IsUnloaded).ToArray(); }
        }

        public DkmThread FindSystemThread(int SystemThreadId)
        {
            return GetSystemThreads().FirstOrDefault(t => t.SystemPart.Id == SystemThreadId);
        }

        public DkmNativeRuntimeInstance GetNativeRuntimeInstance()
        {
            lock (RuntimeInstances) { return RuntimeInstances.OfType<DkmNativeRuntimeInstance>().FirstOrDefault(); }
        }

        public DkmNativeModuleInstance FindNativeModule(ulong Address)
        {
            DkmNativeRuntimeInstance runtime = GetNativeRuntimeInstance();
            return runtime == null ? null : runtime.FindNativeModuleInstance(Address);
        }

        /// <summary>
        /// Only logs the entry that StandInHost.WaitFor callers watch for; nothing else is
        /// reported.
        /// </summary>
        public void OnLoadComplete()
        {
            StandInHost.Add("load complete");
        }

        public void OnAsyncBreakComplete(DkmAsyncBreakStatus Status, DkmThread Thread)
        {
            NotifyStopping("async break " + Status + " thread " + Thread.SystemPart.Id);
        }

        /// <summary>
        /// IsAlreadyStopped is ignored; only the stopping flag is reset.
        /// </summary>
        public void StoppingEventProcessingBegin(bool IsAlreadyStopped)
        {
            lock (StandInHost.Lock) { m_stoppingNotified = false; }
        }

        // EnterStoppedState when a stopping notification came since Begin, else ResumeTarget; a test may set the answer.
        public DkmStoppingEventProcessingNextAction StoppingEventProcessingContinue()
        {
            lock (StandInHost.Lock)
            {
                DkmStoppingEventProcessingNextAction action = StandInHost.NextAnswer ??
                    (m_stoppingNotified ? DkmStoppingEventProcessingNextAction.EnterStoppedState
                                        : DkmStoppingEventProcessingNextAction.ResumeTarget);
                StandInHost.NextAnswer = null;
                m_stopped = action == DkmStoppingEventProcessingNextAction.EnterStoppedState;
                return action;
            }
        }

        public bool IsStopped()
        {
            lock (StandInHost.Lock) { return m_stopped; }
        }

        internal void NotifyStopping(string entry)
        {
            lock (StandInHost.Lock) { m_stoppingNotified = true; }
            StandInHost.Add(entry);
        }

        internal void Resume(string entry)
        {
            lock (StandInHost.Lock) { m_stopped = false; }
            StandInHost.Add(entry);
        }

        // Unloading a process unloads its threads and modules.
        public void Unload(int ExitCode)
        {
            foreach (DkmThread thread in GetSystemThreads())
                thread.Unload(0);
            DkmRuntimeInstance[] runtimes;
            lock (RuntimeInstances) { runtimes = RuntimeInstances.ToArray(); }
            foreach (DkmRuntimeInstance runtime in runtimes)
                foreach (DkmModuleInstance module in runtime.GetModuleInstances())
                    module.Unload();
            if (MarkUnloaded())
                StandInHost.Add("process unload exit " + ExitCode);
        }
    }

    public class DkmThread : DkmDataContainer
    {
        public sealed class System
        {
            public readonly int Id;

            public System(int Id)
            {
                this.Id = Id;
            }
        }

        private DkmThread()
        {
        }

        public DkmProcess Process { get; private set; }
        public System SystemPart { get; private set; }
        public ulong NativeStartAddress { get; private set; }
        public bool IsMainThread { get; private set; }

        public static DkmThread Create(DkmProcess Process, ulong NativeStartAddress, ulong TebAddress, bool IsMainThread,
                                       System SystemPart, DkmDataItem DataItem)
        {
            // TebAddress is dropped, unlike Concord's DkmThread, which exposes it as TebAddress.
            DkmThread thread = new DkmThread();
            thread.Process = Process;
            thread.NativeStartAddress = NativeStartAddress;
            thread.IsMainThread = IsMainThread;
            thread.SystemPart = SystemPart;
            thread.SetFirstDataItem(DataItem);
            lock (Process.Threads) { Process.Threads.Add(thread); }
            StandInHost.Add("thread create " + SystemPart.Id + (IsMainThread ? " main" : "") + " start 0x" + NativeStartAddress.ToString("X"));
            return thread;
        }

        public void OnEmbeddedBreakpointHit(DkmInstructionAddress InstructionAddress, bool IsSticky)
        {
            Process.NotifyStopping("embedded hit 0x" + InstructionAddress.CPUInstructionPart.InstructionPointer.ToString("X") + " thread " + SystemPart.Id);
        }

        /// <summary>
        /// Always returns true; it only marks the process running and logs. Flags likewise changes
        /// nothing in OnBeginFuncEvalExecution.
        /// </summary>
        public bool OnContinueExecution()
        {
            Process.Resume("continue thread " + SystemPart.Id);
            return true;
        }

        public bool OnBeginFuncEvalExecution(DkmFuncEvalFlags Flags)
        {
            Process.Resume("func eval thread " + SystemPart.Id);
            return true;
        }

        public void Unload(int ExitCode)
        {
            if (MarkUnloaded())
                StandInHost.Add("thread unload " + SystemPart.Id + " exit " + ExitCode);
        }
    }

    public class DkmEngineSettings : DkmDataContainer
    {
    }

    public sealed class DkmWorkList : MarshalByRefObject
    {
    }

    public struct DkmPerformanceCountersAsyncResult
    {
    }

    public delegate void DkmCompletionRoutine<TResult>(TResult result) where TResult : struct;

    public class DkmUserMessage
    {
        private DkmUserMessageOutputKind m_kind;
        private string m_text;
        private int m_errorCode;

        public static DkmUserMessage Create(DkmTransportConnection Connection, DkmProcess Process, DkmUserMessageOutputKind OutputKind,
                                            string MessageText, MessageBoxFlags MessageBoxFlags, int ErrorCode)
        {
            // Connection, Process and MessageBoxFlags are ignored.
            return new DkmUserMessage { m_kind = OutputKind, m_text = MessageText, m_errorCode = ErrorCode };
        }

        // The output window shows the text; a message box shows it with its error code.
        public void Post()
        {
            // Writes to the console and the log instead of the output window or a real message
            // box.
            string entry = m_kind == DkmUserMessageOutputKind.MessageBox
                ? "message box: " + m_text + " (error " + m_errorCode + ")"
                : "message: " + m_text.TrimEnd('\n');
            Console.WriteLine(entry);
            StandInHost.Add(entry);
        }
    }

    public struct DkmRuntimeInstanceId
    {
        public readonly Guid RuntimeType;
        public readonly ulong InstanceId;

        public DkmRuntimeInstanceId(Guid RuntimeType, ulong InstanceId)
        {
            this.RuntimeType = RuntimeType;
            this.InstanceId = InstanceId;
        }
    }

    public static class DkmRuntimeId
    {
        public static Guid Native
        {
            get { return new Guid("3B476D30-A401-11D2-AAD4-00C04F990171"); }
        }
    }

    public abstract class DkmRuntimeInstance : DkmDataContainer
    {
        internal readonly List<DkmModuleInstance> Modules = new List<DkmModuleInstance>();

        public DkmProcess Process { get; internal set; }

        public DkmModuleInstance[] GetModuleInstances()
        {
            lock (Modules) { return Modules.Where(m => !m.IsUnloaded).ToArray(); }
        }
    }

    public abstract class DkmModuleInstance : DkmDataContainer
    {
        public enum Tag
        {
            NativeModuleInstance = 0,
            ClrModuleInstance = 1
        }

        public sealed class MinidumpInfo
        {
        }

        public abstract Tag TagValue { get; }
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public ulong BaseAddress { get; internal set; }
        public uint Size { get; internal set; }
        public DkmModuleVersion Version { get; internal set; }
        public DkmSymbolFileId SymbolFileId { get; internal set; }
        public DkmModuleFlags Flags { get; internal set; }

        public void OnSymbolsLoaded(DkmModule Module, bool IsReload)
        {
            // Only logs; no symbols are loaded.
            StandInHost.Add("symbols loaded " + Name + " module " + Module.Name + (IsReload ? " reload" : ""));
        }

        public void Unload()
        {
            if (MarkUnloaded())
                StandInHost.Add("module unload " + Name);
        }
    }

    public class DkmModuleVersion
    {
        public static DkmModuleVersion Create(string FileVersionString, string CompanyName, uint FileVersionMS, uint FileVersionLS,
                                              uint ProductVersionMS, uint ProductVersionLS, uint FileFlags)
        {
            // Every argument is ignored and an empty object is returned, unlike Concord, whose
            // version object carries the values given.
            return new DkmModuleVersion();
        }
    }

    public abstract class DkmInstructionAddress
    {
        public sealed class CPUInstruction
        {
            public readonly ulong InstructionPointer;

            public CPUInstruction(ulong InstructionPointer)
            {
                this.InstructionPointer = InstructionPointer;
            }
        }

        public enum Tag
        {
            NativeAddress = 0,
            ClrAddress = 1
        }

        public abstract Tag TagValue { get; }
        public CPUInstruction CPUInstructionPart { get; protected set; }
        public DkmRuntimeInstance RuntimeInstance { get; protected set; }
    }
}

namespace Microsoft.VisualStudio.Debugger.DefaultPort
{
    public class DkmTransportConnection : DkmDataContainer
    {
    }
}
