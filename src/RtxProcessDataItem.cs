/*
 * Per-process data item attached to a DkmProcess, holding native handles and ids, a breakpoint
 * dictionary keyed by instruction address, and an emulated async-break timer. BreakpointMutex
 * guards the dictionary through the ThreadSafe* methods, while the reader/writer lock guards the
 * handles, the timer state and the frozen-break flag. EnableAsyncBreakTimer arms a one-shot timer.
 * When it fires, its callback clears the armed state and queues an AsyncBreakFrozenWorkItem on the
 * BdmProcessContext for the event thread. DisableAsyncBreakTimer stops the timer and clears the
 * flag, so a late callback queues nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation;
using Microsoft.VisualStudio.Debugger.Native;

namespace RennoLix.RtBaseDm
{
    public class RtxProcessDataItem : DkmDataItem
    {
        // Synchonization
        private ReaderWriterLockSlim m_rwlock;

        // Async Break
        private Timer m_asyncBreakTimer;
        /// <summary>
        /// DateTime.Now ticks, in 100 ns units, taken when the timer was armed; 0 while disarmed.
        /// </summary>
        private Int64 m_asyncBreakStartedTicks;
        /// <summary>
        /// Armed flag; the callback queues work only if it finds this true under the write lock.
        /// </summary>
        private volatile bool m_bAsyncBreakTimerSet;
        private volatile bool m_bFrozenBreak;

        //Dictionary to hold instruction info for each process.
        private Dictionary<UInt64, InstructionData> InstructionDict ;
        /// <summary>
        /// A Mutex is owned by the thread that waited on it and can be re-entered by that thread,
        /// which GetInstructionData relies on.
        /// </summary>
        internal Mutex BreakpointMutex;
        /// <summary>
        /// Starts false; volatile makes a write on one thread visible to reads on another without a
        /// lock.
        /// </summary>
        public volatile bool bExitInProgress ;

        /// <summary>
        /// Each ThreadSafe* method holds BreakpointMutex for a single dictionary operation. A check
        /// followed by a separate read can interleave with another thread unless the caller holds
        /// the mutex across both calls.
        /// </summary>
        public bool ThreadSafeInstructionDictContains(UInt64 InstructionPointer)

        {
            try
            {
                BreakpointMutex.WaitOne();
                return (InstructionDict.ContainsKey(InstructionPointer));

            }
            finally {
                BreakpointMutex.ReleaseMutex();
            }
        }

        public InstructionData ThreadSafeGetInstructionData(UInt64 instructionptr)
        {
            try
            {
                BreakpointMutex.WaitOne();
                // Throws KeyNotFoundException for an address not in the dictionary, and the
                // finally still releases the mutex; on success the struct is returned as a copy.
                return (InstructionDict[instructionptr]);
            }
           finally
            { 
                BreakpointMutex.ReleaseMutex();
            }


        }

        public void ThreadSafeSetInstructionData(UInt64 instructionptr, InstructionData instrData)
        {
            try
            {
                BreakpointMutex.WaitOne();
                // Indexer assignment adds a missing key or overwrites an existing one, unlike
                // ThreadSafeInstructionDictAdd, which rejects duplicates.
                InstructionDict[instructionptr] = instrData;
            }
            finally 
            { 
                BreakpointMutex.ReleaseMutex();
             }
        

        }

        public int ThreadSafeInstructionDataCount()
        {
            try
            {
                BreakpointMutex.WaitOne();
                return (InstructionDict.Count());
            }
            finally
            {
                BreakpointMutex.ReleaseMutex();
            }
        }

        public void ThreadSafeInstructionDataClear()
        {
            try
            {
                BreakpointMutex.WaitOne();
                InstructionDict.Clear();

            }
            finally 
            {
                BreakpointMutex.ReleaseMutex();
            }
        }


        /// <summary>
        /// Returns the pair at a position in the dictionary's enumeration order, which can change
        /// as entries are added or removed. An index outside 0..Count-1 gives the default pair: key
        /// 0 and an InstructionData with a null InstrBpList.
        /// </summary>
        public KeyValuePair<UInt64, InstructionData> ThreadSafeGetElementAtInstructionData(int index)
        {
            try
            {
                BreakpointMutex.WaitOne();
                return InstructionDict.ElementAtOrDefault(index);
            }
            finally
            {
                BreakpointMutex.ReleaseMutex();
            }
        }

        public Boolean ThreadSafeInstructionDictAdd(UInt64 instructionPtr, InstructionData instrData)
        {
            try
            {
                BreakpointMutex.WaitOne();
                // A duplicate address makes Add throw ArgumentException, which the catch turns
                // into false; the finally still releases the mutex after that return.
                InstructionDict.Add(instructionPtr, instrData);
            }
            catch
            {
                return false;
            }
            finally
            {
                BreakpointMutex.ReleaseMutex();
            }

            return true;
        }
        public Boolean ThreadSafeInstructionDictRemove(UInt64 instructionPtr)
        {
            try
            {
                BreakpointMutex.WaitOne();
                // Dictionary.Remove returns false for a missing key instead of throwing, so
                // removing an absent address still yields true.
                InstructionDict.Remove(instructionPtr);
            }
            catch
            {
                return false;
            }
            finally
            {
                BreakpointMutex.ReleaseMutex();
            }

            return true;

        }


        /// <summary>
        /// Each value is a distinct bit, so the flags combine; for example, InProgress | TimerSet
        /// is 3.
        /// </summary>
        [FlagsAttribute]
        public enum AsyncBreakFlags : uint
        {
            None = 0,
            InProgress = 1,
            TimerSet = 2,
            FrozenBreak = 4,
            ImmediateBreak = 8
        }

        public RtxProcessDataItem(
            BdmProcessContext bdmProcess,
            UInt64 baseAddress,
            UIntPtr hProcess,
            UIntPtr hThreadMain,
            UInt32 processId,
            UInt32 threadIdMain,
            Int32 instanceKey,
            DkmNativeRuntimeInstance runtimeInstance)
        {
            BdmProcess = bdmProcess;
            BaseAddress = baseAddress;
            bLoadIsComplete = false;
            bExitInProgress = false;

            ProcessId = processId;
            ThreadIdMain = threadIdMain;
            this.hProcess = hProcess;
            this.hThreadMain = hThreadMain;
            InstanceKey = instanceKey;
            RuntimeInstance = runtimeInstance;

            InstructionDict = new Dictionary<UInt64, InstructionData>();

            BreakpointMutex = new System.Threading.Mutex(false);

            m_rwlock = new ReaderWriterLockSlim();
            // Created with both due time and period infinite, so the timer never fires until
            // EnableAsyncBreakTimer arms it. The item itself is passed as the callback state.
            m_asyncBreakTimer = new Timer(asyncBreakTimerCallback, this, Timeout.Infinite, Timeout.Infinite);
        }

        public BdmProcessContext BdmProcess
        {
            get;
            private set;
        }

        public UInt64 BaseAddress
        {
            get;
            private set;
        }

        public bool bLoadIsComplete
        {
            get;
            set;
        }

        public UIntPtr hProcess
        {
            get;
            private set;
        }

        public UIntPtr hThreadMain
        {
            get;
            private set;
        }
        public UInt32 ProcessId
        {
            get;
            private set;
        }

        public UInt32 ThreadIdMain
        {
            get;
            private set;
        }

        public Int32 InstanceKey
        {
            get;
            private set;
        }

        public DkmNativeRuntimeInstance RuntimeInstance
        {
            get;
            private set;
        }

        public void AcquireLock(LockType type)
        {
            // Read and Write pick their own modes, and any other LockType value takes the
            // upgradeable read lock. ReaderWriterLockSlim is non-recursive by default, so a thread
            // that asks again while holding the lock gets LockRecursionException.
            if (type == LockType.Read)
                m_rwlock.EnterReadLock();
            else if (type == LockType.Write)
                m_rwlock.EnterWriteLock();
            else
                m_rwlock.EnterUpgradeableReadLock();
        }

        /// <summary>
        /// Must be called with the same LockType as the matching AcquireLock; exiting a mode that
        /// is not held throws SynchronizationLockException.
        /// </summary>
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

        /// <summary>
        /// Handles are closed and the fields zeroed under the write lock, so no holder of the lock
        /// uses a handle closed underneath it.
        /// </summary>
        public void Invalidate()
        {
            AcquireLock(LockType.Write);

            try
            {
                // InstanceKey is passed to each close and is left unchanged, so it still holds its
                // value after the other fields are zeroed.
                NativeMethods.UtilCloseHandle(InstanceKey, hProcess);
                NativeMethods.UtilCloseHandle(InstanceKey, hThreadMain);
                hProcess = UIntPtr.Zero;
                hThreadMain = UIntPtr.Zero;
                ProcessId = 0x0;
                ThreadIdMain = 0x0;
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
        /// The check and the read are made under one hold of BreakpointMutex, so an entry seen
        /// here cannot be removed before it is read.
        /// </summary>
        public bool GetInstructionData (UInt64 instructionPointer, ref InstructionData instrData)
        {
            // The nested ThreadSafe* calls wait on this same mutex again. A Mutex counts recursive
            // acquisitions by its owner, so those waits succeed at once and each is balanced by
            // the release in its own finally.
            BreakpointMutex.WaitOne();
            try
            {
                if (ThreadSafeInstructionDictContains(instructionPointer))
                {
                    instrData = ThreadSafeGetInstructionData(instructionPointer);
                    return true;
                }
                // When the address is absent, instrData is left as the caller passed it.
                return false;
            }
            finally
            {
                BreakpointMutex.ReleaseMutex();
            }
        }


        // Async Break Handling Emulation
        public void EnableAsyncBreakTimer(Int32 dueTime)
        {
            // dueTime is in milliseconds and the period is infinite, so the timer fires once. For
            // example, 500 fires about half a second after this call. Calling again before it
            // fires restarts both the countdown and the start ticks.
            AcquireLock(LockType.Write);

            try
            {
                DateTime now = DateTime.Now;
                m_asyncBreakStartedTicks = now.Ticks;

                m_asyncBreakTimer.Change(dueTime, Timeout.Infinite);
                m_bAsyncBreakTimerSet = true;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                ReleaseLock(LockType.Write);
            }
        } // EnableAsyncBreakTimer

        /// <summary>
        /// The timer is stopped before the lock is taken. A callback already running may then wait
        /// on the lock, but once it gets it, it finds the armed flag false and returns without
        /// queuing anything.
        /// </summary>
        public void DisableAsyncBreakTimer()
        {
            // Disable timer even if not activated
            m_asyncBreakTimer.Change(Timeout.Infinite, Timeout.Infinite);

            AcquireLock(LockType.Write);

            try
            {
                m_bAsyncBreakTimerSet = false;
                m_asyncBreakStartedTicks = 0x0;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                ReleaseLock(LockType.Write);
            }
        } // DisableAsyncBreakTimer()

        private void asyncBreakTimerCallback(
            Object state)
        {
            DateTime now = DateTime.Now;
            Int64 asyncBreakStartedTicks = 0x0;
            // state is the object given to the Timer constructor, so dataItem is this same item.
            RtxProcessDataItem dataItem = state as RtxProcessDataItem;
            // Read outside the lock; it is null if ProcessObject was never set on the context.
            DkmProcess process = dataItem.BdmProcess.ProcessObject;

            dataItem.AcquireLock(LockType.Write);

            try
            {
                // Returning inside try still runs the finally, so the lock is released. This path
                // is taken when the timer was disabled after it began to fire.
                if (false == dataItem.m_bAsyncBreakTimerSet)
                    return;

                // Clearing the flag and the ticks under the write lock means each arming queues at
                // most one work item.
                dataItem.m_bAsyncBreakTimerSet = false;
                asyncBreakStartedTicks = dataItem.m_asyncBreakStartedTicks;
                dataItem.m_asyncBreakStartedTicks = 0x0;
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                dataItem.ReleaseLock(LockType.Write);
            }

            Int64 elapsedTicks = now.Ticks - asyncBreakStartedTicks;

            // Queue the request and do the break work at the event thread
            AsyncBreakFrozenWorkItem request = new AsyncBreakFrozenWorkItem(process);
            // Work is handed to the event thread's queue rather than done here, because Timer
            // callbacks run on thread-pool threads.
            this.BdmProcess.InsertQueue(request);
        } // asyncBreakTimerCallback(Object state)

        // Modify Frozen Break Flag
        public void ModifyFrozenBreakFlag(bool bFlagValue)
        {
            AcquireLock(LockType.Write);

            try
            {
                // Written under the write lock, while IsFrozenBreakSet reads the volatile field
                // without taking any lock.
                m_bFrozenBreak = bFlagValue;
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

        public bool IsFrozenBreakSet
        {
            get { return m_bFrozenBreak; }
        }

        public void SetInstance(DkmProcess process)
        {
            // CreateNew fails rather than replacing an RtxProcessDataItem already attached to the
            // process.
            process.SetDataItem(DkmDataCreationDisposition.CreateNew, this);
        }

        public static RtxProcessDataItem GetInstance(DkmProcess process)
        {
            return process.GetDataItem<RtxProcessDataItem>();
        }
    }
}
