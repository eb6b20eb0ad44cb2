// Stand-in for the Visual Studio debugger engine (Concord): breakpoints, steps, native runtime and modules,
// exceptions, launch requests and symbol ids. Not shipped; it runs the component under Mono.
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.VisualStudio.Debugger.Breakpoints
{
    public abstract class DkmRuntimeBreakpoint : DkmDataContainer, IDisposable
    {
        private static int s_lastId;

        public enum Tag
        {
            InstructionBreakpoint = 0,
            NativeDataBreakpoint = 1
        }

        protected DkmRuntimeBreakpoint()
        {
            Number = System.Threading.Interlocked.Increment(ref s_lastId);
        }

        /// <summary>Names the breakpoint in the log.</summary>
        public int Number { get; private set; }
        public abstract Tag TagValue { get; }
        public DkmProcess Process { get; protected set; }
        public DkmThread Thread { get; protected set; }

        public void OnHit(DkmThread Thread, bool HasException)
        {
            Process.NotifyStopping("breakpoint hit bp" + Number + " thread " + Thread.SystemPart.Id);
        }

        // The debugger closes the breakpoint: its data items are closed.
        public void Close()
        {
            MarkUnloaded();
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class DkmRuntimeInstructionBreakpoint : DkmRuntimeBreakpoint
    {
        public DkmInstructionAddress InstructionAddress { get; private set; }

        public override Tag TagValue
        {
            get { return Tag.InstructionBreakpoint; }
        }

        /// <summary>Thread null: the breakpoint is for every thread.</summary>
        public static DkmRuntimeInstructionBreakpoint Create(Guid SourceId, DkmThread Thread, DkmInstructionAddress InstructionAddress,
                                                             bool IsDataOnly, DkmDataItem DataItem)
        {
            // SourceId and IsDataOnly are ignored in this stub, whereas Concord keeps SourceId on
            // the breakpoint as a property.
            DkmRuntimeInstructionBreakpoint bp = new DkmRuntimeInstructionBreakpoint();
            bp.InstructionAddress = InstructionAddress;
            bp.Thread = Thread;
            bp.Process = InstructionAddress.RuntimeInstance.Process;
            bp.SetFirstDataItem(DataItem);
            return bp;
        }
    }

    public class DkmRuntimeHardwareDataBreakpoint : DkmRuntimeBreakpoint
    {
        public override Tag TagValue
        {
            get { return Tag.NativeDataBreakpoint; }
        }
    }
}

namespace Microsoft.VisualStudio.Debugger.CallStack
{
    public class DkmUnwoundRegister
    {
        public int Identifier { get; private set; }
        public ReadOnlyCollection<byte> Value { get; private set; }

        public static DkmUnwoundRegister Create(int Identifier, ReadOnlyCollection<byte> Value)
        {
            return new DkmUnwoundRegister { Identifier = Identifier, Value = Value };
        }
    }
}

namespace Microsoft.VisualStudio.Debugger.Clr
{
    public enum DkmClrHeaderStatus
    {
        NativeBinary = 0
    }
}

namespace Microsoft.VisualStudio.Debugger.DefaultPort
{
    [Flags]
    public enum DkmSystemInformationFlags
    {
        Default = 0,
        Is64Bit = 1
    }

    [Flags]
    public enum DkmProcessorFeatures
    {
        None = 0,
        MMX = 1,
        SSE = 2,
        SSE2 = 4,
        AMD3DNow = 8,
        AVX = 0x10
    }

    public class DkmSystemInformation
    {
        public DkmProcessorArchitecture ProcessorArchitecture { get; private set; }
        public int PageSize { get; private set; }
        public int OSVersion { get; private set; }
        public ushort SuiteMask { get; private set; }
        public DkmSystemInformationFlags Flags { get; private set; }
        public DkmProcessorFeatures ProcessorFeatures { get; private set; }

        public static DkmSystemInformation Create(DkmProcessorArchitecture ProcessorArchitecture, int PageSize, int OSVersion,
                                                  ushort SuiteMask, DkmSystemInformationFlags Flags, DkmProcessorFeatures ProcessorFeatures)
        {
            return new DkmSystemInformation
            {
                ProcessorArchitecture = ProcessorArchitecture, PageSize = PageSize, OSVersion = OSVersion,
                SuiteMask = SuiteMask, Flags = Flags, ProcessorFeatures = ProcessorFeatures
            };
        }
    }
}

namespace Microsoft.VisualStudio.Debugger.Evaluation
{
    [Flags]
    public enum DkmFuncEvalFlags
    {
        None = 0,
        AllowStoppingEvents = 1,
        RunAllThreads = 2
    }
}

namespace Microsoft.VisualStudio.Debugger.Exceptions
{
    [Flags]
    public enum DkmExceptionProcessingStage
    {
        Thrown = 1,
        Unhandled = 0x20
    }

    public abstract class DkmExceptionInformation
    {
        public DkmThread Thread { get; protected set; }
        public DkmExceptionProcessingStage ProcessingStage { get; protected set; }

        public void OnDebugMonitorException()
        {
            Thread.Process.NotifyStopping("exception " + Describe() + " stage " + ProcessingStage);
        }

        internal abstract string Describe();
    }
}

namespace Microsoft.VisualStudio.Debugger.Native
{
    using Microsoft.VisualStudio.Debugger.Clr;
    using Microsoft.VisualStudio.Debugger.Exceptions;
    using Microsoft.VisualStudio.Debugger.Symbols;

    public class DkmNativeRuntimeInstance : DkmRuntimeInstance
    {
        public static DkmNativeRuntimeInstance Create(DkmProcess Process, DkmRuntimeInstanceId Id, DkmDataItem DataItem)
        {
            DkmNativeRuntimeInstance runtime = new DkmNativeRuntimeInstance { Process = Process };
            runtime.SetFirstDataItem(DataItem);
            lock (Process.RuntimeInstances) { Process.RuntimeInstances.Add(runtime); }
            return runtime;
        }

        public DkmNativeModuleInstance FindNativeModuleInstance(ulong Address)
        {
            return GetModuleInstances().OfType<DkmNativeModuleInstance>()
                .FirstOrDefault(m => Address >= m.BaseAddress && Address < m.BaseAddress + m.Size);
        }
    }

    public class DkmNativeModuleInstance : DkmModuleInstance
    {
        public override Tag TagValue
        {
            get { return Tag.NativeModuleInstance; }
        }

        public DkmNativeRuntimeInstance RuntimeInstance { get; private set; }

        public static DkmNativeModuleInstance Create(string Name, string FullName, ulong TimeDateStamp, DkmModuleVersion Version,
                                                     DkmSymbolFileId SymbolFileId, DkmModuleFlags Flags, DkmModuleMemoryLayout MemoryLayout,
                                                     uint LoadOrder, string LoadContext, DkmNativeRuntimeInstance RuntimeInstance,
                                                     ulong BaseAddress, uint Size, DkmClrHeaderStatus ClrHeaderStatus, bool IsReflection,
                                                     DkmModule Module, MinidumpInfo MinidumpInfoPart, DkmDataItem DataItem)
        {
            // TimeDateStamp, LoadOrder, Module and the other extra arguments are not stored in
            // this stub, unlike Concord, whose module instance exposes them as properties. The
            // stub also writes a creation line to the log.
            DkmNativeModuleInstance module = new DkmNativeModuleInstance
            {
                Name = Name, FullName = FullName, Version = Version, SymbolFileId = SymbolFileId,
                Flags = Flags, RuntimeInstance = RuntimeInstance, BaseAddress = BaseAddress, Size = Size
            };
            module.SetFirstDataItem(DataItem);
            lock (RuntimeInstance.Modules) { RuntimeInstance.Modules.Add(module); }
            DkmPdbFileId pdb = SymbolFileId as DkmPdbFileId;
            StandInHost.Add("module create " + Name + " base 0x" + BaseAddress.ToString("X") + " size 0x" + Size.ToString("X") +
                            (pdb == null ? " no symbols" : " pdb " + pdb.PdbId.ToString("D") + " age " + pdb.Age));
            return module;
        }
    }

    public class DkmNativeInstructionAddress : DkmInstructionAddress
    {
        public override Tag TagValue
        {
            get { return Tag.NativeAddress; }
        }

        public static DkmNativeInstructionAddress Create(DkmNativeRuntimeInstance RuntimeInstance, DkmNativeModuleInstance ModuleInstance,
                                                         uint RVA, CPUInstruction CPUInstruction)
        {
            // ModuleInstance and RVA are dropped in this stub, whereas Concord's native
            // instruction address exposes both as properties.
            return new DkmNativeInstructionAddress
            {
                RuntimeInstance = RuntimeInstance, CPUInstructionPart = CPUInstruction
            };
        }
    }

    public class DkmWin32ExceptionInformation : DkmExceptionInformation
    {
        public uint Code { get; private set; }
        public uint ExceptionFlags { get; private set; }
        public ulong ExceptionAddress { get; private set; }

        public static DkmWin32ExceptionInformation Create(DkmRuntimeInstance RuntimeInstance, DkmThread Thread, DkmInstructionAddress InstructionAddress,
                                                          uint Code, DkmExceptionProcessingStage ProcessingStage, uint ExceptionFlags,
                                                          ulong ExceptionRecordAddress, ulong ExceptionAddress,
                                                          ReadOnlyCollection<ulong> ExceptionParameters)
        {
            // RuntimeInstance, InstructionAddress, ExceptionRecordAddress and ExceptionParameters
            // are not kept in this stub, though Concord exposes them on the exception information.
            return new DkmWin32ExceptionInformation
            {
                Thread = Thread, Code = Code, ProcessingStage = ProcessingStage, ExceptionFlags = ExceptionFlags,
                ExceptionAddress = ExceptionAddress
            };
        }

        internal override string Describe()
        {
            return "0x" + Code.ToString("X8") + " flags " + ExceptionFlags + " at 0x" + ExceptionAddress.ToString("X");
        }
    }
}

namespace Microsoft.VisualStudio.Debugger.Start
{
    using Microsoft.VisualStudio.Debugger.DefaultPort;

    public enum DkmStartMethod
    {
        Launch = 0,
        Attach = 1
    }

    public struct DkmLaunchedProcessInfo
    {
        public readonly int ProcessId;
        public readonly long StartTime;
        public readonly int ThreadId;

        public DkmLaunchedProcessInfo(int ProcessId, long StartTime, int ThreadId)
        {
            this.ProcessId = ProcessId;
            this.StartTime = StartTime;
            this.ThreadId = ThreadId;
        }
    }

    public class DkmDebugLaunchSettings
    {
        public DkmDebugLaunchSettings(string OptionsString)
        {
            this.OptionsString = OptionsString;
        }

        public string OptionsString { get; private set; }
    }

    public class DkmProcessAttachRequest
    {
    }

    /// <summary>What the debugger hands the component when the user starts debugging.</summary>
    public class DkmProcessLaunchRequest : DkmDataContainer
    {
        public DkmProcessLaunchRequest(DkmTransportConnection Connection, string FileName, string Arguments, string OptionsString, int Win32Flags = 0)
        {
            this.Connection = Connection;
            this.FileName = FileName;
            this.Arguments = Arguments;
            this.Win32Flags = Win32Flags;
            EngineSettings = new DkmEngineSettings();
            DebugLaunchSettings = new DkmDebugLaunchSettings(OptionsString);
        }

        public DkmTransportConnection Connection { get; private set; }
        public string FileName { get; private set; }
        public string Arguments { get; private set; }
        public int Win32Flags { get; private set; }
        public DkmEngineSettings EngineSettings { get; private set; }
        public DkmDebugLaunchSettings DebugLaunchSettings { get; private set; }
    }
}

namespace Microsoft.VisualStudio.Debugger.Stepping
{
    public class DkmSingleStepRequest
    {
        public DkmThread Thread { get; private set; }

        public static DkmSingleStepRequest Create(DkmThread Thread)
        {
            return new DkmSingleStepRequest { Thread = Thread };
        }

        public void OnSingleStepComplete()
        {
            Thread.Process.NotifyStopping("step complete thread " + Thread.SystemPart.Id);
        }
    }
}

namespace Microsoft.VisualStudio.Debugger.Symbols
{
    public class DkmModule : DkmDataContainer
    {
        public string Name { get; private set; }

        public static DkmModule Create(string Name)
        {
            return new DkmModule { Name = Name };
        }
    }

    public abstract class DkmSymbolFileId
    {
    }

    public class DkmPdbFileId : DkmSymbolFileId
    {
        public Guid PdbId { get; private set; }
        public uint Age { get; private set; }

        public static DkmPdbFileId Create(Guid SymbolProviderId, Guid PdbId, uint Age, string PdbName)
        {
            // SymbolProviderId and PdbName are dropped in this stub, while Concord's DkmPdbFileId
            // keeps PdbName as a property.
            return new DkmPdbFileId { PdbId = PdbId, Age = Age };
        }
    }

    public static class DkmSymbolProviderId
    {
        public static Guid NativePDB
        {
            get { return new Guid("1D9FE1D8-1C94-4C11-A2D4-1F09B7B8D9F5"); }
        }
    }
}

namespace Microsoft.VisualStudio.Debugger.ThreadProperties
{
    [Flags]
    public enum DkmVolatileThreadFlags
    {
        None = 0,
        UserModeScheduled = 1
    }
}
