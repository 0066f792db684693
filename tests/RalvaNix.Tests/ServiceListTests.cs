/*
 * Exercises a district's partner list and the review and report popups opened from it, on a phone
 * connected to the test backend. Open taps the search bar and then a district name, which returns
 * the ServiceList screen. A review needs a logged-in user, a star choice and some text, and a
 * second review by the same user is refused. A report needs a title and a description, and it
 * carries the chosen proof file's name and size to the backend, which the test checks through the
 * backend's output.
 */
using Xunit;

namespace RalvaNix.Tests;

public class ServiceListTests
{
    static string Open(PhoneHost.Phone phone, string district)
    {
        phone.Do("tap SEARCH FOR CITIES...");
        return phone.Do("tap " + district);
    }

    [Fact]
    public void DistrictListsItsPartnersWhateverTheCase()
    {
        using var phone = Backend.Phone(out _);
        var screen = Open(phone, "Jaipur");

        Assert.StartsWith("ServiceList", screen);
        Assert.Contains("\"Partners in Jaipur\"", screen);
        // The address with lowercase "jaipur" is still listed, so the district match ignores case.
        foreach (var text in new[] { "\"Ravi Kumar\"", "\"Malviya Nagar, Jaipur\"", "\"LMV\"", "\"9810000001\"", "\"Sunil Yadav\"", "\"Vaishali Nagar, jaipur\"", "\"Anil Mehta\"" })
            Assert.Contains(text, screen);
        Assert.DoesNotContain("Imran Khan", screen);
        // Splitting yields one more piece than there are matches: three partners, each with rating
        // 0 and a Review button.
        Assert.Equal(3, screen.Split("\"Rating: 0\"").Length - 1);
        Assert.Equal(3, screen.Split("[Review]").Length - 1);
    }

    [Fact]
    public void ReviewIsSubmittedAndShowsInRatingAndContributions()
    {
        using var phone = Backend.Phone(out _, "Asha", "9876543210", 1);
        Open(phone, "Nagpur");
        var screen = phone.Do("tap Review");
        Assert.StartsWith("ReviewPopup", screen);
        Assert.Contains("\"Imran\"", screen);
        Assert.Contains("<imran.png>", screen);
        Assert.Contains("\"Sitabuldi, Nagpur\"", screen);

        phone.Do("tap Star4");
        phone.Do("type ExperienceEditor Polite driver");
        Assert.Contains("Review submitted successfully!", phone.Do("tap Submit Review"));
        screen = phone.Do("answer OK");
        Assert.StartsWith("ServiceList", screen);
        // After this single 4-star review, the partner's rating reads 4.
        Assert.Contains("\"Rating: 4\"", screen);

        // Two backs leave the partner list and the search page, which brings back the header's
        // ProfileInitial.
        phone.Do("back");
        phone.Do("back");
        phone.Do("tap ProfileInitial");
        Assert.Contains("\"Polite driver\"", phone.Do("tap Contribution"));
    }

    [Fact]
    public void ReviewNeedsLoginStarsAndTextAndIsRefusedTwice()
    {
        using var phone = Backend.Phone(out _);
        Open(phone, "Kanpur");
        phone.Do("tap Review");
        // Without a login, Review opens a popup that ✖ closes back to the list; the next tap shows
        // UserLogin.
        Assert.StartsWith("ServiceList", phone.Do("tap ✖"));
        Assert.StartsWith("UserLogin", phone.Do("tap Review"));
        // After logging in from that prompt, the review popup opens directly.
        var screen = Backend.LogIn(phone, "9876543210");
        Assert.StartsWith("ReviewPopup", screen);

        Assert.Contains("Please select a rating.", phone.Do("tap Submit Review"));
        phone.Do("answer OK");
        // Choosing Star3 fills three of the stars.
        Assert.Equal(3, phone.Do("tap Star3").Split("star_filled").Length - 1);
        Assert.Contains("Please share your experience.", phone.Do("tap Submit Review"));
        phone.Do("answer OK");
        phone.Do("tap Quick service");
        phone.Do("tap Safe vehicle");
        // Tapping the quick chips adds them to the editor; tapping Quick service again does not
        // add a second copy.
        Assert.Contains("ExperienceEditor: [Quick service, Safe vehicle]", phone.Do("tap Quick service"));
        Assert.Contains("Review submitted successfully!", phone.Do("tap Submit Review"));
        Assert.Contains("\"A\"", phone.Do("answer OK"));

        phone.Do("tap Review");
        phone.Do("tap Star1");
        phone.Do("type ExperienceEditor Again");
        Assert.Contains("You have already submitted a review.", phone.Do("tap Submit Review"));
        // After the refusal the popup stays open.
        Assert.StartsWith("ReviewPopup", phone.Do("answer OK"));
    }

    [Fact]
    public void ReportNeedsTitleAndDescriptionAndSendsTheProof()
    {
        var proof = Path.Combine(Path.GetTempPath(), "ralvanix-proof.jpg");
        // 1234 zero bytes give a known size that can be matched in the backend's output.
        File.WriteAllBytes(proof, new byte[1234]);
        using var phone = Backend.Phone(out _);
        Open(phone, "Delhi");
        phone.Do("tap Report");
        Assert.StartsWith("ReportPopup", Backend.LogIn(phone, "9812345678"));

        phone.Do("type TitleEntry Overcharged");
        Assert.Contains("Please fill out all fields.", phone.Do("tap Submit Report"));
        phone.Do("answer OK");
        phone.Do("type DescriptionEditor Asked double the fare");
        Assert.StartsWith("File picker: Select proof document", phone.Do("tap Browse"));
        // Passing the path answers the file picker, and the popup shows only the file's name.
        Assert.Contains("\"ralvanix-proof.jpg\"", phone.Do(proof));
        Assert.Contains("Report submitted successfully!", phone.Do("tap Submit Report"));
        Assert.StartsWith("ServiceList", phone.Do("answer OK"));
        // UserId 3 is the account for 9812345678, the same one that LoginTests checks.
        Assert.Contains("UserId = 3, PartnerId = 4, Title = Overcharged, Message = Asked double the fare, ReportedBy = User, FileName = ralvanix-proof.jpg, FileSize = 1234", Backend.Output());
    }
}
