/*
 * Drives the SMART health check and the HTML report from a CSV file named by the SMART_DISKS_CSV
 * environment variable instead of from live disks. One test feeds three disks and checks the
 * warning text and the report cells. The other test points the variable at a missing file. It
 * expects the check to log and return nothing, and the report to throw. Both tests clear the
 * variable in finally, because it is process-wide and later tests would otherwise read it.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Festplattenwarner.Tests
{
    public class SmartReportTests
    {
        [Fact]
        public void HotAndUnhealthyDisksWarnAndEveryDiskIsReported()
        {
            var csv = Path.Combine(TestData.FreshRoot(), "disks.csv");
            // The Samsung row is healthy at 41 of 70 degrees. The WDC row reports Warning and
            // Degraded at 58 of 60 with an empty Wear field. The NVMe row is healthy but at 55
            // degrees.
            File.WriteAllText(csv, "FriendlyName,MediaType,HealthStatus,OperationalStatus,Temperature,TemperatureMax,Wear,PowerOnHours\n"
                + "Samsung SSD 870,SSD,Healthy,OK,41,70,3,1200\n"
                + "WDC <Blue>,HDD,Warning,Degraded,58,60,,40000\n"
                + "Hot NVMe,SSD,Healthy,OK,55,80,1,10\n");
            Environment.SetEnvironmentVariable("SMART_DISKS_CSV", csv);
            try
            {
                var warnings = SmartReportService.CheckHealthWarnings(new Logger(), "de");
                var html = File.ReadAllText(SmartReportService.CreateReport(new Logger()));

                // The three warnings are two for the WDC disk and one for the hot NVMe disk. The
                // Samsung disk gives none.
                Assert.Equal(3, warnings.Count);
                Assert.Equal(2, warnings.Count(w => w.Contains("WDC <Blue>")));
                Assert.Contains(warnings, w => w.Contains("Hot NVMe") && w.Contains("55"));
                // With language "de", every warning starts with the German prefix
                // "SMART/Temperatur:".
                Assert.All(warnings, w => Assert.StartsWith("SMART/Temperatur:", w));
                // The report cells follow the CSV column order and keep the raw values unchanged.
                Assert.Contains("<td>Samsung SSD 870</td><td>SSD</td><td>Healthy</td><td>OK</td><td>41</td><td>70</td><td>3</td><td>1200</td>", html);
                // The angle brackets in the disk name must come out HTML-escaped in the report.
                Assert.Contains("<td>WDC &lt;Blue&gt;</td>", html);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SMART_DISKS_CSV", null);
            }
        }

        [Fact]
        public void UnreadableDisksLogAndGiveNoWarningsButTheReportFails()
        {
            TestData.FreshRoot();
            // The path lies inside a brand-new root, so the file surely does not exist.
            Environment.SetEnvironmentVariable("SMART_DISKS_CSV", Path.Combine(RuntimePaths.Root, "missing.csv"));
            try
            {
                Assert.Empty(SmartReportService.CheckHealthWarnings(new Logger(), "en"));
                // The failure goes to RuntimePaths.LogFile under the fresh root and does not
                // surface as an exception.
                Assert.Contains("smart check failed", File.ReadAllText(RuntimePaths.LogFile));
                Assert.ThrowsAny<Exception>(() => SmartReportService.CreateReport(new Logger()));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SMART_DISKS_CSV", null);
            }
        }
    }
}
