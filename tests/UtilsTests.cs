/*
 * Checks three lookups in Utils: the site address for each server choice, the release-notes page
 * for a watch name, and the icon name for a device name.
 */
using GUI;
using Xunit;

public class UtilsTests
{
    [Theory]
    [InlineData(SettingsData.ServerEnum.Nightly, "http://Nightly-ui.movescount.com")]
    [InlineData(SettingsData.ServerEnum.Partner, "http://Partner-ui.movescount.com")]
    [InlineData(SettingsData.ServerEnum.Testing, "http://Test-ui.movescount.com")]
    [InlineData(SettingsData.ServerEnum.Preprod, "http://preprod.movescount.com")]
    [InlineData(SettingsData.ServerEnum.Localhost, "http://localhost")]
    [InlineData(SettingsData.ServerEnum.ExternalTest, "http://Exttest-ui.movescount.com")]
    [InlineData(SettingsData.ServerEnum.Development, "http://Dev-ui.movescount.com")]
    [InlineData(SettingsData.ServerEnum.Production, "http://www.movescount.com")]
    public void SiteAddressForEachServer(SettingsData.ServerEnum server, string url)
    {
        Assert.Equal(url, Utils.GetMovescountUrl(server));
    }

    [Fact]
    public void ReleaseNotesByWatchName()
    {
        // The spaces in the watch name are dropped to build the file name, so "Welvivia Ambit2 S"
        // becomes WelviviaAmbit2S.
        Assert.Equal("http://releasenotes.example/release_notes/WelviviaAmbit2S_ReleaseNotes.html", Utils.GetReleaseNotesUrl("Welvivia Ambit2 S"));
        Assert.Equal("http://releasenotes.example/release_notes/Moveslink2_ReleaseNotes.html", Utils.GetReleaseNotesUrl("Moveslink2"));
        // The lookup is case-sensitive, so the lower-case name gets no page and returns null.
        Assert.Null(Utils.GetReleaseNotesUrl("welvivia ambit"));
    }

    [Fact]
    public void DeviceImageByNamePrefix()
    {
        // The icon is chosen by name prefix, so an Ambit2 S gets the Ambit icon.
        Assert.Equal("IconAmbit", Utils.GetDeviceImage("Welvivia Ambit2 S"));
        Assert.Equal("IconGpsPod", Utils.GetDeviceImage("Welvivia GPS Track POD"));
        Assert.Null(Utils.GetDeviceImage("Kailash"));
    }
}
