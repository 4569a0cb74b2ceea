/*
 * Tests that ServiceUtil.GetServicePath returns a service's ImagePath registry value with its
 * surrounding quotes removed, and null for a service with no registry key.
 */
using Evritra.Vantage.SetupUtility.Utilities;
using Xunit;

namespace PreloadAddins.Tests
{
    /// <summary>
    /// ServiceUtil.GetServicePath on the service's registry key.
    /// </summary>
    public class ServiceUtilTests
    {
        [Fact]
        public void GetServicePathReadsImagePathWithoutQuotes()
        {
            TestMachine.SetLocalMachineValue(@"SYSTEM\CurrentControlSet\Services\EvritraVantageService", "ImagePath", "\"C:\\Program Files\\Evritra\\Vantage Service.exe\"");

            Assert.Equal(@"C:\Program Files\Evritra\Vantage Service.exe", ServiceUtil.GetServicePath("EvritraVantageService"));
            Assert.Null(ServiceUtil.GetServicePath("NoSuchService"));
        }
    }
}
