/*
 * Checks the on-disk stores against a fresh temp folder per test, deleted with its contents in
 * Dispose: DeviceIdentity creates an id once, reuses it and replaces an invalid one, and
 * AppSettings saves over an older file and loads defaults from broken JSON.
 */
using GalleRa.Core.Identity;
using GalleRa.Core.Storage;

namespace GalleRa.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("galleRa-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void DeviceIdentity_CreatesOnceReusesAndReplacesCorrupt()
    {
        var identity = new DeviceIdentity(_dir);
        var id = identity.Ensure(out var created);
        Assert.True(created);
        Assert.True(DeviceIdentity.IsValid(id));
        Assert.Equal(id, identity.Ensure(out created));
        Assert.False(created);

        // An invalid id in device_id makes Ensure report created and overwrite the file with the
        // new id.
        File.WriteAllText(Path.Combine(_dir, "device_id"), "bozuk");
        var fresh = identity.Ensure(out created);
        Assert.True(created);
        Assert.NotEqual(id, fresh);
        Assert.Equal(fresh, File.ReadAllText(Path.Combine(_dir, "device_id")));
    }

    [Fact]
    public void AppSettings_RoundTripsAndCorruptLoadsDefaults()
    {
        // The sub folder does not exist yet, so Save must create it, and the second save must
        // replace the first.
        var path = Path.Combine(_dir, "sub", "settings.json");
        new AppSettings { SelectedServer = "fra-1", Language = "tr", LastConnection = new() { Region = "eu-central-1" } }.Save(path);
        new AppSettings { SelectedServer = "ist-1", Language = "tr", LastConnection = new() { Region = "eu-central-1" } }.Save(path);
        var loaded = AppSettings.Load(path);
        Assert.Equal(("ist-1", "tr", "eu-central-1"), (loaded.SelectedServer, loaded.Language, loaded.LastConnection?.Region));

        File.WriteAllText(path, "{bozuk");
        Assert.Null(AppSettings.Load(path).SelectedServer);
    }
}
