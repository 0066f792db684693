/*
 * Walks the login popup on a phone connected to the test backend: an existing user logging in,
 * refused inputs, a new number signing up, and failures after the backend has stopped. Backend.Otp
 * reads the code issued for a number, so the tests type the real OTP. After each path the login
 * keys in Preferences are checked, and the signup is also checked against the users list from the
 * HTTP API.
 */
using System.Net.Http.Json;
using Xunit;

namespace RalvaNix.Tests;

public class LoginTests
{
    [Fact]
    public void ExistingUserLogsInWithTheSentOtp()
    {
        using var phone = Backend.Phone(out _);
        phone.Do("tap ProfileIcon");
        var screen = Backend.LogIn(phone, "9812345678");

        Assert.StartsWith("MainPage", screen);
        Assert.Contains("\"N\" (tap)", screen);
        Assert.True(Preferences.Get("LoggedIn", false));
        Assert.Equal("9812345678", Preferences.Get("Phone", ""));
        Assert.Equal("Neha", Preferences.Get("UserName", ""));
        Assert.Equal("Nagpur", Preferences.Get("Location", ""));
        // All stored values come from the backend's record for 9812345678.
        Assert.Equal(3, Preferences.Get("UserId", 0));
    }

    [Fact]
    public void ShortNumberInactiveUserAndWrongOtpAreRefused()
    {
        using var phone = Backend.Phone(out _);
        phone.Do("tap ProfileIcon");
        phone.Do("type PhoneEntry 987654321");
        Assert.Contains("Enter valid 10-digit number", phone.Do("tap Send OTP"));
        // Each alert is answered before the next input so the popup takes typing again.
        phone.Do("answer OK");

        phone.Do("type PhoneEntry 9876500000");
        Assert.Contains("Invalid Status, contact admin", phone.Do("tap Send OTP"));
        // An inactive number is refused before any OTP is sent, so the number never appears in the
        // backend's output.
        Assert.DoesNotContain("9876500000", Backend.Output());
        phone.Do("answer OK");

        phone.Do("type PhoneEntry 9876543210");
        phone.Do("tap Send OTP");
        phone.Do("type OtpEntry 12345");
        Assert.Contains("Enter 6-digit OTP", phone.Do("tap Verify OTP"));
        phone.Do("answer OK");
        // The wrong code is chosen to differ from the real one, so it cannot match by chance.
        var wrong = Backend.Otp("9876543210") == "000000" ? "111111" : "000000";
        phone.Do("type OtpEntry " + wrong);
        Assert.Contains("Alert: Invalid OTP", phone.Do("tap Verify OTP"));
        Assert.False(Preferences.ContainsKey("LoggedIn"));
    }

    [Fact]
    public async Task NewNumberSignsUpAndIsStored()
    {
        using var phone = Backend.Phone(out _);
        phone.Do("tap ProfileIcon");
        phone.Do("type PhoneEntry 9000000777");
        phone.Do("tap Send OTP");
        phone.Do("type OtpEntry " + Backend.Otp("9000000777"));
        // A verified number with no account opens the name form instead of logging in.
        Assert.Contains("NameEntry", phone.Do("tap Verify OTP"));
        phone.Do("type NameEntry ravi");
        // A name alone is refused; both name and location are needed.
        Assert.Contains("Please enter name & location", phone.Do("tap Submit"));
        phone.Do("answer OK");
        phone.Do("type LocationEntry Pune");
        Assert.Contains("Account Created Successfully!", phone.Do("tap Submit"));
        Assert.Contains("\"R\" (tap)", phone.Do("answer OK"));

        using var http = new HttpClient();
        var users = await http.GetFromJsonAsync<UserList>($"{Backend.Url}/api/Users/GetUsers");
        var user = Assert.Single(users!.Data, u => u.MobileNo == "9000000777");
        // The new account is stored as Active with the typed name and location.
        Assert.Equal(("ravi", "Pune", "Active"), (user.UserName, user.Location, user.IsStatus));
        Assert.Equal(user.UserId, Preferences.Get("UserId", 0));
        Assert.Equal("Pune", Preferences.Get("Location", ""));
    }

    [Fact]
    public void OfflineSignUpAndSendOtpShowAnAlert()
    {
        using var phone = Backend.Phone(out _);
        // A separate backend is started and the app is pointed at it through RALVANIX_API_URL, so
        // that this one alone can be killed partway through.
        Environment.SetEnvironmentVariable("RALVANIX_API_URL", Backend.Start(out var backend));
        phone.Do("tap ProfileIcon");
        phone.Do("type PhoneEntry 9000000888");
        phone.Do("tap Send OTP");
        phone.Do("type OtpEntry " + Backend.Otp("9000000888"));
        phone.Do("tap Verify OTP");
        phone.Do("type NameEntry ravi");
        phone.Do("type LocationEntry Pune");
        // It is killed after the OTP is verified, so Submit is the first call that fails.
        backend.Kill();
        backend.WaitForExit();
        Assert.Contains("OTP Validation Failed", phone.Do("tap Submit"));
        phone.Do("answer OK");

        // ✖ closes the popup; reopening it and sending an OTP fails too because the backend is
        // still gone.
        phone.Do("tap ✖");
        phone.Do("tap ProfileIcon");
        phone.Do("type PhoneEntry 9000000888");
        Assert.Contains("Failed to send OTP", phone.Do("tap Send OTP"));
        Assert.False(Preferences.ContainsKey("LoggedIn"));
    }

    /// <summary>
    /// These records match the JSON shape returned by GetUsers: a Data array of user objects.
    /// </summary>
    record UserList(List<User> Data);
    record User(int UserId, string UserName, string MobileNo, string Location, string IsStatus);
}
