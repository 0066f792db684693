/*
 * Fills a popup with the saved user name, its capital initial and a phone number read from
 * Preferences, using defaults when no value is stored, and closes it from a button handler.
 */
using System;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace RalvaNix.Popups
{
    public partial class Profile : Popup
    {
        public Profile()
        {
            // Creates the XAML labels, so it must run before they are set.
            InitializeComponent();

            // Fetch user details from Preferences
            string userName = Preferences.Get("UserName", "Guest");
            string phone = Preferences.Get("Phone", "N/A");

            // Set UI values
            InitialLabel.Text = userName.Substring(0, 1).ToUpper(); // Take first letter
            NameLabel.Text = userName;
            // With no saved phone this shows "+91 N/A".
            PhoneLabel.Text = "+91 " + phone;
        }

        private void OnCloseClicked(object sender, EventArgs e)
        {
            Close(); // Closes the popup
        }
    }
}
