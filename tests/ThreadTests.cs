/*
 * Checks per-thread operations on the main thread of a fresh sample: reading and writing the
 * register context, the AVX registers, the split between the two kinds of suspension, read-lock
 * ownership shared by two readers, and how often a priority change is posted.
 */
using System;
using System.Linq;
using System.Threading;
using RennoLix.RtBaseDm;
using Xunit;

namespace RtBaseDm.Tests
{
    // Jobs 9 to 11: thread registers, suspension, priority and affinity.
    public class ThreadTests : IDisposable
    {
        private readonly Target t = Target.Start();

        public void Dispose()
        {
            t.Dispose();
        }

        [Fact]
        public void ContextIsReadAndWritten()
        {
            // Right after start, the main thread sits at the entry point.
            Assert.Equal(t.Entry, t.Register(Target.Rip));
            byte[] context = new byte[NativeMethods.CONTEXT_SIZE];
            t.Bdm.GetContext(t.Main, 0, context);
            // Rip is the 64-bit value at offset 0xF8, so it is overwritten in place before
            // SetContext.
            BitConverter.GetBytes(t.Entry + 5).CopyTo(context, Target.Rip);
            t.Bdm.SetContext(t.Main, context);
            Assert.Equal(t.Entry + 5, t.Register(Target.Rip));

            // Buffers one byte short of CONTEXT_SIZE are refused in both directions.
            Assert.Throws<ArgumentException>(() => t.Bdm.GetContext(t.Main, 0, new byte[NativeMethods.CONTEXT_SIZE - 1]));
            Assert.Throws<ArgumentException>(() => t.Bdm.SetContext(t.Main, new byte[NativeMethods.CONTEXT_SIZE - 1]));
        }

        [Fact]
        public void AvxRegistersAreReturned()
        {
            var registers = t.Bdm.GetExtendedRegisters(t.Main);
            // There are sixteen registers, numbered 252 to 267. Each holds 32 copies of its number
            // minus 252, so register 255 holds 32 threes.
            Assert.Equal(Enumerable.Range(252, 16), registers.Select(r => r.Identifier));
            Assert.All(registers, r => Assert.Equal(Enumerable.Repeat((byte)(r.Identifier - 252), 32), r.Value));
        }

        [Fact]
        public void SuspensionCountsUserAndInternalSuspensions()
        {
            // One suspension with the flag false and one with it true make an actual count of 2.
            // Only one of them is a debugger suspension, and GetSuspensionCount includes both only
            // when asked with true.
            Assert.Equal(0u, t.Bdm.Suspend(t.Main, false));
            Assert.Equal(1u, t.Bdm.Suspend(t.Main, true));
            var item = RtxThreadDataItem.GetInstance(t.Main);
            Assert.Equal(2u, item.ActualSuspensionCount);
            Assert.Equal(1u, t.Bdm.GetDebuggerSuspensionCount(t.Main));
            Assert.Equal(1u, t.Bdm.GetSuspensionCount(t.Main, false));
            Assert.Equal(2u, t.Bdm.GetSuspensionCount(t.Main, true));

            // Resuming each kind once brings the actual count back to 0.
            Assert.Equal(1u, t.Bdm.Resume(t.Main, true));
            Assert.Equal(1u, t.Bdm.Resume(t.Main, false));
            Assert.Equal(0u, item.ActualSuspensionCount);
            Assert.Equal(0u, t.Bdm.GetSuspensionCount(t.Main, true));
        }

        [Fact]
        public void AReaderStillHoldingALockOwnsItWhenAnotherReaderLeaves()
        {
            var thread = RtxThreadDataItem.GetInstance(t.Main);
            var process = RtxProcessDataItem.GetInstance(t.Process);
            thread.AcquireLock(LockType.Read);
            process.AcquireLock(LockType.Read);
            // The other thread takes and drops the same read locks; its release must not end the
            // first thread's ownership.
            var other = new Thread(() =>
            {
                thread.AcquireLock(LockType.Read);
                process.AcquireLock(LockType.Read);
                thread.ReleaseLock(LockType.Read);
                process.ReleaseLock(LockType.Read);
            });
            other.Start();
            other.Join();
            // Ownership is captured before releasing, so the locks are freed even if the assertion
            // fails.
            bool owners = thread.IsLockOwner() && process.IsLockOwner();
            thread.ReleaseLock(LockType.Read);
            process.ReleaseLock(LockType.Read);
            Assert.True(owners);
            Assert.False(thread.IsLockOwner() || process.IsLockOwner());
        }

        [Fact]
        public void ChangedPriorityIsPostedOnce()
        {
            string posted = "message: RtBaseDm: Thread ID: " + t.Main.SystemPart.Id + ". Real-time thread priority: ";
            t.Bdm.GetVolatileProperties(t.Main, out int priority, out ulong affinity);
            // The priority is unchanged between the two calls, so only one message for priority 0
            // may be posted.
            t.Bdm.GetVolatileProperties(t.Main, out priority, out affinity);
            Assert.Equal(1, Target.Count(posted + "0."));
            Assert.Equal(1ul, affinity);

            // A priority change in the target leads to exactly one new message on the next query.
            Target.StubSetPriority(t.Pid, 0, 42);
            t.Bdm.GetVolatileProperties(t.Main, out priority, out affinity);
            Assert.Equal(42, priority);
            Assert.Equal(1, Target.Count(posted + "42."));
        }
    }
}
