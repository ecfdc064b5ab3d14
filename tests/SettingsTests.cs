/*
 * Tests Settings, which holds users and their devices in a SettingsData and reads and writes
 * Settings.xml in the folder it is given. Each test gets its own new temporary folder, created in
 * the constructor and deleted with its contents in Dispose, so no test sees another's file. The
 * tests cover adding, removing and looking up devices, saving and reading back, and loading older
 * or broken files.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using GUI;
using Xunit;

public class SettingsTests : IDisposable
{
    /// <summary>
    /// The trailing separator is needed because the tests build the file path as _dir +
    /// "Settings.xml".
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;

    public SettingsTests()
    {
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void AddUserDeviceAddsUsersAndDevicesAndReplacesTheKey()
    {
        var settings = new Settings(_dir);
        settings.AddUserDevice("a@example.org", "", "key1", "dev1", "Welvivia Ambit");
        settings.AddUserDevice("a@example.org", "", "key2", "dev2", "Welvivia Ambit2");
        // dev1 is already listed for this e-mail, so it is neither added again nor renamed, but
        // the user's key is still replaced with key2.
        settings.AddUserDevice("a@example.org", "", "key2", "dev1", "Renamed");
        // A new e-mail creates a second user instead of adding to the first.
        settings.AddUserDevice("b@example.org", "", "key3", "dev3", "Welvivia Ambit");

        Assert.Equal(2, settings.Data.Users.Length);
        User a = settings.Data.Users[0];
        Assert.Equal("key2", a.Userkey);
        Assert.Equal(new[] { "dev1", "dev2" }, a.Devices.Select(d => d.Id));
        Assert.Equal("Welvivia Ambit", a.Devices[0].DeviceName);
        Assert.Equal("dev3", settings.Data.Users[1].Devices.Single().Id);
    }

    [Fact]
    public void RemoveUserDeviceKeepsTheUser()
    {
        var settings = new Settings(_dir);
        settings.AddUserDevice("a@example.org", "", "key", "dev1", "Welvivia Ambit");
        settings.RemoveUserDevice("dev1");

        Assert.Empty(settings.Data.Users.Single().Devices);
    }

    [Fact]
    public void GetUserByEmptyOrUnknownId()
    {
        var settings = new Settings(_dir);
        Assert.Null(settings.GetUser(""));

        // With no users, GetUser("") returned null. Once a user exists, an empty id gives that
        // first user, while an unknown id still gives null.
        settings.AddUserDevice("a@example.org", "", "key", "dev1", "Welvivia Ambit");
        Assert.Equal("a@example.org", settings.GetUser("").Email);
        Assert.Equal("a@example.org", settings.GetUser("dev1").Email);
        Assert.Null(settings.GetUser("unknown"));
    }

    [Fact]
    public void UpdateLastSyncDateSetsDateAndNameOfAKnownDevice()
    {
        var settings = new Settings(_dir);
        settings.AddUserDevice("a@example.org", "", "key", "dev1", "Welvivia Ambit");
        // An unknown device id changes nothing, so the known device keeps a null sync date.
        settings.UpdateLastSyncDate("unknown", "Other");
        UserDevice device = settings.Data.Users[0].Devices[0];
        Assert.Null(device.LastSyncDate);

        settings.UpdateLastSyncDate("dev1", "Welvivia Ambit2");
        Assert.NotNull(device.LastSyncDate);
        Assert.Equal("Welvivia Ambit2", device.DeviceName);
    }

    [Fact]
    public void SavedSettingsReadBack()
    {
        var settings = new Settings(_dir);
        settings.Data.Language = "Deutsch";
        settings.Data.Server = SettingsData.ServerEnum.Localhost;
        settings.Data.WindowPosition = new Point(10, 20);
        settings.AddUserDevice("a@example.org", "", "key", "dev1", "Welvivia Ambit");
        settings.Serialize();

        var read = new Settings(_dir);
        Assert.Equal("Deutsch", read.Data.Language);
        Assert.Equal(SettingsData.ServerEnum.Localhost, read.Data.Server);
        Assert.Equal(new Point(10, 20), read.Data.WindowPosition);
        Assert.Equal("dev1", read.GetUser("dev1").Devices.Single().Id);
    }

    [Fact]
    public void ClearUserDevicesSaves()
    {
        var settings = new Settings(_dir);
        settings.AddUserDevice("a@example.org", "", "key", "dev1", "Welvivia Ambit");
        settings.ClearUserDevices();

        // The check reads a new Settings from the same folder, so it only passes if
        // ClearUserDevices writes the file itself without a call to Serialize. The user remains
        // and only the devices go.
        Assert.Empty(new Settings(_dir).Data.Users.Single().Devices);
    }

    [Fact]
    public void AnOlderFileGetsDefaults()
    {
        // The file has only Autostart, so every other setting must keep its default when it is
        // read.
        File.WriteAllText(_dir + "Settings.xml", "<SettingsData><Autostart>false</Autostart></SettingsData>");
        SettingsData data = new Settings(_dir).Data;

        Assert.False(data.Autostart);
        Assert.Equal("English", data.Language);
        Assert.Equal(SettingsData.ServerEnum.Production, data.Server);
        Assert.True(data.SyncTime);
        Assert.True(data.ShowInstructions);
        Assert.Empty(data.Users);
    }

    [Fact]
    public void ACorruptFileLeavesTheDefaults()
    {
        // The XML is cut off, so nothing in it is applied: Autostart stays at its default of true
        // even though the file starts to say false.
        File.WriteAllText(_dir + "Settings.xml", "<SettingsData><Autostart>fal");
        SettingsData data = new Settings(_dir).Data;

        Assert.True(data.Autostart);
        Assert.Equal("English", data.Language);
        Assert.Empty(data.Users);
    }
}
