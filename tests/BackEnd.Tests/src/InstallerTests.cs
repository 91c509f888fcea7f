/*
 * Checks that the installer finds the performance counter installer in the messaging assembly and
 * none in the storage assembly. It then runs the installer exe in its own process over a wildcard
 * of assemblies, requiring exit code 0 and reporting standard error on failure.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using WelteLio.Installer;
using WelteLio.Messaging;
using Xunit;

namespace BackEnd.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallerFindsTheQueueCountersByMaskAndInstallsThem()
        {
            Assert.IsType<PerformanceCountersInstaller>(new AzureInstaller("WelteLio.Messaging.dll").Installers.Single());
            Assert.Empty(new AzureInstaller("WelteLio.Storage.dll").Installers);

            // the exe, as it is run: Mono keeps the category it creates in its own process
            var exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "WelteLio.Installer.exe");
            // Standard error is read to its end before WaitForExit, so the child cannot block on a
            // full pipe.
            using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" WelteLio.*.dll") { UseShellExecute = false, RedirectStandardError = true }))
            {
                var errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // The captured error output becomes the assertion message.
                Assert.True(process.ExitCode == 0, errors);
            }
        }
    }
}
