/*
 * Checks that the registration source names the component class, its assembly, both identifiers
 * and exactly the interfaces the class implements, and that the built registration file exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RennoLix.RtBaseDm;
using Xunit;

namespace RtBaseDm.Tests
{
    // Job 16: the registration through which the debugger finds the component.
    public class RegistrationTests
    {
        [Fact]
        public void RegistrationNamesTheComponentItsClassAndEveryInterface()
        {
            // Climbs four folders from the test output directory to reach the src folder.
            string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src");
            Assert.True(File.Exists(Path.Combine(src, "bin", "Debug", "net48", "RtBaseDm.vsdconfig")));

            XNamespace ns = "http://schemas.microsoft.com/vstudio/vsdconfig/2008";
            XDocument config = XDocument.Load(Path.Combine(src, "RtBaseDm.vsdconfigxml"));
            // Resolves a GUID name through the DefineGuid entries; Single fails the test if the
            // name is defined zero times or more than once.
            Func<string, Guid> guid = name => Guid.Parse(config.Root.Elements(ns + "DefineGuid").Single(d => (string)d.Attribute("Name") == name).Attribute("Value").Value);
            XElement component = config.Root.Element(ns + "ManagedComponent");
            Assert.Equal(RtxConfigData.RtComponentIdGuid, guid((string)component.Attribute("ComponentId")));
            Assert.Equal("RtBaseDm", (string)component.Attribute("AssemblyName"));

            XElement type = component.Element(ns + "Class");
            Assert.Equal(typeof(BdmInterfaces).FullName, (string)type.Attribute("Name"));
            Assert.Equal(RtxConfigData.RtBaseDmIdGuid, guid((string)type.Descendants(ns + "BaseDebugMonitorId").Single().Attribute("RequiredValue")));
            // Both name lists are sorted, so order does not matter, but an interface missing on
            // either side or listed twice fails the comparison.
            Assert.Equal(typeof(BdmInterfaces).GetInterfaces().Select(i => i.Name).OrderBy(n => n),
                         type.Descendants(ns + "Interface").Select(i => (string)i.Attribute("Name")).OrderBy(n => n));
        }
    }
}
