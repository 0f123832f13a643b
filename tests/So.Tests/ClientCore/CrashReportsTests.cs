using System.Text.Json;
using So.ClientCore;

namespace So.Tests.ClientCore;

public class CrashReportsTests
{
    [Fact]
    public void PruneOldDeletesReportsOlderThanKeepForWithTheirDumpsAndCountsThem()
    {
        var folder = Path.Combine(Path.GetTempPath(), "so-crash-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            void Report(string id, DateTime created) => File.WriteAllText(Path.Combine(folder, id + ".json"),
                JsonSerializer.Serialize(new CrashReport { Id = id, CreatedUtc = created }));
            // One day beyond KeepFor, so the report sits clear of the boundary while the test
            // runs.
            var old = DateTime.UtcNow - CrashReports.KeepFor - TimeSpan.FromDays(1);
            Report("crash-20200101-000000-aaaaaa", old);
            // The dump shares the old report's id and must be deleted with it. The count is 1 even
            // though two files go, so reports are counted, not files.
            File.WriteAllBytes(Path.Combine(folder, "crash-20200101-000000-aaaaaa.dmp"), [1, 2, 3]);
            Report("crash-20200102-000000-bbbbbb", DateTime.UtcNow - TimeSpan.FromDays(1));

            Assert.Equal(1, CrashReports.PruneOld(folder));

            Assert.Equal(["crash-20200102-000000-bbbbbb.json"],
                Directory.GetFiles(folder).Select(f => Path.GetFileName(f)!).Order().ToArray());
            // A folder that does not exist prunes nothing and returns 0.
            Assert.Equal(0, CrashReports.PruneOld(Path.Combine(folder, "missing")));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
