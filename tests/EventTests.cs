/*
 * Checks that events raised in the target reach the host as log lines and update the debugger's
 * view of the process: thread creation and exit, DLL load and unload, debug strings, exceptions,
 * process exit and symbol loading. Each test starts its own Target and uses the Target.Stub calls
 * to make the target raise an event, each returning 0 on success. It then waits for the expected
 * line with Target.Expect and checks the process objects.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Exceptions;
using Microsoft.VisualStudio.Debugger.Native;
using Microsoft.VisualStudio.Debugger.Symbols;
using Xunit;

namespace RtBaseDm.Tests
{
    // Jobs 12 and 13: events from the target, symbols loaded.
    public class EventTests : IDisposable
    {
        private readonly Target t = Target.Start();

        public void Dispose()
        {
            t.Dispose();
        }

        [Fact]
        public void ThreadsAreCreatedAndUnloaded()
        {
            uint tid = Target.StubCreateThread(t.Pid, t.Entry + 5, 3);
            Target.Expect("thread create " + tid + " start 0x" + (t.Entry + 5).ToString("X"));
            // The count is two: the main thread plus the one just created.
            Assert.Equal(2, t.Process.GetSystemThreads().Length);

            Assert.Equal(0u, Target.StubExitThread(t.Pid, tid, 7));
            Target.Expect("thread unload " + tid + " exit 7");
            Assert.Single(t.Process.GetSystemThreads());
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void DllsAreLoadedWithTheirNameAndUnloaded(byte unicode)
        {
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-dll.rtss");
            // The sample is copied under its own file name so that the module is created as
            // sample-dll.rtss.
            File.Copy(Target.Sample, dll, true);
            Assert.Equal(0u, Target.StubLoadDll(t.Pid, dll, 0x180000000, unicode));
            Target.Expect("module create sample-dll.rtss base 0x180000000 size 0x6000 pdb");
            // The base is 0x180000000 and the size is 0x6000, so 0x180000010 falls inside the
            // module and must find it.
            Assert.Equal(dll, t.Process.FindNativeModule(0x180000010).FullName);

            Assert.Equal(0u, Target.StubUnloadDll(t.Pid, 0x180000000));
            Target.Expect("module unload sample-dll.rtss");
        }

        [Fact]
        public void DebugStringsArePosted()
        {
            Target.StubDebugString(t.Pid, 0, "narrow text", 0);
            // The empty string must post nothing, so only two messages are expected. Lines
            // starting with "message: RtBaseDm" come from the component itself and are filtered
            // out.
            Target.StubDebugString(t.Pid, 0, "", 0);
            Target.StubDebugString(t.Pid, 0, "wide text", 1);
            Target.Expect("message: wide text");
            Assert.Equal(new[] { "message: narrow text", "message: wide text" },
                         StandInHost.Entries().Where(e => e.StartsWith("message: ") && !e.StartsWith("message: RtBaseDm")));
        }

        [Fact]
        public void ExceptionsAreRaisedToTheHost()
        {
            Assert.Equal(0u, Target.StubRaiseException(t.Pid, 0, 0xC0000005, 1, t.Entry + 5));
            // Exception flags 1 reports both stages; the [Flags] enum prints them as "Thrown,
            // Unhandled".
            Target.Expect("exception 0xC0000005 flags 1 at 0x" + (t.Entry + 5).ToString("X") + " stage Thrown, Unhandled");
            Assert.True(t.Stopped());
        }

        [Theory]
        [InlineData(0u, true)]
        [InlineData(1u, false)]
        public void OnlyExceptionsWithoutFlagsCanBeModified(uint flags, bool expected)
        {
            var exception = DkmWin32ExceptionInformation.Create(t.Process.GetNativeRuntimeInstance(), t.Main, null, 0xC0000005,
                                                                DkmExceptionProcessingStage.Thrown, flags, 0, t.Entry, null);
            // Flags 0 allows the processing to be modified, and flags 1 does not.
            Assert.Equal(expected, t.Bdm.CanModifyProcessing(exception));
        }

        [Fact]
        public void ProcessExitUnloadsItWithTheExitCode()
        {
            Assert.Equal(0u, Target.StubExitProcess(t.Pid, 3));
            Target.Expect("process unload exit 3");
            Assert.True(t.Process.IsUnloaded);
        }

        [Fact]
        public void SymbolsLoadedFromAnotherThreadGoThroughTheQueue()
        {
            var module = t.Process.GetNativeRuntimeInstance().GetModuleInstances().Single();
            t.Bdm.RaiseSymbolsLoadedEvent(module, DkmModule.Create("sample"), false);
            // Exactly one log line must result, so the symbols-loaded event is not posted twice.
            Assert.Equal(1, Target.Count("symbols loaded sample.rtss module sample"));
        }
    }
}
