/*
 * Drives the home page header, where the profile area shows either a generic icon or the
 * uppercased first letter of the stored user name, based on values in Preferences. Tapping the
 * profile while logged out opens a login popup. When logged in, the tap toggles a fading dropdown
 * whose options open profile or contribution popups or log out. Logout clears the stored keys and
 * then replaces the app's main page with a new AppShell. ApplyHeaderState reruns after login and
 * logout to bring the header back in line with Preferences.
 */
using RalvaNix.Popups;
using RalvaNix.Services;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Storage;

namespace RalvaNix
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
            // Sync the header on construction so that a stored login shows the initial straight
            // away.
            ApplyHeaderState();
        }

        // ── In-place header state update ────────────────────────────────────
        // Only swaps the avatar/icon — never touches Content or re-sets
        // BindingContext.
        private void ApplyHeaderState()
        {
            bool loggedIn = Preferences.Get("LoggedIn", false);
            if (loggedIn)
            {
                string userName = Preferences.Get("UserName", "");
                ProfileIcon.IsVisible    = false;
                ProfileInitial.IsVisible = true;
                // For example, "maria" gives "M". An empty name gives "?", which also avoids the
                // exception that [..1] throws on an empty string.
                ProfileInitial.Text      = userName.Length > 0
                                            ? userName[..1].ToUpper() : "?";
            }
            else
            {
                ProfileInitial.IsVisible = false;
                ProfileIcon.IsVisible    = true;
            }

            // Any open dropdown is closed whenever the header is refreshed.
            DropdownMenu.IsVisible = false;
        }

        private async void OnSearchTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SearchPage());
        }

        private async void OnLocationclicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SearchPage());
        }

        private async void OnProfileClicked(object sender, TappedEventArgs e)
        {
            if (!Preferences.Get("LoggedIn", false))
            {
                var popup  = new UserLogin(0);
                // The result is cast with "as", so a dismissed popup or a non-string result
                // becomes null. Only a result starting with "success" refreshes the header.
                var result = await this.ShowPopupAsync(popup) as string;
                if (result != null && result.StartsWith("success"))
                {
                    // Update header in-place — no Content or BindingContext reset
                    ApplyHeaderState();
                }
                // Returning here means a tap made while logged out never opens the dropdown.
                return;
            }

            if (!DropdownMenu.IsVisible)
            {
                // Opacity is set to 0 before the menu is shown, so the fade starts from invisible
                // and does not flash at full opacity.
                DropdownMenu.Opacity   = 0;
                DropdownMenu.IsVisible = true;
                await DropdownMenu.FadeTo(1, 200, Easing.SinInOut);
            }
            else
            {
                await DropdownMenu.FadeTo(0, 150, Easing.SinInOut);
                // The menu is hidden only after the fade-out finishes, so the animation stays
                // visible.
                DropdownMenu.IsVisible = false;
            }
        }

        private void OnProfileOptionClicked(object sender, EventArgs e)
        {
            // The menu closes without animation before the popup opens.
            DropdownMenu.IsVisible = false;
            this.ShowPopup(new Profile());
        }

        private async void OnContributionOptionClicked(object sender, EventArgs e)
        {
            DropdownMenu.IsVisible = false;
            var popup = new Contibution();
            await this.ShowPopupAsync(popup);
        }

        private async void OnLogoutOptionClicked(object sender, EventArgs e)
        {
            DropdownMenu.IsVisible = false;
            bool answer = await Microsoft.Maui.Controls.Application.Current.MainPage
                .DisplayAlert("Logout", "Are you sure you want to logout?", "Yes", "Cancel");
            if (answer)
            {
                // Once LoggedIn is removed it reads as false, so ApplyHeaderState shows the icon
                // again.
                Preferences.Remove("LoggedIn");
                Preferences.Remove("Phone");
                Preferences.Remove("UserName");
                Preferences.Remove("Location");
                HeaderService.Logout(ProfileInitial, ProfileIcon);
                ApplyHeaderState();
                await Microsoft.Maui.Controls.Application.Current.MainPage
                    .DisplayAlert("Logout", "You are logged out!", "OK");
                // Reset to a fresh shell, with a fresh MainPage, after logout
                Microsoft.Maui.Controls.Application.Current.MainPage = new AppShell();
            }
        }

        public async void OnLogoClicked(object sender, EventArgs e)
        {
            // This pushes another MainPage instance onto the navigation stack rather than popping
            // back to an existing one.
            await Navigation.PushAsync(new MainPage());
        }
    }
}
