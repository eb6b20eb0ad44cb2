/*
 * Drives one BdmInterfaces component through the calls a debugger makes, in order: launch, resume,
 * wait for the load to complete, read the image's entry point from its headers in target memory,
 * set and clear a breakpoint there, read the first thread's priority and affinity, then detach.
 * Each early exit and the normal end go through PrintLog, which prints the host log and hands its
 * argument back as the exit code.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.DefaultPort;
using Microsoft.VisualStudio.Debugger.Native;
using Microsoft.VisualStudio.Debugger.Start;
using RennoLix.RtBaseDm;

namespace RtBaseDm.Example
{
    /// <summary>Does what the debugger does with the component, and no more. Arguments: [image path] [options string].</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the image is sample.rtss beside the executable; a given path is
            // first made absolute against the current directory.
            string image = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.rtss");
            string options = args.Length > 1 ? args[1] : "";
            var bdm = new BdmInterfaces();
            var request = new DkmProcessLaunchRequest(new DkmTransportConnection(), image, null, options);
            try
            {
                bdm.LaunchDebuggedProcess(request);
            }
            catch (NotImplementedException e)
            {
                // Only NotImplementedException is absorbed here, so the run can still reach
                // resume; any other launch failure ends the program with that exception.
                Console.WriteLine("LaunchDebuggedProcess: the subsystem's service query does not work under Mono (" + e.Message + "); going on with ResumeDebuggedProcess.");
            }

            DkmProcess process;
            try
            {
                process = bdm.ResumeDebuggedProcess(request, Guid.NewGuid());
            }
            catch (Exception e)
            {
                Console.WriteLine("ResumeDebuggedProcess failed: " + e.Message);
                return PrintLog(1);
            }
            // Resume returning is not enough: this waits up to the default 5000 ms for a log entry
            // starting with "load complete" before any module is touched.
            if (!StandInHost.WaitFor("load complete"))
            {
                Console.WriteLine("The load did not complete.");
                return PrintLog(1);
            }

            // The entry point, as the debugger would find it: from the image's headers in target memory.
            DkmNativeRuntimeInstance runtime = process.GetNativeRuntimeInstance();
            ulong imageBase = runtime.GetModuleInstances()[0].BaseAddress;
            byte[] header = new byte[0x40];
            bdm.ReadMemory(process, imageBase, DkmReadMemoryFlags.None, header);
            byte[] entryRva = new byte[4];
            // Offset 0x3C of the DOS header holds the offset of the PE signature, and 0x28 past
            // that is AddressOfEntryPoint (4 bytes of signature, 20 of file header, 16 into the
            // optional header); with that offset at 0x80, the read lands at imageBase + 0xA8.
            bdm.ReadMemory(process, imageBase + BitConverter.ToUInt32(header, 0x3C) + 0x28, DkmReadMemoryFlags.None, entryRva);
            ulong entry = imageBase + BitConverter.ToUInt32(entryRva, 0);

            var address = DkmNativeInstructionAddress.Create(runtime, null, 0, new DkmInstructionAddress.CPUInstruction(entry));
            var breakpoint = DkmRuntimeInstructionBreakpoint.Create(Guid.Empty, null, address, false, null);
            byte[] code = new byte[1];
            // The byte at the entry is read once with the breakpoint enabled and once after
            // disabling, so the two printed values show what each call left in target memory.
            bdm.EnableRuntimeBreakpoint(breakpoint);
            bdm.ReadMemory(process, entry, DkmReadMemoryFlags.None, code);
            Console.WriteLine("Breakpoint at entry point 0x{0:X}: byte 0x{1:X2}", entry, code[0]);
            bdm.DisableRuntimeBreakpoint(breakpoint);
            bdm.ReadMemory(process, entry, DkmReadMemoryFlags.None, code);
            Console.WriteLine("Breakpoint cleared: original byte 0x{0:X2}", code[0]);

            DkmThread mainThread = process.GetSystemThreads()[0];
            bdm.GetVolatileProperties(mainThread, out int priority, out ulong affinity);
            Console.WriteLine("Main thread {0}: priority {1}, affinity 0x{2:X}", mainThread.SystemPart.Id, priority, affinity);

            bdm.Detach(process);
            Console.WriteLine("Detached.");
            return PrintLog(0);
        }

        private static int PrintLog(int exitCode)
        {
            Console.WriteLine();
            Console.WriteLine("What the debugger was told:");
            foreach (string entry in StandInHost.Entries())
                Console.WriteLine("  " + entry);
            return exitCode;
        }
    }
}
