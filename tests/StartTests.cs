using System;
using RennoLix.RtBaseDm;
using Microsoft.VisualStudio.Debugger;
using Xunit;

namespace RtBaseDm.Tests
{
    public class StartTests
    {
        [Fact]
        public void ResumeCreatesProcess()
        {
            StandInHost.Clear();
            var bdm = new BdmInterfaces();
            var request = new Microsoft.VisualStudio.Debugger.Start.DkmProcessLaunchRequest(new Microsoft.VisualStudio.Debugger.DefaultPort.DkmTransportConnection(), "sample.rtss", null, "");
            DkmProcess process = bdm.ResumeDebuggedProcess(request, Guid.NewGuid());
            Assert.True(StandInHost.WaitFor("load complete"), string.Join("\n", StandInHost.Entries()));
            Console.WriteLine(string.Join("\n", StandInHost.Entries()));
        }
    }
}
