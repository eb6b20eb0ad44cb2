/*
 * Checks the execution controls: single-stepping through the trap flag, continuing from a stop,
 * async break and resume, and starting a function evaluation from a stopped event. Each test
 * starts its own Target, stops or runs it through t.Bdm and the Target.Stub calls, and then checks
 * registers, suspension counts and log lines.
 */
using System;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Stepping;
using Xunit;

namespace RtBaseDm.Tests
{
    // Jobs 5 to 8: single-step, continue, break into a running process, start a function evaluation.
    public class ExecutionTests : IDisposable
    {
        private readonly Target t = Target.Start();

        public void Dispose()
        {
            t.Dispose();
        }

        [Fact]
        public void StepSetsTheTrapFlagAndReportsCompletion()
        {
            var request = DkmSingleStepRequest.Create(t.Main);
            t.Bdm.EnableSingleStep(request);
            Assert.Equal(Target.TrapFlag, t.Register(Target.EFlags) & Target.TrapFlag);
            // A second enable of the same request while it is still pending is rejected.
            Assert.Throws<InvalidOperationException>(() => t.Bdm.EnableSingleStep(request));

            Assert.Equal(0u, Target.StubFinishStep(t.Pid, 0, t.Entry + 1));
            Target.Expect("step complete thread " + t.Main.SystemPart.Id);
            Assert.True(t.Stopped());

            // Once the step has completed the request can be enabled again, and clearing it
            // removes the trap flag.
            t.Bdm.EnableSingleStep(request);
            t.Bdm.ClearSingleStep(request);
            Assert.Equal(0u, t.Register(Target.EFlags) & Target.TrapFlag);
        }

        [Fact]
        public void ContinueReleasesTheStopAndMovesPastAnEmbeddedBreak()
        {
            ulong int3 = t.Entry + 4;
            Assert.Equal(0u, Target.StubExecuteInt3(t.Pid, 0, int3));
            Target.Expect("embedded hit");
            Assert.True(t.Stopped());

            t.Bdm.ContinueExecution(t.Main);
            Assert.False(t.Process.IsStopped());
            // int3 is one byte long, so continuing from the embedded break at Entry + 4 leaves RIP
            // at Entry + 5 and does not run the int3 again.
            Assert.Equal(int3 + 1, t.Register(Target.Rip));
            t.Sync();
        }

        [Theory]
        [InlineData(true, "ImmediateBreak")]
        [InlineData(false, "FrozenBreak")]
        public void AsyncBreakSuspendsThreadsUntilContinue(bool immediately, string status)
        {
            t.Bdm.AsyncBreak(t.Process, immediately);
            Target.Expect("async break " + status + " thread " + t.Main.SystemPart.Id);
            Assert.Equal(1u, t.Bdm.GetSuspensionCount(t.Main, true));

            t.Bdm.ContinueExecution(t.Main);
            Assert.Equal(0u, t.Bdm.GetSuspensionCount(t.Main, true));
            t.Sync();
        }

        [Fact]
        public void AsyncBreakResumesThreadsWhenTheHostResumes()
        {
            // The host answers the stop with ResumeTarget, so the threads must be resumed without
            // any ContinueExecution call.
            StandInHost.NextAnswer = DkmStoppingEventProcessingNextAction.ResumeTarget;
            t.Bdm.AsyncBreak(t.Process, true);
            Target.Expect("async break ImmediateBreak");
            t.Sync();
            Assert.Equal(0u, t.Bdm.GetSuspensionCount(t.Main, true));
            Assert.False(t.Process.IsStopped());
        }

        [Fact]
        public void FuncEvalContinuesTheStoppedEvent()
        {
            Assert.Equal(0u, Target.StubExecuteInt3(t.Pid, 0, t.Entry + 4));
            Target.Expect("embedded hit");
            Assert.True(t.Stopped());

            // Starts the evaluation from the stop left by the embedded hit.
            t.Bdm.BeginFuncEvalExecution(t.Main, DkmFuncEvalFlags.None);
            Target.Expect("func eval thread " + t.Main.SystemPart.Id);
            t.Sync();
        }
    }
}
