/*
 * Checks that the Localization resource has an entry for every string key the code under src asks
 * for, in each of its two languages.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

public class LocalizationTests
{
    [Fact]
    public void EveryLanguageHasEveryKeyThatTheCodeAsksFor()
    {
        // Climbs four folders up from the test's output folder to reach src, so the test depends
        // on where the build puts its binaries.
        string src = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src");
        // Keys are found by scanning for GetString calls with a literal argument, so the three
        // TRANSFER_FAILED keys are added by hand because the pattern cannot see them.
        var keys = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "GetString\\(\"(\\w+)\"\\)").Cast<Match>())
            .Select(m => m.Groups[1].Value)
            .Concat(new[] { "TRANSFER_FAILED_1", "TRANSFER_FAILED_2", "TRANSFER_FAILED_3" })
            .Distinct().ToList();

        var document = new XmlDocument();
        document.LoadXml(GUI.Properties.Resources.Localization);
        var languages = document.SelectNodes("/Languages/Language").Cast<XmlElement>().ToList();

        Assert.Equal(new[] { "English", "Deutsch" }, languages.Select(l => l.GetAttribute("name")));
        // This guards against the scan finding nothing, for example when the path to src is wrong,
        // which would make the loop below pass trivially.
        Assert.True(keys.Count > 80);
        foreach (XmlElement language in languages)
        {
            // language[k] is the first child element named k, so a key counts as missing when a
            // language has no element of that name.
            Assert.DoesNotContain(keys, k => language[k] == null);
        }
    }
}
