using System.Diagnostics;
using System.Linq;
using WelteLio.Installer;
using WelteLio.Messaging;
using Xunit;

namespace BackEnd.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallerFindsTheQueueCountersByMaskAndCreatesThem()
        {
            var installer = new AzureInstaller("WelteLio.Messaging.dll");

            Assert.IsType<PerformanceCountersInstaller>(installer.Installers.Single());
            installer.Install();
            Assert.True(PerformanceCounterCategory.Exists(PerformanceCountersInstaller.Category));
            Assert.Empty(new AzureInstaller("WelteLio.Storage.dll").Installers);
        }
    }
}
