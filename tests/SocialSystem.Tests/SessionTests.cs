using System.IO;
using Xunit;

namespace SocialSystem.Tests
{
    // The session starts on spawn, requests cross the loopback, quitting saves and ends it.
    public class SessionTests
    {
        [Fact]
        public void TheHostLoadsThePluginAndATestCharacterConnects()
        {
            string dir = HostRun.NewDir();
            string output = HostRun.Run(dir, "Ann", HostRun.WithFakes(new[] { "Bob" }, ":console socialsystem_fake list", ":quit"));
            Assert.Contains("SocialSystem 2.0.0 loaded.", output);
            Assert.Contains("Bob: connected, status online", HostRun.After(output, ":console socialsystem_fake list"));
            Assert.True(File.Exists(Path.Combine(dir, "BepInEx", "config", "M2Valheim.SocialSystem.cfg")));
        }
    }
}
