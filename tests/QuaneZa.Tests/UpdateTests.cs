/*
 * Tests UpdateService on its updates folder: which files are listed as packages, in what order and
 * with what version, and that a path that resolves outside the folder is refused before launch.
 */
using QuaneZa.Models;
using QuaneZa.Services;
using Xunit;

namespace QuaneZa.Tests;

public class UpdateTests
{
    [Fact]
    public void Packages_are_the_folders_installers_newest_first_with_their_version()
    {
        var updates = UpdateService.Instance.UpdatesDirectory;
        Directory.CreateDirectory(updates);
        var older = Path.Combine(updates, "old-setup.msi");
        var newer = Path.Combine(updates, "new-setup.exe");
        // A text file has no version resource, so this package's Version is empty.
        File.WriteAllText(older, "not a PE file");
        // A .txt file is not listed as a package.
        File.WriteAllText(Path.Combine(updates, "notes.txt"), "not a package");
        // A managed assembly carries a version resource, as an installer does.
        File.Copy(typeof(UpdateService).Assembly.Location, newer, overwrite: true);
        // Setting this file a day back makes the copied assembly the newest by write time.
        File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddDays(-1));

        var packages = UpdateService.Instance.GetPackages();

        Assert.Equal(["new-setup.exe", "old-setup.msi"], packages.Select(p => p.FileName));
        Assert.False(string.IsNullOrEmpty(packages[0].Version));
        Assert.Equal(string.Empty, packages[1].Version);
    }

    [Fact]
    public void A_file_outside_the_updates_folder_is_refused()
    {
        // The path starts in the folder but leads out of it.
        var outside = Path.Combine(UpdateService.Instance.UpdatesDirectory, "..", "elsewhere-setup.exe");
        Directory.CreateDirectory(UpdateService.Instance.UpdatesDirectory);
        // The file exists, so the refusal comes from where it lies, not from a missing file.
        File.WriteAllText(outside, "x");

        Assert.False(UpdateService.Instance.PrepareAndLaunch(new UpdatePackageInfo { FilePath = outside }, out var error));
        Assert.Equal("UPDATE_NOT_IN_FOLDER", error);
    }
}
