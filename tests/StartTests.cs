/*
 * Checks starting and attaching. A started sample must report its process, its main thread and one
 * module whose PDB identity matches the image. Launch options and arguments must reach the
 * subsystem. Refused options, an unknown process ID and damaged images must fail the start with a
 * message box and no process. Tests that expect failure call BdmInterfaces directly, because
 * Target.Start asserts that loading completes; they clear the shared log first so Expect and Count
 * see only their own entries.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.DefaultPort;
using Microsoft.VisualStudio.Debugger.Symbols;
using Xunit;

namespace RtBaseDm.Tests
{
    // Job 1: start debugging a process.
    public class StartTests
    {
        [Fact]
        public void ResumeCreatesProcessModuleAndMainThread()
        {
            using (Target t = Target.Start())
            {
                Target.Expect("process create " + Target.Sample);
                Target.Expect("message: RtBaseDm: Created RTSS Process ID: " + t.Pid + ". Main Thread ID: " + t.Main.SystemPart.Id + ".");
                Target.Expect("thread create " + t.Main.SystemPart.Id + " main");
                Assert.Equal(DkmProcessorArchitecture.PROCESSOR_ARCHITECTURE_AMD64, t.Process.SystemInformation.ProcessorArchitecture);

                // The main module's PDB identity is the image's RSDS record.
                byte[] file = File.ReadAllBytes(Target.Sample);
                // A CodeView RSDS record holds the signature, then the 16-byte PDB GUID at +4 and
                // the 32-bit age at +20; the first match in the file is used.
                int rsds = Enumerable.Range(0, file.Length - 4).First(i => file[i] == 'R' && file[i + 1] == 'S' && file[i + 2] == 'D' && file[i + 3] == 'S');
                var module = t.Process.GetNativeRuntimeInstance().GetModuleInstances().Single();
                var pdb = (DkmPdbFileId)module.SymbolFileId;
                Assert.Equal(new Guid(file.Skip(rsds + 4).Take(16).ToArray()), pdb.PdbId);
                Assert.Equal(BitConverter.ToUInt32(file, rsds + 20), pdb.Age);
                Assert.Equal("sample.rtss", module.Name);
                // 0x6000 is the same image size that the memory tests use as End.
                Assert.Equal((uint)0x6000, module.Size);
                Assert.NotNull(module.Version);
                Assert.True(module.Flags.HasFlag(DkmModuleFlags.FileBacked));
            }
        }

        [Fact]
        public void LaunchOptionsAndArgumentsReachTheSubsystem()
        {
            using (Target t = Target.Start("/p 20 /a 3 /c 64 /e 2 /l /n", arguments: "one two"))
            {
                // Priority and affinity come straight from /p 20 and /a 3.
                t.Bdm.GetVolatileProperties(t.Main, out int priority, out ulong affinity);
                Assert.Equal(20, priority);
                Assert.Equal(3ul, affinity);
                // The /c and /e values come back multiplied by 1024: 64 becomes 65536 and 2
                // becomes 2048.
                Assert.Equal(0u, Target.StubGetLaunchOptions(t.Pid, out uint options, out ulong virCacheMax, out ulong priTimeMax));
                Assert.Equal(0x3Fu, options);
                Assert.Equal(64ul * 1024, virCacheMax);
                Assert.Equal(2ul * 1024, priTimeMax);
            }
        }

        [Theory]
        [InlineData("/p 300")]
        [InlineData("/a 0")]
        public void RefusedOptionIsReportedAndFailsTheStart(string options)
        {
            StandInHost.Clear();
            var bdm = new RennoLix.RtBaseDm.BdmInterfaces();
            // The start throws and the message box is logged, but no process create entry may
            // appear.
            Assert.Throws<ApplicationException>(() => bdm.ResumeDebuggedProcess(Target.Request(options), Guid.NewGuid()));
            Target.Expect("message box: The RennoLix Real-time process could not be created due to an invalid parameter or option. (error 87)");
            Assert.Equal(0, Target.Count("process create"));
        }

        [Fact]
        public void AttachDebugsADetachedProcess()
        {
            uint pid;
            // Disposing the first target detaches and leaves the process running, so it can be
            // attached again by its ID.
            using (Target first = Target.Start())
                pid = first.Pid;
            using (Target again = Target.Start("/attach " + pid))
            {
                Assert.Equal(pid, again.Pid);
                Target.Expect("module create sample.rtss");
            }
        }

        [Fact]
        public void AttachToAnUnknownProcessIsRefused()
        {
            StandInHost.Clear();
            var bdm = new RennoLix.RtBaseDm.BdmInterfaces();
            // The test takes 99999 as an ID the subsystem does not know, so the attach variant of
            // the message is expected.
            Assert.Throws<ApplicationException>(() => bdm.ResumeDebuggedProcess(Target.Request("/attach 99999"), Guid.NewGuid()));
            Target.Expect("message box: The RennoLix Real-time process could not be attached due to an invalid parameter or option. (error 87)");
        }

        // The byte at ntOffset from the NT header (the file's first byte for -1): Machine at 4, debug directory size at 0xBC.
        [Theory]
        [InlineData("bad MZ", -1, (byte)'X')]
        [InlineData("not x64", 4, 0x4C)]
        [InlineData("debug directory size 29", 0xBC, 29)]
        public void BrokenImageFailsTheStart(string what, int ntOffset, byte value)
        {
            // Each copy is named after its case, so every broken image is a separate file.
            string image = Patched(what, ntOffset, value);
            StandInHost.Clear();
            var bdm = new RennoLix.RtBaseDm.BdmInterfaces();
            Assert.Throws<ApplicationException>(() => bdm.ResumeDebuggedProcess(Target.Request("", image), Guid.NewGuid()));
            Target.Expect("message box: The RennoLix Real-time debugger was unable to debug a process. Debugging will be aborted. (error 31)");
            Assert.Equal(0, Target.Count("process create"));
        }

        [Fact]
        public void ImageWithoutDebugDirectoryHasNoSymbolId()
        {
            using (Target t = Target.Start("", Patched("no debug directory", 0xBC, 0)))
            {
                // Zeroing the low byte of the debug directory size leaves the module without a
                // symbol file ID, logged as no symbols; the copy's file name becomes the module
                // name.
                Target.Expect("module create no debug directory.rtss base 0x140000000 size 0x6000 no symbols");
            }
        }

        // Copies the sample with one byte changed.
        private static string Patched(string name, int ntOffset, byte value)
        {
            byte[] file = File.ReadAllBytes(Target.Sample);
            // Offset 0x3C of a PE file holds the offset of the NT header; an ntOffset of -1 hits
            // the first byte instead, turning MZ into XZ.
            int nt = BitConverter.ToInt32(file, 0x3C);
            file[ntOffset < 0 ? 0 : nt + ntOffset] = value;
            // The copy goes into the test output folder and replaces any earlier copy of the same
            // name.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".rtss");
            File.WriteAllBytes(path, file);
            return path;
        }
    }
}
