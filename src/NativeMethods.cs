/*
 * Declares the component's native boundary: numeric codes, structs whose layout must match the
 * utility library and Windows, P/Invoke entry points into RtBaseDmUtil.dll and kernel32.dll, and a
 * few helpers over them. Most utility functions take the instance key of a debugged process plus a
 * process or thread handle, and they return a UInt32 result. The helpers for version info, thread
 * context and AVX registers check that result and throw Win32Exception on failure, while the
 * public utility imports return their result unchecked to the caller. GetAvxRegistersHelper also
 * reshapes one flat buffer into the debugger's per-register values.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;

namespace RennoLix.RtBaseDm
{
    /// <summary>
    /// Status codes of the real-time subsystem that the event loop tells apart.
    /// </summary>
    public enum RtxStatusCodes : int
    {
        CompleteRetry = 1237,   // the operation should be retried
        Excessive = 1460        // the wait's time limit elapsed with no debug event
    }

    /// <summary>
    /// Continue status handed back with a debug event.
    /// </summary>
    public enum DebugContinueStatus : uint
    {
        /// <summary>
        /// Same value as the Windows DBG_CONTINUE code.
        /// </summary>
        DBG_CONTINUE = 0x00010002
    }

    /// <summary>
    /// P/Invoke into the subsystem's debugger utility library and the few Windows functions the
    /// component needs. The layouts and values here are shared with the utility library.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// The DLL is resolved when an import is first called, so a missing DLL shows up as
        /// DllNotFoundException at that call and not when this class loads.
        /// </summary>
        private const string UtilDll = "RtBaseDmUtil.dll";
        private const string Kernel32 = "kernel32.dll";

        // Size of the x64 CONTEXT record.
        public const int CONTEXT_SIZE = 1232;

        // YMM0..YMM15, 32 bytes each, and the CodeView id of YMM0.
        private const int AVX_REGISTER_COUNT = 16;
        /// <summary>
        /// 16 × 32 gives the 512-byte buffer passed to UtilGetAvxRegisters.
        /// </summary>
        private const int AVX_REGISTER_SIZE = 32;
        /// <summary>
        /// Register i gets CodeView id 252 + i, so YMM15 is 267; the loop in GetAvxRegistersHelper
        /// relies on the ids being consecutive.
        /// </summary>
        private const int CV_AMD64_YMM0 = 252;

        /// <summary>
        /// The numbers are shared with the utility library, so gaps such as the missing 1 must
        /// stay; renumbering would mismatch the events.
        /// </summary>
        public enum BDM_ENGINE_EVENT : uint
        {
            BDM_EVENT_NONE = 0,
            BDM_EVENT_RETURN = 2,
            BDM_EVENT_LOAD_DLL = 3,
            BDM_EVENT_UNLOAD_DLL = 4,
            BDM_EVENT_CREATE_THREAD = 5,
            BDM_EVENT_EXIT_THREAD = 6,
            BDM_EVENT_EXIT_PROCESS = 7,
            BDM_EVENT_BREAKPOINT_HIT = 8,
            BDM_EVENT_DSTEP_COMPLETE = 9,
            BDM_EVENT_DEBUG_STRING = 10,
            BDM_EVENT_DEBUG_MONITOR_EXCEPTION = 11
        }

        // Continue status that releases the process-start event.
        public enum UTIL_EVENT : uint
        {
            UTIL_EVENT_PROCESS_START = 1
        }

        /// <summary>
        /// The bits combine: a value of 3 sets both AVX_ENABLED and AVX2_ENABLED.
        /// </summary>
        [Flags]
        public enum DBG_RTSS_CPU_FEATURE : uint
        {
            AVX_ENABLED = 0x1,
            AVX2_ENABLED = 0x2
        }

        /// <summary>
        /// Same bits as the Windows VS_FF_* file flags of a version resource; 0x10 has no member,
        /// so a test against these members never picks it up.
        /// </summary>
        [Flags]
        public enum VS_VERSION_FILE_FLAGS : uint
        {
            VS_FF_DEBUG = 0x01,
            VS_FF_PRERELEASE = 0x02,
            VS_FF_PATCHED = 0x04,
            VS_FF_PRIVATEBUILD = 0x08,
            VS_FF_SPECIALBUILD = 0x20
        }

        // The Windows PF_* values.
        public enum ProcessorFeature : uint
        {
            MMXInstructionsAvailable = 3,
            XMMIInstructionsAvailable = 6,
            AMD3DNowInstructionAvailable = 7,
            XMMI64InstructionsAvailable = 10,
            XSAVEEnabled = 17
        }

        /// <summary>
        /// The sequential layout must mirror the native struct field for field. On x64 it marshals
        /// to 64 bytes: 16 for the four uints, 16 for the two handles, 16 for the addresses and 12
        /// for u32Array, padded to 8-byte alignment.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct UTIL_DEBUG_EVENT
        {
            public uint bdmEvent;
            public uint processId;
            public uint threadId;
            public uint continueStatus;
            public UIntPtr hProcess;
            public UIntPtr hThread;
            public UInt64 address;
            public UInt64 address2;
            /// <summary>
            /// Marshaled inline as exactly three uints, not as a pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public uint[] u32Array;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DBG_RTX_ENUM_PROCESSES_RETURN
        {
            public uint ProcessId;
            public uint IsExitHandler;
        }

        /// <summary>
        /// With CharSet.Unicode the string takes 128 UTF-16 characters (256 bytes), giving 20 + 256
        /// + 6 + 2 = 284 bytes in all; that is the size GetVersionInfoExHelper stores in
        /// dwOSVersionInfoSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OSVERSIONINFOEX
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// On x64 this is 8 bytes of leading fields, three 8-byte pointer-sized values, three uints
        /// and two ushorts, 48 bytes in all; only wProcessorArchitecture is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        // kernel32.dll

        [DllImport(Kernel32)]
        public static extern UInt32 GetCurrentThreadId();

        /// <summary>
        /// SetLastError lets GetVersionInfoExHelper read the failure code through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport(Kernel32, CharSet = CharSet.Unicode, EntryPoint = "GetVersionExW", SetLastError = true)]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX versionInfo);

        [DllImport(Kernel32)]
        private static extern bool IsProcessorFeaturePresent(ProcessorFeature feature);

        [DllImport(Kernel32)]
        private static extern void GetNativeSystemInfo(out SYSTEM_INFO systemInfo);

        public static OSVERSIONINFOEX GetVersionInfoExHelper()
        {
            OSVERSIONINFOEX versionInfo = new OSVERSIONINFOEX();
            // GetVersionEx uses this size to tell the extended struct from the plain one, so it
            // has to be set before the call.
            versionInfo.dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            // Without an application manifest that names newer Windows versions, Windows 8.1 and
            // later report version 6.2 here.
            if (!GetVersionEx(ref versionInfo))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "RTSS Debugger: GetVersionEx failed");
            }
            return versionInfo;
        }

        public static bool IsProcessorFeaturePresentHelper(ProcessorFeature feature)
        {
            // There is no error channel: an unknown feature and an absent one both give false.
            return IsProcessorFeaturePresent(feature);
        }

        public static DkmProcessorArchitecture GetSystemProcessorArchitecture()
        {
            // GetNativeSystemInfo gives the machine's architecture even to a 32-bit process under
            // WOW64. The cast keeps the raw Windows number, so a value with no named member still
            // comes through.
            GetNativeSystemInfo(out SYSTEM_INFO systemInfo);
            return (DkmProcessorArchitecture)systemInfo.wProcessorArchitecture;
        }

        public static void GetThreadContextHelper(Int32 instanceKey, UIntPtr hThread, int contextFlags, byte[] context)
        {
            // The length passed is the caller's array length; for an x64 record that is
            // CONTEXT_SIZE, 1232 bytes.
            uint Status = UtilGetContext(instanceKey, hThread, contextFlags, context, (uint)context.Length);
            if (Status != 0)
            {
                // A nonzero status is treated as a Win32 error code.
                throw new Win32Exception((int)Status, "RTSS Debugger: GetContext: UtilGetContext failed");
            }
        }

        public static DkmUnwoundRegister[] GetAvxRegistersHelper(DkmThread thread)
        {
            RtxThreadDataItem threadDataItem = RtxThreadDataItem.GetInstance(thread);
            // This is one flat read: register i occupies bytes i × 32 through i × 32 + 31, so YMM2
            // is bytes 64 to 95 and gets id 254.
            byte[] buffer = new byte[AVX_REGISTER_COUNT * AVX_REGISTER_SIZE];

            // The thread's data item supplies both the instance key and the thread handle.
            uint Status = UtilGetAvxRegisters(threadDataItem.BdmProcess.InstanceKey, threadDataItem.hThread, buffer, (uint)buffer.Length);
            if (Status != 0)
            {
                throw new Win32Exception((int)Status, "RTSS Debugger: GetExtendedRegisters: UtilGetAvxRegisters failed");
            }

            DkmUnwoundRegister[] registers = new DkmUnwoundRegister[AVX_REGISTER_COUNT];
            for (int i = 0; i < AVX_REGISTER_COUNT; i++)
            {
                // Each register needs a fresh array because ReadOnlyCollection wraps the list it
                // is given rather than copying it.
                byte[] value = new byte[AVX_REGISTER_SIZE];
                Buffer.BlockCopy(buffer, i * AVX_REGISTER_SIZE, value, 0, AVX_REGISTER_SIZE);
                registers[i] = DkmUnwoundRegister.Create(CV_AMD64_YMM0 + i, new ReadOnlyCollection<byte>(value));
            }
            return registers;
        }

        // RtBaseDmUtil.dll

        [DllImport(UtilDll)]
        public static extern UInt32 UtilInit([MarshalAs(UnmanagedType.U1)] bool startSubsystem);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilPlatformDetach();

        [DllImport(UtilDll)]
        public static extern UInt32 UtilCheckDebuggerVersion(UInt32 versionCurrent, UInt32 versionMinimum, ref UInt32 componentVersion);

        /// <summary>
        /// CharSet.Ansi sends appName and cmdLine in the system ANSI code page, so characters that
        /// code page cannot represent are not passed through.
        /// </summary>
        [DllImport(UtilDll, CharSet = CharSet.Ansi)]
        public static extern UInt32 UtilCreateDebuggedProcess(string appName,
                                                              string cmdLine,
                                                              UInt32 creationFlags,
                                                              UInt32 consolePid,
                                                              UInt64 affinityMask,
                                                              UInt32 priority,
                                                              UInt32 options,
                                                              UInt64 virCacheMax,
                                                              UInt64 priTimeMax,
                                                              ref UTIL_DEBUG_EVENT debugEvent);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilDebugActiveProcess(UInt32 processId, ref UTIL_DEBUG_EVENT debugEvent);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilDebugActiveProcessStop(Int32 instanceKey, UInt32 processId);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilWaitForDebugEvent(Int32 instanceKey, UInt32 milliseconds, ref UTIL_DEBUG_EVENT debugEvent);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilContinueDebugEvent(Int32 instanceKey, UInt32 processId, UInt32 threadId, UInt32 continueStatus);

        /// <summary>
        /// The array is handed over as a pointer, and nothing here ties length to buffer.Length, so
        /// the caller must keep length within the array; bytesRead reports how many bytes arrived.
        /// </summary>
        [DllImport(UtilDll)]
        public static extern UInt32 UtilReadMemory(Int32 instanceKey, UIntPtr hProcess, UInt64 address, UInt32 length,
                                                   [Out] byte[] buffer, ref UInt32 bytesRead);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilReadMemoryPointer(Int32 instanceKey, UIntPtr hProcess, UInt64 address, ref UInt64 pointer);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilWriteMemory(Int32 instanceKey, UIntPtr hProcess, UInt64 address, UInt32 length, byte[] data);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilEnableInstructionBreakpoint(Int32 instanceKey, UIntPtr hProcess, UInt64 address);

        /// <summary>
        /// The caller supplies the byte to put back, so it has to be the one read at address before
        /// UtilEnableInstructionBreakpoint ran.
        /// </summary>
        [DllImport(UtilDll)]
        public static extern UInt32 UtilRestoreOriginalInstruction(Int32 instanceKey, UIntPtr hProcess, UInt64 address, byte instruction);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilEnableSingleStep(Int32 instanceKey, UIntPtr hThread);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilClearSingleStep(Int32 instanceKey, UIntPtr hThread);

        /// <summary>
        /// U1 marshals refocus as one byte; without it the bool would go as a four-byte Win32 BOOL,
        /// as with UtilInit's startSubsystem.
        /// </summary>
        [DllImport(UtilDll)]
        public static extern UInt32 UtilRewindRip(Int32 instanceKey, UIntPtr hThread, [MarshalAs(UnmanagedType.U1)] bool refocus);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilResetRip(Int32 instanceKey, UIntPtr hProcess, UIntPtr hThread, [MarshalAs(UnmanagedType.U1)] bool refocus);

        /// <summary>
        /// Private: reached only through GetThreadContextHelper, which adds the status check.
        /// </summary>
        [DllImport(UtilDll)]
        private static extern UInt32 UtilGetContext(Int32 instanceKey, UIntPtr hThread, Int32 contextFlags, [Out] byte[] context, UInt32 length);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilSetContext(Int32 instanceKey, UIntPtr hThread, byte[] context, UInt32 length);

        /// <summary>
        /// Private: reached only through GetAvxRegistersHelper, which adds the status check and
        /// splits the buffer.
        /// </summary>
        [DllImport(UtilDll)]
        private static extern UInt32 UtilGetAvxRegisters(Int32 instanceKey, UIntPtr hThread, [Out] byte[] buffer, UInt32 length);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilGetVolatileProperties(Int32 instanceKey, UIntPtr hProcess, UIntPtr hThread,
                                                              ref Int32 priority, ref UInt64 affinityMask);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilGetRtssCpuFeatures(ref DBG_RTSS_CPU_FEATURE features);

        /// <summary>
        /// previousSuspendCount receives the count from before this call; UtilResume reports it the
        /// same way.
        /// </summary>
        [DllImport(UtilDll)]
        public static extern UInt32 UtilSuspend(Int32 instanceKey, UIntPtr hThread, ref UInt32 previousSuspendCount);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilResume(Int32 instanceKey, UIntPtr hThread, ref UInt32 previousSuspendCount);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilTerminateProcess(Int32 instanceKey, UIntPtr hProcess, UInt32 exitCode);

        /// <summary>
        /// Takes a raw pointer rather than an array, so the caller allocates and frees the memory
        /// and passes its size in bytes; bytesWritten is an out parameter and needs no initial
        /// value.
        /// </summary>
        [DllImport(UtilDll)]
        public static extern UInt32 UtilEnumProcess(IntPtr buffer, Int32 length, out Int32 bytesWritten);

        [DllImport(UtilDll)]
        public static extern UInt32 UtilCloseHandle(Int32 instanceKey, UIntPtr handle);
    }
}
