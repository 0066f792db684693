/*
 * Checks the district search page, opened from the search bar or the Location button. Districts
 * pulls the tappable quoted names out of the screen dump. The list must come sorted and without
 * duplicates, and typing filters it by a case-insensitive substring.
 */
using Xunit;

namespace RalvaNix.Tests;

public class SearchTests
{
    /// <summary>
    /// Keeps trimmed lines such as "Nagpur" (tap) and returns the text between the first pair of
    /// quotes.
    /// </summary>
    static string[] Districts(string screen) =>
        screen.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith('"') && l.EndsWith("(tap)"))
            .Select(l => l.Split('"')[1]).ToArray();

    [Fact]
    public void SearchBarListsTheDistrictsAndTypingFiltersThem()
    {
        using var phone = Backend.Phone(out _);
        var all = Districts(phone.Do("tap SEARCH FOR CITIES..."));
        Assert.Equal(all.Distinct().Order(StringComparer.CurrentCulture), all);
        Assert.Contains("Delhi", all);
        Assert.Single(all, "Nagpur");

        var found = Districts(phone.Do("type SearchEntry pur"));
        Assert.Equal(all.Where(d => d.Contains("pur", StringComparison.OrdinalIgnoreCase)), found);
        Assert.DoesNotContain("Delhi", found);
    }

    [Fact]
    public void FilterIgnoresCaseAndBlankShowsAllAndLocationOpensTheSamePage()
    {
        using var phone = Backend.Phone(out _);
        var all = Districts(phone.Do("tap Location"));
        Assert.Equal(["Kanpur"], Districts(phone.Do("type SearchEntry KANP")));
        // The command types only whitespace, which brings back the full list.
        Assert.Equal(all, Districts(phone.Do("type SearchEntry  ")));
    }

    [Fact]
    public void AFailedLoadSaysWhy()
    {
        using var phone = Backend.Phone(out _);
        // The app is pointed at a loopback address where the load fails; finally restores
        // Backend.Url so later tests still reach the backend.
        Environment.SetEnvironmentVariable("RALVANIX_API_URL", "http://127.0.0.1:9");
        try
        {
            Assert.Contains("Failed to load districts: ", phone.Do("tap SEARCH FOR CITIES..."));
        }
        finally
        {
            Environment.SetEnvironmentVariable("RALVANIX_API_URL", Backend.Url);
        }
    }
}
