/*
 * Checks that instruction breakpoints patch and restore code bytes, share one patch when they sit
 * on the same address, and are reported only on the right thread and only once. Each test gets a
 * fresh Target, so no patch survives from one test to the next. A test enables or disables
 * breakpoints through t.Bdm and then reads the byte at Lea: 0xCC while a breakpoint is set, 0x48
 * when the code is intact. Hits and steps are driven with the Target.Stub calls, which return 0 on
 * success. The log lines they produce are then checked with Target.Expect and Target.Count.
 */
using System;
using System.Threading;
using RennoLix.RtBaseDm;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Stepping;
using Xunit;

namespace RtBaseDm.Tests
{
    // Jobs 3 and 4: set and clear instruction breakpoints, report their hits.
    public class BreakpointTests : IDisposable
    {
        /// <summary>
        /// The one-byte x86 int3 opcode that an enabled breakpoint writes over the first byte of
        /// the instruction.
        /// </summary>
        private const byte Int3 = 0xCC;
        /// <summary>
        /// xUnit builds a new instance for every test and calls Dispose after it, so each test
        /// starts and tears down its own target.
        /// </summary>
        private readonly Target t = Target.Start();
        /// <summary>
        /// 0x48 is the first byte of this instruction, so the assertions below that expect 0x48
        /// show the original code is back.
        /// </summary>
        private ulong Lea { get { return t.Entry + 5; } }   // lea greeting(%rip),%rcx: 48 8D 0D ...

        public void Dispose()
        {
            t.Dispose();
        }

        [Fact]
        public void EnableWritesInt3AndDisableRestoresTheByte()
        {
            var bp = t.Breakpoint(Lea);
            t.Bdm.EnableRuntimeBreakpoint(bp);
            Assert.Equal(Int3, t.ByteAt(Lea));
            t.Bdm.DisableRuntimeBreakpoint(bp);
            Assert.Equal(0x48, t.ByteAt(Lea));

            // Enabled again, the breakpoint keeps its data item.
            var item = RtxRuntimeBreakpointDataItem.GetInstance(bp);
            t.Bdm.EnableRuntimeBreakpoint(bp);
            // Assert.Same shows that enabling again reuses the existing data item instead of
            // attaching a new one, and bDisabled being false shows the flag was reset.
            Assert.Same(item, RtxRuntimeBreakpointDataItem.GetInstance(bp));
            Assert.False(item.bDisabled);
            Assert.Equal(Int3, t.ByteAt(Lea));
        }

        [Fact]
        public void BreakpointsOnOneAddressShareTheInt3UntilTheLastGoes()
        {
            var first = t.Breakpoint(Lea);
            var second = t.Breakpoint(Lea);
            t.Bdm.EnableRuntimeBreakpoint(first);
            t.Bdm.EnableRuntimeBreakpoint(second);
            t.Bdm.DisableRuntimeBreakpoint(first);
            // The second breakpoint still needs the patch, so disabling the first must leave 0xCC
            // in place; only the last disable writes 0x48 back.
            Assert.Equal(Int3, t.ByteAt(Lea));
            t.Bdm.DisableRuntimeBreakpoint(second);
            Assert.Equal(0x48, t.ByteAt(Lea));
        }

        [Fact]
        public void DisableWhileAHitAtItsAddressIsHandledDoesNotDeadlock()
        {
            var bp = t.Breakpoint(Lea);
            t.Bdm.EnableRuntimeBreakpoint(bp);
            var item = RtxProcessDataItem.GetInstance(t.Process);
            var data = new InstructionData();

            // The event thread handles a hit under the write lock and then reads the address's data.
            item.AcquireLock(LockType.Write);
            var disable = new Thread(() => t.Bdm.DisableRuntimeBreakpoint(bp)) { IsBackground = true };
            var reader = new Thread(() => item.GetInstructionData(Lea, ref data)) { IsBackground = true };
            disable.Start();
            Thread.Sleep(200);
            reader.Start();
            bool read = reader.Join(5000);
            item.ReleaseLock(LockType.Write);
            Assert.True(read);
            Assert.True(disable.Join(5000));
            Assert.Equal(0x48, t.ByteAt(Lea));
        }

        [Fact]
        public void ClosingABreakpointRemovesItsInt3()
        {
            var bp = t.Breakpoint(Lea);
            t.Bdm.EnableRuntimeBreakpoint(bp);
            bp.Close();
            Assert.Equal(0x48, t.ByteAt(Lea));
        }

        [Fact]
        public void HitIsReportedAndTheInt3ComesBackAfterTheNextStep()
        {
            uint main = (uint)t.Main.SystemPart.Id;
            var bp = t.Breakpoint(Lea);
            t.Bdm.EnableRuntimeBreakpoint(bp);
            Assert.Equal(0u, Target.StubExecuteInt3(t.Pid, main, Lea));
            Target.Expect("breakpoint hit bp" + bp.Number + " thread " + main);
            Assert.True(t.Stopped());

            // Original byte back, instruction pointer on it, trap flag set for the step over it.
            Assert.Equal(0x48, t.ByteAt(Lea));
            Assert.Equal(Lea, t.Register(Target.Rip));
            Assert.Equal(Target.TrapFlag, t.Register(Target.EFlags) & Target.TrapFlag);

            // The lea is 7 bytes long (48 8D 0D plus a 4-byte displacement), so Lea + 7 is the
            // next instruction, where the internal step over the restored byte ends.
            t.Bdm.ContinueExecution(t.Main);
            Assert.Equal(0u, Target.StubFinishStep(t.Pid, main, Lea + 7));
            t.Sync();
            Assert.Equal(Int3, t.ByteAt(Lea));
            // Putting back the int3 after the step is handled internally and must not reach the
            // host as a step completion.
            Assert.Equal(0, Target.Count("step complete"));
        }

        [Fact]
        public void BreakpointBoundToAnotherThreadIsNotReported()
        {
            uint other = Target.StubCreateThread(t.Pid, t.Entry, 0);
            Target.Expect("thread create " + other);
            // The breakpoint is bound to the new thread, but the hit below is executed on the main
            // thread. So no hit is logged, and the process keeps running.
            var bp = t.Breakpoint(Lea, t.Process.FindSystemThread((int)other));
            t.Bdm.EnableRuntimeBreakpoint(bp);

            Assert.Equal(0u, Target.StubExecuteInt3(t.Pid, (uint)t.Main.SystemPart.Id, Lea));
            t.Sync();
            Assert.Equal(0, Target.Count("breakpoint hit"));
            Assert.False(t.Process.IsStopped());
        }

        [Fact]
        public void ProgramsOwnInt3IsAnEmbeddedBreakpoint()
        {
            // Entry + 4 is the byte just before Lea (Entry + 5) and holds an int3 that belongs to
            // the program itself, not to any breakpoint.
            ulong int3 = t.Entry + 4;
            Assert.Equal(0u, Target.StubExecuteInt3(t.Pid, 0, int3));
            Target.Expect("embedded hit 0x" + int3.ToString("X") + " thread " + t.Main.SystemPart.Id);
            Assert.True(t.Stopped());
            Assert.Equal(0, Target.Count("breakpoint hit"));
            // For an embedded break the instruction pointer stays on the int3 address.
            Assert.Equal(int3, t.Register(Target.Rip));
        }

        [Fact]
        public void StepLandingOnABreakpointReportsItOnce()
        {
            uint main = (uint)t.Main.SystemPart.Id;
            var bp = t.Breakpoint(Lea);
            t.Bdm.EnableRuntimeBreakpoint(bp);
            // The step ends exactly on the enabled breakpoint, so the one stop must carry both the
            // step completion and the breakpoint hit.
            t.Bdm.EnableSingleStep(DkmSingleStepRequest.Create(t.Main));
            Assert.Equal(0u, Target.StubFinishStep(t.Pid, main, Lea));
            Target.Expect("step complete thread " + main);
            Target.Expect("breakpoint hit bp" + bp.Number);
            Assert.True(t.Stopped());

            t.Bdm.ContinueExecution(t.Main);
            Assert.Equal(0u, Target.StubExecuteInt3(t.Pid, main, Lea));
            t.Sync();
            // Executing the int3 after the continue must not report the same breakpoint a second
            // time, so the count stays at 1.
            Assert.Equal(1, Target.Count("breakpoint hit"));
            Assert.False(t.Process.IsStopped());
        }
    }
}
