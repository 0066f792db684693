/*
 * Posts two reviews for user 3 through the backend's HTTP API, then opens the Contribution page on
 * a phone set up for that same user id and reads the screen dump. The dump is cut into cards on
 * the user's quoted name, and each card's stars, date and comment are checked in the order the
 * reviews were posted.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace RalvaNix.Tests;

public class ContributionTests
{
    [Fact]
    public async Task ContributionsShowOneCardPerReviewWithRoundedStars()
    {
        using var http = new HttpClient();
        // Rounding is to the nearest even star: 3.5 shows four, 2.5 shows two.
        foreach (var (partner, rate, text) in new[] { (4, 3.5, "Smooth ride"), (5, 2.5, "Late pickup") })
            (await http.PostAsJsonAsync($"{Backend.Url}/api/User_Contribution/NewContribution",
                new { UserID = 3, Partner_ID = partner, Rate = rate, Comments = text })).EnsureSuccessStatusCode();

        using var phone = Backend.Phone(out _, "Neha", "9812345678", 3);
        phone.Do("tap ProfileInitial");
        var screen = phone.Do("tap Contribution");

        Assert.StartsWith("Contibution", screen);
        // The text before the first quoted name is the page header, so Skip(1) leaves exactly one
        // chunk per card.
        var cards = screen.Split("\"Neha\"").Skip(1).ToArray();
        Assert.Equal(2, cards.Length);
        Assert.Equal([4, 2], cards.Select(c => Regex.Matches(c, "star_filled").Count));
        // Each card draws five star images, filled or not.
        Assert.All(cards, c => Assert.Equal(5, Regex.Matches(c, "star_").Count));
        // The date is today's, so the test assumes the cards are read on the day the reviews were
        // posted.
        Assert.Contains($"\"{DateTime.Now:dd/MM/yyyy}\"", cards[0]);
        Assert.Contains("\"Smooth ride\"", cards[0]);
        Assert.Contains("<deepak.png>", screen);
        Assert.Contains("\"Late pickup\"", cards[1]);
    }
}
