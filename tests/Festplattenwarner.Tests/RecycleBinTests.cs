/*
 * Checks that a disk scan measures the recycle bin on the root drive "/" and empties it when
 * automatic emptying on low space is on. The test fills a bin at "/$Recycle.Bin" with nested files
 * and scans once with no thresholds. It then scans again with a demand for 100 percent free space,
 * so the drive counts as low. Afterwards it removes the bin only if the test created it.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Festplattenwarner.Tests
{
    public class RecycleBinTests
    {
        [Fact]
        public void ScanReportsTheBinAndEmptiesItOnLowSpace()
        {
            TestData.FreshRoot();
            var bin = "/$Recycle.Bin";
            // Records whether the bin already existed, so that the finally block deletes only a
            // bin this test made.
            var created = !Directory.Exists(bin);
            Directory.CreateDirectory(Path.Combine(bin, "S-1-5-21", "folder"));
            File.WriteAllBytes(Path.Combine(bin, "S-1-5-21", "$RABC.txt"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(bin, "S-1-5-21", "folder", "inner.bin"), new byte[234]);
            File.WriteAllBytes(Path.Combine(bin, "desktop.ini"), new byte[100]);
            try
            {
                var scanner = new DiskScanner(new Logger());
                var before = scanner.Scan(new AppSettings { MinFreeGB = 0, MinFreePercent = 0 }).Records.Single(r => r.Drive == "/");
                // 1334 is 1000 + 234 + 100, so the nested inner.bin and the top-level desktop.ini
                // both count toward the size.
                Assert.Equal(1334, before.RecycleBinBytes);
                // Two matches the entries $RABC.txt and folder that sit directly inside S-1-5-21.
                Assert.Equal(2, before.RecycleBinItems);

                // Asking for 100 percent free space makes any drive fall short, which sends the
                // scan down the auto-empty path.
                var result = scanner.Scan(new AppSettings { MinFreeGB = 0, MinFreePercent = 100, AutoEmptyRecycleBinOnLowSpace = true });
                var after = result.Records.Single(r => r.Drive == "/");
                Assert.True(result.RecycleBinWasEmptied);
                Assert.Equal(0, after.RecycleBinBytes);
                Assert.Equal(0, after.RecycleBinItems);
                Assert.Empty(Directory.GetFileSystemEntries(bin));
            }
            finally
            {
                if (created)
                {
                    Directory.Delete(bin, true);
                }
            }
        }
    }
}
