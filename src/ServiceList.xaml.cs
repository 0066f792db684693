/*
 * Lists the partners of one district and lets a user review or report them. Each time the page
 * appears, it downloads every partner from the backend and keeps those whose District matches the
 * page's district, ignoring case. It then rebuilds the bound Drivers collection from them while a
 * spinner shows. The review and report buttons first make sure the user is logged in, through a
 * login popup when the LoggedIn preference is not set, and then open the matching popup for that
 * row's partner. After a review, the list is downloaded again.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Maui.Views;
using RalvaNix.Popups;
using RalvaNix.Services;

namespace RalvaNix
{
    public partial class ServiceList : ContentPage
    {
        private readonly string _district;

        /// <summary>
        /// The XAML binds to this through BindingContext = this; because the collection is
        /// observable, the list on screen follows each Clear and Add.
        /// </summary>
        public ObservableCollection<Driver> Drivers { get; } = new();

        public ServiceList(string district)
        {
            InitializeComponent();
            _district = district;
            TitleLabel.Text = $"Partners in {district}";
            BindingContext = this;
            HeaderService.UpdateHeader(ProfileInitial, ProfileIcon);
        }

        /// <summary>
        /// The page reloads each time it appears, including when it is shown again after another
        /// page; LoadPartnersAsync catches its own failures.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await LoadPartnersAsync();
        }

        private async Task LoadPartnersAsync()
        {
            try
            {
                LoadingSpinner.IsVisible = true;
                LoadingSpinner.IsRunning = true;

                using var client = new HttpClient();
                // When RALVANIX_API_URL is set, only the path /api/Partners/GetAllPartners is kept
                // and appended to that setting; when it is unset, the address stays as written.
                var url = BackendAddress.Of("https://api.partners-backend.example/api/Partners/GetAllPartners");
                var response = await client.GetStringAsync(url);

                // Case-insensitive matching lets camelCase JSON names such as partnerId fill
                // properties such as PartnerId.
                var result = JsonSerializer.Deserialize<ApiResponse>(response,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // Cleared first so that a reload replaces the rows instead of adding them a second
                // time.
                Drivers.Clear();
                foreach (var d in result.data.Where(d =>
                    string.Equals(d.District, _district, StringComparison.OrdinalIgnoreCase)))
                {
                    // A date that fails to parse leaves createdAt at DateTime.MinValue instead of
                    // failing the whole load.
                    DateTime.TryParse(d.createdAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var createdAt);
                    // A missing Ratings value shows as 0, and LeadCount falls back to
                    // NumberOfLeads, then to 0.
                    Drivers.Add(new Driver
                    {
                        PartnerId = d.PartnerId,
                        Name = d.PartnerName,
                        Rating = d.Ratings ?? 0,
                        Location = $"{d.Area}, {d.District}",
                        ImageName = d.ImageName,
                        LicenseType = d.LicenseType,
                        ContactNumber = d.contactNumber,
                        LeadCount = d.LeadCount ?? d.NumberOfLeads ?? 0,
                        CreatedAt = createdAt
                    });
                }
            }
            catch (Exception ex)
            {
                // A network, JSON or null-data failure ends up here, and any rows added before the
                // failure stay in the list.
                await DisplayAlert("Error", "Failed to load partners: " + ex.Message, "OK");
            }
            finally
            {
                // Runs on success and on failure alike, so the spinner never stays on.
                LoadingSpinner.IsRunning = false;
                LoadingSpinner.IsVisible = false;
            }
        }

        // A logged-out user logs in first; only a "success" result goes on to the partner's popup.
        private async Task<bool> EnsureLoggedIn(Driver partner)
        {
            if (Preferences.Get("LoggedIn", false))
                return true;

            // A popup result that is null or is not a string counts as a failed login.
            var result = await this.ShowPopupAsync(new UserLogin(partner.PartnerId)) as string;
            if (result == null || !result.StartsWith("success"))
                return false;

            HeaderService.UpdateHeader(ProfileInitial, ProfileIcon);
            return true;
        }

        private async void OnReviewClicked(object sender, EventArgs e)
        {
            var partner = (Driver)((Button)sender).BindingContext;
            if (!await EnsureLoggedIn(partner))
                return;

            // Awaited, so the reload below runs only after the review popup has closed.
            await this.ShowPopupAsync(new ReviewPopup(partner.PartnerId));
            // Reloaded so the partner's rating includes the new review.
            await LoadPartnersAsync();
        }

        private async void OnReportClicked(object sender, EventArgs e)
        {
            var partner = (Driver)((Button)sender).BindingContext;
            if (!await EnsureLoggedIn(partner))
                return;

            await this.ShowPopupAsync(new ReportPopup(partner.PartnerId));
        }
    }
}
