/*
 * Drives the app's shell header on a simulated phone: the start screen with and without a stored
 * login, the profile popup, logout and the logo button. LoggedIn writes the login keys to
 * Preferences before Start, so the first screen already shows the stored name's initial. Parallel
 * test runs are turned off for the assembly, which keeps tests that share the static Preferences
 * and Shell.Current from running at once.
 */
using PhoneHost;
using RalvaNix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalvaNix.Tests;

public class HeaderTests
{
    static Phone LoggedIn(out string screen)
    {
        var phone = new Phone();
        // These keys must be in place before Start, because the header is built from them when the
        // app starts.
        Preferences.Set("LoggedIn", true);
        Preferences.Set("UserName", "asha");
        Preferences.Set("Phone", "9876543210");
        Preferences.Set("UserId", 7);
        screen = phone.Start(MauiProgram.CreateMauiApp);
        return phone;
    }

    [Fact]
    public void StartShowsTheIconOrTheStoredInitial()
    {
        using (var phone = new Phone())
        {
            var screen = phone.Start(MauiProgram.CreateMauiApp);
            Assert.StartsWith("MainPage", screen);
            Assert.Contains("<profile_icon.png>", screen);
            Assert.DoesNotContain("[Logout]", screen);
        }
        using (LoggedIn(out var screen))
        {
            // "asha" is shown as the uppercase initial "A", tappable in place of the icon.
            Assert.Contains("\"A\" (tap)", screen);
            Assert.DoesNotContain("<profile_icon.png>", screen);
            Assert.DoesNotContain("[Logout]", screen);
        }
    }

    [Fact]
    public void ProfileShowsInitialNameAndPhone()
    {
        using var phone = LoggedIn(out _);
        Assert.Contains("[Profile]", phone.Do("tap ProfileInitial"));
        var screen = phone.Do("tap Profile");
        Assert.StartsWith("Profile", screen);
        Assert.Contains("\"A\"", screen);
        Assert.Contains("\"asha\"", screen);
        Assert.Contains("\"+91 9876543210\"", screen);
        Assert.DoesNotContain("[Profile]", phone.Do("tap Close"));
    }

    [Fact]
    public void LogoutAsksThenClearsTheUserAndKeepsTheShell()
    {
        using var phone = LoggedIn(out _);
        phone.Do("tap ProfileInitial");
        Assert.Contains("Are you sure you want to logout?", phone.Do("tap Logout"));
        // Cancel keeps the login: the initial is still in the header and the stored name is
        // unchanged.
        Assert.Contains("\"A\" (tap)", phone.Do("answer Cancel"));
        Assert.Equal("asha", Preferences.Get("UserName", ""));

        phone.Do("tap ProfileInitial");
        phone.Do("tap Logout");
        Assert.Contains("You are logged out!", phone.Do("answer Yes"));
        var screen = phone.Do("answer OK");
        Assert.Contains("<profile_icon.png>", screen);
        // Logout removes all five keys, including Location, which LoggedIn never set.
        foreach (var key in new[] { "LoggedIn", "Phone", "UserName", "Location", "UserId" })
            Assert.False(Preferences.ContainsKey(key), key);

        // The fresh shell still pushes pages and shows the popups' alerts.
        Assert.StartsWith("MainPage", phone.Do("tap logo.png"));
        // The logo pushes another MainPage onto the new shell's stack, so it holds two pages.
        Assert.Equal(2, Shell.Current.Navigation.NavigationStack.Count);
        phone.Do("tap ProfileIcon");
        Assert.Contains("Enter valid 10-digit number", phone.Do("tap Send OTP"));
    }

    [Fact]
    public void LogoPushesANewMainPage()
    {
        using var phone = new Phone();
        phone.Start(MauiProgram.CreateMauiApp);
        var first = Shell.Current.CurrentPage;
        Assert.StartsWith("MainPage", phone.Do("tap logo.png"));
        // NotSame shows that a new page instance is pushed rather than the first one being shown
        // again.
        Assert.NotSame(first, Shell.Current.CurrentPage);
        Assert.Equal(2, Shell.Current.Navigation.NavigationStack.Count);
    }
}
