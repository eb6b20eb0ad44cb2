/*
 * Provides the fixture every test uses. Start clears the shared log, resumes a launch request
 * through a new BdmInterfaces and waits for load complete. It then records the process, its single
 * thread, its ID, the image base and the entry point. Tests act on the target through the Stub
 * imports and watch the component through the log with Expect, Count, Sync and Stopped. Dispose
 * detaches unless the process is already unloaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.DefaultPort;
using Microsoft.VisualStudio.Debugger.Native;
using Microsoft.VisualStudio.Debugger.Start;
using RennoLix.RtBaseDm;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RtBaseDm.Tests
{
    /// <summary>
    /// A process of the sample image started under the component as the debugger starts it, and the target actions of
    /// the subsystem stand-in that make it do what a real target does.
    /// </summary>
    public sealed class Target : IDisposable
    {
        public static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.rtss");

        public readonly BdmInterfaces Bdm = new BdmInterfaces();
        public DkmProcess Process;
        public DkmThread Main;
        public uint Pid;
        public ulong Base;
        public ulong Entry;   // push rbp; mov rbp,rsp; int3 at +4; lea at +5

        public static DkmProcessLaunchRequest Request(string options, string image = null, string arguments = null)
        {
            // A null image falls back to the sample; options and arguments are passed on
            // unchanged.
            return new DkmProcessLaunchRequest(new DkmTransportConnection(), image ?? Sample, arguments, options);
        }

        public static Target Start(string options = "", string image = null, string arguments = null)
        {
            StandInHost.Clear();
            var target = new Target();
            target.Process = target.Bdm.ResumeDebuggedProcess(Request(options, image, arguments), Guid.NewGuid());
            // The log becomes the failure message, so a start that never completes shows what did
            // happen.
            Assert.True(StandInHost.WaitFor("load complete"), Log());
            // Single fails unless exactly one thread exists at this point.
            target.Main = target.Process.GetSystemThreads().Single();
            target.Pid = RtxProcessDataItem.GetInstance(target.Process).ProcessId;
            target.Base = target.Process.GetNativeRuntimeInstance().GetModuleInstances()[0].BaseAddress;
            // The entry point is a fixed offset from the base, matching the sample's layout.
            target.Entry = target.Base + 0x1000;
            return target;
        }

        public static string Log()
        {
            return string.Join("\n", StandInHost.Entries());
        }

        public static int Count(string prefix)
        {
            return StandInHost.Entries().Count(e => e.StartsWith(prefix, StringComparison.Ordinal));
        }

        /// <summary>Waits until every event the target raised so far has been handled.</summary>
        public void Sync()
        {
            // A fresh GUID makes the marker unique, so no entry left from an earlier Sync can
            // satisfy the wait.
            string marker = "sync " + Guid.NewGuid().ToString("N");
            Assert.Equal(0u, StubDebugString(Pid, 0, marker, 0));
            Assert.True(StandInHost.WaitFor("message: " + marker), Log());
        }

        /// <summary>Waits until the host has entered the stopped state, that is until the stopping event is handled.</summary>
        public bool Stopped()
        {
            // Polls up to 100 times at 50 ms, about five seconds, and returns the final state, so
            // false means the stop never arrived.
            for (int i = 0; i < 100 && !Process.IsStopped(); i++)
                System.Threading.Thread.Sleep(50);
            return Process.IsStopped();
        }

        public static void Expect(string prefix)
        {
            // Passes only when some log entry starts with the prefix; on failure the whole log is
            // shown.
            Assert.True(StandInHost.WaitFor(prefix), "no '" + prefix + "' in:\n" + Log());
        }

        public DkmRuntimeInstructionBreakpoint Breakpoint(ulong address, DkmThread thread = null)
        {
            var runtime = Process.GetNativeRuntimeInstance();
            var instruction = DkmNativeInstructionAddress.Create(runtime, null, 0, new DkmInstructionAddress.CPUInstruction(address));
            return DkmRuntimeInstructionBreakpoint.Create(Guid.Empty, thread, instruction, false, null);
        }

        public byte ByteAt(ulong address)
        {
            byte[] b = new byte[1];
            // Reads with no flags, so an unmapped address throws instead of returning a byte.
            Bdm.ReadMemory(Process, address, DkmReadMemoryFlags.None, b);
            return b[0];
        }

        public ulong Register(int offset, DkmThread thread = null)
        {
            byte[] context = new byte[NativeMethods.CONTEXT_SIZE];
            Bdm.GetContext(thread ?? Main, 0, context);
            // 0x44 is EFlags, a 32-bit field of the x64 CONTEXT; every other offset is read as a
            // 64-bit register.
            return offset == 0x44 ? BitConverter.ToUInt32(context, offset) : BitConverter.ToUInt64(context, offset);
        }

        public const int Rip = 0xF8;
        public const int EFlags = 0x44;
        /// <summary>
        /// Bit 8 of EFlags, the trap flag that makes the CPU single-step.
        /// </summary>
        public const uint TrapFlag = 0x100;

        public void Dispose()
        {
            // Terminate and Detach already unload the process, so detaching a second time is
            // skipped.
            if (!Process.IsUnloaded)
                Bdm.Detach(Process);
        }

        // Target actions of the subsystem stand-in.
        [DllImport("RtBaseDmUtil.dll")] public static extern uint StubGetLaunchOptions(uint pid, out uint options, out ulong virCacheMax, out ulong priTimeMax);
        /// <summary>
        /// The tests treat 0 as success for each import; pid picks the started process, and
        /// addresses are target addresses such as Entry.
        /// </summary>
        [DllImport("RtBaseDmUtil.dll")] public static extern uint StubCreateThread(uint pid, ulong startAddress, int priority);
        [DllImport("RtBaseDmUtil.dll")] public static extern uint StubExitThread(uint pid, uint tid, uint exitCode);
        [DllImport("RtBaseDmUtil.dll")] public static extern uint StubLoadDll(uint pid, string path, ulong baseAddress, byte unicode);
        [DllImport("RtBaseDmUtil.dll")] public static extern uint StubUnloadDll(uint pid, ulong baseAddress);
        [DllImport("RtBaseDmUtil.dll")] public static extern uint StubExecuteInt3(uint pid, uint tid, ulong address);
        [DllImport("RtBaseDmUtil.dll")] public static extern uint StubFinishStep(uint pid, uint tid, ulong nextRip);
        [DllImport("RtBaseDmUtil.dll")] public static extern uint StubDebugString(uint pid, uint tid, string text, byte wide);
        [DllImport("RtBaseDmUtil.dll")] public static extern uint StubRaiseException(uint pid, uint tid, uint code, uint flags, ulong address);
        [DllImport("RtBaseDmUtil.dll")] public static extern uint StubExitProcess(uint pid, uint exitCode);
        [DllImport("RtBaseDmUtil.dll")] public static extern uint StubSetPriority(uint pid, uint tid, int priority);
        [DllImport("RtBaseDmUtil.dll")] public static extern uint StubEnterExitHandler(uint pid);
    }
}
