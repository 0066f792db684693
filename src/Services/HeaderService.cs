namespace RalvaNix.Services
{
    public static class HeaderService
    {
        /// <summary>
        /// Update header profile avatar and initial.
        /// </summary>
        public static void UpdateHeader(Label profileInitial, Microsoft.Maui.Controls.Image profileIcon)
        {
            // A null default makes "never signed in" and a stored empty name both fall through to
            // the generic icon.
            string? name = Preferences.Get("UserName", null);

            if (!string.IsNullOrEmpty(name))
            {
                // Only the first UTF-16 char is taken, so a name starting with a surrogate pair
                // shows half a character.
                profileInitial.Text = name.Substring(0, 1).ToUpper();
                profileInitial.IsVisible = true;
                profileIcon.IsVisible = false;
            }
            else
            {
                profileInitial.IsVisible = false;
                profileIcon.IsVisible = true;
            }
        }

        /// <summary>
        /// Clears login info and returns to Anonymous profile state (for pages that support profile logout).
        /// </summary>
        public static void Logout(Label profileInitial, Microsoft.Maui.Controls.Image profileIcon)
        {
            // Removes every key this file's pages read for the signed-in user; a new stored user
            // key must be added here or it survives logout.
            Preferences.Remove("LoggedIn");
            Preferences.Remove("Phone");
            Preferences.Remove("UserName");
            Preferences.Remove("Location");
            Preferences.Remove("UserId");

            // Same visibility state as UpdateHeader with no name, so both paths agree.
            profileInitial.IsVisible = false;
            profileIcon.IsVisible = true;
        }
    }
}
