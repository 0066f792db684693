/*
 * Lists districts fetched from a backend, narrows them as the user types, and opens a service list
 * for the chosen one. Each time the page appears, LoadDistrictsAsync downloads the partner
 * records, keeps the distinct, non-blank district names in sorted order in AllDistricts, and calls
 * FilterDistricts. Typing updates SearchText, whose setter reruns FilterDistricts to rebuild the
 * bound Districts collection. A clicked button or NavigateCommand pushes a ServiceList page for
 * that district.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using RalvaNix.Services;

namespace RalvaNix
{
    public partial class SearchPage : ContentPage, INotifyPropertyChanged
    {
        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Assigning the same text again skips both notification and refiltering.
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged();
                    FilterDistricts();
                }
            }
        }

        public ObservableCollection<string> Districts { get; set; } = new();
        /// <summary>
        /// Holds the full list, which each load replaces and FilterDistricts reads. It is empty
        /// until the first load finishes, so text typed before then matches nothing.
        /// </summary>
        private List<string> AllDistricts = new();
        public ICommand NavigateCommand { get; }

        public SearchPage()
        {
            InitializeComponent();
            BindingContext = this;
            NavigateCommand = new Command<string>(OnDistrictTapped);
        }

        private async void DistrictButton_Clicked(object sender, EventArgs e)
        {
            if (sender is Button btn && !string.IsNullOrWhiteSpace(btn.Text))
            {
                var district = btn.Text;
                await Navigation.PushAsync(new ServiceList(district));
            }
        }

        private async void OnDistrictTapped(string districtName)
        {
            if (!string.IsNullOrWhiteSpace(districtName))
            {
                await Navigation.PushAsync(new ServiceList(districtName));
            }
        }



        /// <summary>
        /// Runs on every appearance, including the return from a ServiceList page, so the districts
        /// are fetched again each time.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await LoadDistrictsAsync();
        }

        private async Task LoadDistrictsAsync()
        {
            try
            {
                LoadingSpinner.IsVisible = true;
                LoadingSpinner.IsRunning = true;

                using var client = new HttpClient();
                var url = BackendAddress.Of("https://api.partners-backend.example/api/PartnersAddress/GetallPartnersPincode");
                var response = await client.GetStringAsync(url);

                using var json = JsonDocument.Parse(response);
                // A missing "data" or "district" property throws and is handled by the catch. Null
                // or blank names are dropped, duplicates are removed by exact case-sensitive
                // match, and the rest are sorted.
                var districtList = json.RootElement.GetProperty("data")
                    .EnumerateArray()
                    .Select(d => d.GetProperty("district").GetString())
                    .Where(d => !string.IsNullOrWhiteSpace(d))
                    .Distinct()
                    .OrderBy(d => d)
                    .ToList();

                AllDistricts = districtList;
                FilterDistricts();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Failed to load districts: " + ex.Message, "OK");
            }
            finally
            {
                // The spinner is stopped here so it ends both after a successful load and after
                // the alert.
                LoadingSpinner.IsRunning = false;
                LoadingSpinner.IsVisible = false;
            }
        }

        private void FilterDistricts()
        {
            // Matches substrings case-insensitively: with SearchText "field", both "Northfield"
            // and "FIELDSIDE" are kept. Blank text shows every district.
            var filtered = string.IsNullOrWhiteSpace(SearchText)
                ? AllDistricts
                : AllDistricts.Where(d =>
                    d.Contains(SearchText, StringComparison.OrdinalIgnoreCase)).ToList();

            // The same collection is cleared and refilled, so the binding stays attached to one
            // instance.
            Districts.Clear();
            foreach (var d in filtered)
                Districts.Add(d);
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // Entry edits go through the property, so notification and filtering happen in one
            // place.
            SearchText = e.NewTextValue;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
