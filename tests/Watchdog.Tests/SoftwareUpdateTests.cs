using System;
using System.IO;
using Garvifen.Terminal.Watchdog;
using Xunit;

namespace Watchdog.Tests
{
    public class SoftwareUpdateTests
    {
        /// <summary>
        /// A minimal manifest carrying the asm.v1 assemblyIdentity version and the asm.v2
        /// deploymentProvider codebase that the stub reads.
        /// </summary>
        private static string Manifest(string version, string codebase) => $@"<?xml version=""1.0"" encoding=""utf-8""?>
<asmv1:assembly xmlns=""urn:schemas-microsoft-com:asm.v2"" xmlns:asmv1=""urn:schemas-microsoft-com:asm.v1"" manifestVersion=""1.0"">
  <asmv1:assemblyIdentity name=""Watchdog.application"" version=""{version}"" />
  <deployment install=""true"">
    <deploymentProvider codebase=""{codebase}"" />
  </deployment>
</asmv1:assembly>";

        [Fact]
        public void NewerManifestIsInstalledOnce()
        {
            var folder = Path.GetDirectoryName(typeof(SoftwareUpdate).Assembly.Location);
            var local = Path.Combine(folder, "Watchdog.application");
            var published = Path.Combine(folder, "published.application");
            // A file URI as the codebase lets WebClient fetch the published manifest without a
            // server.
            File.WriteAllText(published, Manifest("1.0.0.1", new Uri(published).AbsoluteUri));
            File.WriteAllText(local, Manifest("1.0.0.0", new Uri(published).AbsoluteUri));
            try
            {
                Assert.True(new SoftwareUpdate().UpdateApplication(out var hasUpdate));
                Assert.True(hasUpdate);
                Assert.Contains(@"version=""1.0.0.1""", File.ReadAllText(local));

                Assert.True(new SoftwareUpdate().UpdateApplication(out hasUpdate));
                Assert.False(hasUpdate);
            }
            finally
            {
                File.Delete(local);
                File.Delete(published);
            }
        }
    }
}
