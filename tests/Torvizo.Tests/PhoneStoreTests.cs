using Torvizo.Phone;

namespace Torvizo.Tests;

public class PhoneStoreTests
{
    [Fact]
    public void AddedDeviceAuthenticatesOnlyWithItsOwnToken()
    {
        using var tmp = new TempDir();
        var store = new PhoneStore(tmp.Path);
        var (dev, token) = store.AddDevice("Pixel", "Pixel 8");
        var (_, other) = store.AddDevice("Galaxy", "S24");

        Assert.Equal(dev.Id, store.Authenticate(token)?.Id);
        Assert.NotEqual(dev.Id, store.Authenticate(other)?.Id);
        Assert.Null(store.Authenticate(""));
        Assert.Null(store.Authenticate("not-a-token"));
    }

    [Fact]
    public void SameNameGetsNumberedFolder_AndEverythingIsReadBackAndRemoved()
    {
        using var tmp = new TempDir();
        var store = new PhoneStore(tmp.Path);
        var (first, _) = store.AddDevice("Pixel", "Pixel 8");
        var (second, _) = store.AddDevice("pixel", "Pixel 7");
        store.SaveSettings(new PhoneSettings { Enabled = true });
        Assert.Equal("Pixel", first.FolderName);
        Assert.Equal("pixel (2)", second.FolderName);

        var reopened = new PhoneStore(tmp.Path);
        Assert.True(reopened.Settings.Enabled);
        Assert.Equal(["Pixel", "pixel (2)"], reopened.Devices.Select(d => d.FolderName));

        reopened.RemoveDevice(first.Id);
        Assert.Equal([second.Id], new PhoneStore(tmp.Path).Devices.Select(d => d.Id));
    }
}
