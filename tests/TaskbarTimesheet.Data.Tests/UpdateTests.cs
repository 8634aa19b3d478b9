/*
 * Checks ShareUpdates, which offers an installer to other machines through a shared folder.
 * Publish records an installer with its version and the publishing machine. Latest reads what is
 * on offer. NewerThan hands back the offered file only when its version is higher than the
 * caller's and the file still matches its recorded hash.
 */
using TaskbarTimesheet.Data.Sync;
using static TaskbarTimesheet.Data.Tests.Temp;

namespace TaskbarTimesheet.Data.Tests;

public sealed class UpdateTests
{
    [Fact]
    public void TheNewestInstallerIsHandedOnWhenItsHashMatches()
    {
        using var temp = new Temp();
        var installer = Path.Combine(temp.Folder, "setup.exe");
        File.WriteAllBytes(installer, [1, 2, 3]);
        var updates = new ShareUpdates(temp.Folder, () => At(9));

        Assert.True(updates.Publish(installer, new Version(1, 2), "PC-A"));

        // Size is the byte count of the three-byte installer.
        Assert.Equal((new Version(1, 2), "PC-A", 3L), (updates.Latest()!.Version, updates.Latest()!.Pc, updates.Latest()!.Size));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(updates.NewerThan(new Version(1, 1))!.File));
        // An equal version is not newer, so nothing is offered.
        Assert.Null(updates.NewerThan(new Version(1, 2)));
    }

    [Fact]
    public void PublishRefusesAVersionNotNewerThanTheOneOnOffer()
    {
        using var temp = new Temp();
        var installer = Path.Combine(temp.Folder, "setup.exe");
        File.WriteAllBytes(installer, [1]);
        var updates = new ShareUpdates(temp.Folder, () => At(9));
        updates.Publish(installer, new Version(2, 0), "PC-A");

        // Publish returns false for the same version and for an older one, and the offer stays
        // with PC-A.
        Assert.False(updates.Publish(installer, new Version(2, 0), "PC-B"));
        Assert.False(updates.Publish(installer, new Version(1, 9), "PC-B"));
        Assert.Equal("PC-A", updates.Latest()!.Pc);
    }

    [Fact]
    public void NewerThanIsNullWhenTheFileDiffersFromItsNote()
    {
        using var temp = new Temp();
        var installer = Path.Combine(temp.Folder, "setup.exe");
        File.WriteAllBytes(installer, [1, 2, 3]);
        var updates = new ShareUpdates(temp.Folder, () => At(9));
        updates.Publish(installer, new Version(1, 2), "PC-A");

        // The offered file is overwritten with other bytes of the same length, so it no longer
        // matches its note.
        File.WriteAllBytes(updates.Latest()!.File, [3, 2, 1]);

        Assert.Null(updates.NewerThan(new Version(1, 0)));
    }
}
