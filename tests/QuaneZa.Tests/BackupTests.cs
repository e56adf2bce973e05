using QuaneZa.Services;
using Xunit;

namespace QuaneZa.Tests;

public class BackupTests
{
    /// <summary>
    /// Tagged copies left by restores must not outrank a new backup: cleanup keeps the newest by
    /// time in the local and the external folder.
    /// </summary>
    [Fact]
    public void CreateBackup_keeps_the_new_copy_when_older_tagged_copies_fill_the_retention()
    {
        var service = BackupService.Instance;
        var external = Path.Combine(TestSetup.Root, "external-backups");
        Directory.CreateDirectory(service.BackupDirectory);
        Directory.CreateDirectory(external);
        for (var i = 0; i < service.RetentionCount; i++)
            foreach (var folder in new[] { service.BackupDirectory, external })
            {
                var old = Path.Combine(folder, $"QUANEZA_prerestore_20000101_0000000{i:00}.db");
                File.WriteAllText(old, string.Empty);
                File.SetLastWriteTimeUtc(old, new DateTime(2000, 1, 1, 0, 0, i, DateTimeKind.Utc));
            }

        service.ExternalDirectory = external;
        try
        {
            var item = service.CreateBackup();
            Assert.True(File.Exists(item.FilePath));
            Assert.True(File.Exists(Path.Combine(external, item.FileName)));
        }
        finally { service.ExternalDirectory = string.Empty; }
    }
}
