/*
 * Checks the ways debugging ends. Detach must restore patched bytes and clear the trap flag.
 * Terminate must end both running and stopped processes with the given exit code. A process
 * already in its exit handler must be unloaded once with exit code 0 instead, and must lose every
 * breakpoint record.
 */
using System;
using RennoLix.RtBaseDm;
using Xunit;

namespace RtBaseDm.Tests
{
    // Job 14: stop debugging.
    public class StopTests
    {
        [Fact]
        public void DetachRestoresEveryOriginalByteAndLetsTheProcessRun()
        {
            uint pid;
            using (Target t = Target.Start())
            {
                pid = t.Pid;
                // Two breakpoints and a single step are set before detaching, so detach has
                // patched bytes and a trap flag to undo.
                t.Bdm.EnableRuntimeBreakpoint(t.Breakpoint(t.Entry));
                t.Bdm.EnableRuntimeBreakpoint(t.Breakpoint(t.Entry + 5));
                t.Bdm.EnableSingleStep(Microsoft.VisualStudio.Debugger.Stepping.DkmSingleStepRequest.Create(t.Main));
                t.Bdm.Detach(t.Process);
                Target.Expect("process unload exit 0");
                Assert.True(t.Process.IsUnloaded);
            }
            // Debugged again, the process shows its own bytes and no trap flag.
            using (Target again = Target.Start("/attach " + pid))
            {
                // 0x55 is push rbp at Entry and 0x48 the first byte of the lea at Entry+5, as laid
                // out in Target.
                Assert.Equal(0x55, again.ByteAt(again.Entry));
                Assert.Equal(0x48, again.ByteAt(again.Entry + 5));
                Assert.Equal(0u, again.Register(Target.EFlags) & Target.TrapFlag);
            }
        }

        [Fact]
        public void TerminateEndsARunningProcess()
        {
            using (Target t = Target.Start())
            {
                t.Bdm.Terminate(t.Process, 5);
                Target.Expect("process unload exit 5");
            }
        }

        [Fact]
        public void TerminateReleasesAStoppedProcess()
        {
            using (Target t = Target.Start())
            {
                // Runs the int3 built into the sample at Entry+4, which stops the process before
                // Terminate.
                Assert.Equal(0u, Target.StubExecuteInt3(t.Pid, 0, t.Entry + 4));
                Target.Expect("embedded hit");
                Assert.True(t.Stopped());
                t.Bdm.Terminate(t.Process, 6);
                Target.Expect("process unload exit 6");
            }
        }

        [Fact]
        public void ProcessInItsExitHandlerIsTerminatedAndDetached()
        {
            using (Target t = Target.Start())
            {
                t.Bdm.EnableRuntimeBreakpoint(t.Breakpoint(t.Entry));
                Assert.Equal(0u, Target.StubEnterExitHandler(t.Pid));
                // The requested exit code 9 is not reported: the log shows exit 0 and exactly one
                // unload entry.
                t.Bdm.Terminate(t.Process, 9);
                Target.Expect("process unload exit 0");
                Assert.Equal(1, Target.Count("process unload"));
            }
        }

        [Fact]
        public void StoppedProcessInItsExitHandlerHasEveryBreakpointRemoved()
        {
            using (Target t = Target.Start())
            {
                t.Bdm.EnableRuntimeBreakpoint(t.Breakpoint(t.Entry));
                t.Bdm.EnableRuntimeBreakpoint(t.Breakpoint(t.Entry + 5));
                var item = RtxProcessDataItem.GetInstance(t.Process);
                Assert.Equal(0u, Target.StubExecuteInt3(t.Pid, 0, t.Entry + 4));
                Assert.True(t.Stopped());
                Assert.Equal(0u, Target.StubEnterExitHandler(t.Pid));
                t.Bdm.Terminate(t.Process, 9);
                Target.Expect("process unload exit 0");
                // A count of zero shows that both breakpoints were removed, even though the
                // process was stopped when its exit handler began.
                Assert.Equal(0, item.ThreadSafeInstructionDataCount());
            }
        }
    }
}
