/*
 * Per-thread data item attached to a DkmThread, holding the native handle and id plus suspension
 * bookkeeping. SuspendThread and ResumeThread call the native utility under the write lock and
 * then adjust three counters. SuspensionCount covers every suspend made through this item,
 * DebuggerSuspensionCount covers the hidden ones, and ActualSuspensionCount follows the count the
 * utility reports. Both methods return the user-visible count as it stood before the call, and
 * Invalidate closes the handle and zeroes the id.
 */
using System;
using System.ComponentModel;
using System.Threading;

using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation;
using Microsoft.VisualStudio.Debugger.Native;
using Microsoft.VisualStudio.Debugger.Stepping;

namespace RennoLix.RtBaseDm
{
    public class RtxThreadDataItem : DkmDataItem
    {
        // Synchonization
        private ReaderWriterLockSlim m_rwlock;

        public RtxThreadDataItem(
            BdmProcessContext bdmProcess,
            UIntPtr hThread,
            UInt32 threadId)
        {
            BdmProcess = bdmProcess;
            ThreadId = threadId;
            this.hThread = hThread;
            SingleStepRequest = null;
            BreakpointAddress = 0x0;
            SuspensionCount = 0x0;
            DebuggerSuspensionCount = 0x0;
            ActualSuspensionCount = 0x0;
            bAsyncBreakInProgress = false;

            m_rwlock = new ReaderWriterLockSlim();
            // Priority starts at -1. IsStoppedForEmbeddedBreak is not set here and starts at 0.
            Priority = -1;
        }

        public BdmProcessContext BdmProcess
        {
            get;
            private set;
        }

        public UIntPtr hThread
        {
            get;
            private set;
        }

        public UInt32 ThreadId
        {
            get;
            private set;
        }

        public DkmSingleStepRequest SingleStepRequest
        {
            get;
            set;
        }

        public Boolean bAsyncBreakInProgress
        {
            get;
            set;
        }

        public UInt64 BreakpointAddress
        {
            get;
            set;
        }

        public UInt64 IsStoppedForEmbeddedBreak
        {
            get;
            set;
        }

        public UInt32 SuspensionCount
        {
            get;
            set;
        }

        public UInt32 DebuggerSuspensionCount
        {
            get;
            set;
        }

        public UInt32 ActualSuspensionCount
        {
            get;
            set;
        }

        public int Priority
        {
            get;
            set;
        }

        /// <summary>
        /// Same mapping as the process item: Read and Write choose their own modes, and any other
        /// value takes the upgradeable read lock. The thread and process items each have a separate
        /// lock.
        /// </summary>
        public void AcquireLock(LockType type)
        {
            if (type == LockType.Read)
                m_rwlock.EnterReadLock();
            else if (type == LockType.Write)
                m_rwlock.EnterWriteLock();
            else
                m_rwlock.EnterUpgradeableReadLock();
        }

        public void ReleaseLock(LockType type)
        {
            if (type == LockType.Read)
                m_rwlock.ExitReadLock();
            else if (type == LockType.Write)
                m_rwlock.ExitWriteLock();
            else
                m_rwlock.ExitUpgradeableReadLock();
        }

        /// <summary>
        /// True when the calling thread holds the lock in any mode; the lock keeps this per
        /// thread, so each of several readers is an owner.
        /// </summary>
        public bool IsLockOwner()
        {
            return m_rwlock.IsReadLockHeld || m_rwlock.IsWriteLockHeld || m_rwlock.IsUpgradeableReadLockHeld;
        }

        public UInt32 SuspendThread(bool bHidden)
        {
            UInt32 currentSuspendCount = 0x0;
            UInt32 originalSuspensionCount = 0x0;
            UInt32 originalDebuggerSuspensionCount = 0x0;
            UInt32 originalUserSuspensionCount = 0x0;

            AcquireLock(LockType.Write);

            try
            {
                // The utility returns a status and, through the ref argument, a suspend count. A
                // nonzero status throws a Win32Exception with that status as the error code before
                // any counter changes, and the finally still releases the lock.
                UInt32 status = NativeMethods.UtilSuspend(BdmProcess.InstanceKey, hThread, ref currentSuspendCount);

                if (0 != status)
                {
                    throw new Win32Exception(
                        (int)status,
                        "RTSS Debugger: SuspendThread: Error suspending thread");
                }

                // The counts are captured before incrementing, so the return value describes the
                // state before this suspend.
                originalSuspensionCount = SuspensionCount;
                originalDebuggerSuspensionCount = DebuggerSuspensionCount;

                // Hidden suspends raise both counters and visible ones raise only SuspensionCount,
                // so the difference between them is the user's share.
                if (true == bHidden)
                    DebuggerSuspensionCount++;

                SuspensionCount++;

                // Set to the reported count plus one, so a reported 0 is stored as 1.
                ActualSuspensionCount = currentSuspendCount + 1;

                // The user count before the call is total minus hidden, floored at 0. For example,
                // SuspensionCount 3 and DebuggerSuspensionCount 1 return 2, and a hidden suspend
                // then leaves 4 and 2.
                if (originalSuspensionCount > originalDebuggerSuspensionCount)
                    originalUserSuspensionCount = originalSuspensionCount - originalDebuggerSuspensionCount;
                else
                    originalUserSuspensionCount = 0x0;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                ReleaseLock(LockType.Write);
            }

            return originalUserSuspensionCount;
        } // SuspendThread

        /// <summary>
        /// Mirror of SuspendThread. The counters are unsigned and unchecked by default, so a resume
        /// at SuspensionCount 0 wraps to UInt32.MaxValue; each resume must pair with an earlier
        /// suspend made through this item with the same bHidden value.
        /// </summary>
        public UInt32 ResumeThread(bool bHidden)
        {
            UInt32 currentSuspendCount = 0x0;
            UInt32 originalSuspensionCount = 0x0;
            UInt32 originalDebuggerSuspensionCount = 0x0;
            UInt32 originalUserSuspensionCount = 0x0;

            AcquireLock(LockType.Write);

            try
            {
                UInt32 status = NativeMethods.UtilResume(BdmProcess.InstanceKey, hThread, ref currentSuspendCount);

                if (0 != status)
                {
                    throw new Win32Exception(
                        (int)status,
                        "RTSS Debugger: ResumeThread: Error resuming thread");
                }

                originalSuspensionCount = SuspensionCount;
                originalDebuggerSuspensionCount = DebuggerSuspensionCount;

                if (true == bHidden)
                    DebuggerSuspensionCount--;

                SuspensionCount--;

                // Reported count minus one: a reported 2 is stored as 1, and a reported 0 wraps to
                // UInt32.MaxValue.
                ActualSuspensionCount = currentSuspendCount - 1;

                // Computed from the counts before the decrement. For example, a total of 2 with 1
                // hidden returns 1, even though a hidden resume then leaves 1 and 0.
                if (originalSuspensionCount > originalDebuggerSuspensionCount)
                    originalUserSuspensionCount = originalSuspensionCount - originalDebuggerSuspensionCount;
                else
                    originalUserSuspensionCount = 0x0;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                ReleaseLock(LockType.Write);
            }

            return originalUserSuspensionCount;
        } // ResumeThread

        // Modify Async Break Flag
        public void ModifyAsyncBreakFlag(bool bFlagValue)
        {
            AcquireLock(LockType.Write);

            try
            {
                // The property can also be set directly without the lock; this method is the path
                // that takes the lock.
                bAsyncBreakInProgress = bFlagValue;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                ReleaseLock(LockType.Write);
            }
        }

        /// <summary>
        /// The handle is closed under the write lock, so SuspendThread and ResumeThread never use
        /// it closed; the zeroed id and handle then mark the thread as invalid.
        /// </summary>
        public void Invalidate()
        {
            AcquireLock(LockType.Write);

            try
            {
                // InstanceKey comes from the shared BdmProcessContext, which this method does not
                // change.
                NativeMethods.UtilCloseHandle(BdmProcess.InstanceKey, hThread);
                hThread = UIntPtr.Zero;
                ThreadId = 0x0;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                ReleaseLock(LockType.Write);
            }
        }

        public void SetInstance(DkmThread thread)
        {
            // CreateNew fails if the thread already carries an RtxThreadDataItem, so each thread
            // gets at most one.
            thread.SetDataItem(DkmDataCreationDisposition.CreateNew, this);
        }

        public static RtxThreadDataItem GetInstance(DkmThread thread)
        {
            return thread.GetDataItem<RtxThreadDataItem>();
        }
    }
}
