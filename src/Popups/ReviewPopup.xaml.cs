/*
 * Lets a signed-in user rate and review one partner. The constructor stores the partner id and
 * starts a profile fetch that fills the name, image and location labels. Star and tag taps set the
 * shared rating field and extend the experience editor. Submit checks the user id, rating and
 * text, posts a JSON contribution, and closes the popup on success.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using RalvaNix.Services;

namespace RalvaNix.Popups
{
    public partial class ReviewPopup : Popup
    {
        private int _partnerId;
        /// <summary>
        /// Zero means no star chosen yet, and submit refuses to send in that state.
        /// </summary>
        private int rating = 0;

        public ReviewPopup(int partnerId)
        {
            InitializeComponent();
            _partnerId = partnerId;
            // Because the method is async void, the constructor returns before the fetch finishes,
            // and any failure is swallowed, leaving the labels unchanged.
            LoadPartnerProfile();
        }

        //// ⭐ STAR
        void OnStarTapped(object sender, TappedEventArgs e)
        {
            // The tap parameter must be the star's number, since int.Parse throws on any
            // non-numeric value.
            rating = int.Parse(e.Parameter.ToString());
            UpdateStars();
        }

        //// ⭐ STAR UI
        void UpdateStars()
        {
            var stars = new List<Image>
            {
                Star1, Star2, Star3, Star4, Star5
            };

            for (int i = 0; i < stars.Count; i++)
            {
                // Stars whose index is below the rating are filled, so a rating of 3 fills Star1
                // to Star3 and leaves Star4 and Star5 empty.
                stars[i].Source = i < rating ? "star_filled.png" : "star_empty.png";
            }
        }

        void OnTagTapped(object sender, TappedEventArgs e)
        {
            string text = e.Parameter.ToString();

            // The substring check skips tags already present, including a tag found inside other
            // text. For example, "Friendly" plus a tap on "Fast" becomes "Friendly, Fast".
            if (ExperienceEditor.Text?.Contains(text) != true)
            {
                ExperienceEditor.Text =
                    string.IsNullOrWhiteSpace(ExperienceEditor.Text)
                    ? text
                    : $"{ExperienceEditor.Text}, {text}";
            }
        }

        //// 👤 LOAD PROFILE
        async void LoadPartnerProfile()
        {
            try
            {
                using HttpClient client = new();

                string url = BackendAddress.Of($"https://partner-backend.example/api/Partners/profile/{_partnerId}");

                var response = await client.GetFromJsonAsync<PartnerProfileApiResponse>(url);

                if (response?.success == true && response.data != null)
                {
                    var data = response.data;

                    PartnerNameLabel.Text = data.firstName ?? "";
                    ProfileImage.Source = data.imageName;

                    // A null area or district becomes an empty piece, which leaves a bare comma in
                    // the label.
                    LocationLabel.Text = data.area + ", " + data.district;                   

                }
            }
            catch (Exception)
            {
            }
        }

        //// 🚪 CLOSE 
        void Onclosed(object sender, EventArgs e) => Close();

        //// 📤 SUBMIT REVIEW
        async void OnSubmitReview(object sender, EventArgs e)
        {
            // The default of 0 covers a missing stored id and is treated as not signed in.
            int userId = Preferences.Get("UserId", 0);

            if (userId == 0)
            {
                await Application.Current.MainPage.DisplayAlert("Error", "User ID not found!", "OK");
                return;
            }

            if (rating == 0)
            {
                await Application.Current.MainPage.DisplayAlert("Alert", "Please select a rating.", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(ExperienceEditor.Text))
            {
                await Application.Current.MainPage.DisplayAlert("Alert", "Please share your experience.", "OK");
                return;
            }

            // With default serializer options, these property names become the JSON keys exactly
            // as written.
            var requestData = new
            {
                Contribution_ID = 0,
                UserID = userId,
                Partner_ID = _partnerId,
                type_of_contribution = 1,
                Rate = rating,
                Comments = ExperienceEditor.Text.Trim(),
                status = "User",
                User = "User"
            };

            string json = JsonSerializer.Serialize(requestData);

            var content = new StringContent(json, Encoding.UTF8, "application/json");

            string api = BackendAddress.Of("https://partner-backend.example/api/User_Contribution/NewContribution");

            try
            {
                using HttpClient client = new();

                var response = await client.PostAsync(api, content);

                if (response.IsSuccessStatusCode)
                {
                    await Application.Current.MainPage.DisplayAlert("Success", "Review submitted successfully!", "OK");
                    Close();
                }
                else
                {
                    // Any non-success status is reported as a duplicate review, and the popup
                    // stays open.
                    await Application.Current.MainPage.DisplayAlert("Error", "You have already submitted a review.", "OK");
                }
            }
            catch (Exception ex)
            {
                // Network and request errors are shown by their message, and the popup stays open
                // so the user can retry.
                await Application.Current.MainPage.DisplayAlert("Error", ex.Message, "OK");
            }
        }
    }
}
