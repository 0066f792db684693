/*
 * Shows the current user's contributions in a popup. The constructor starts a fire-and-forget load
 * that reads the stored user id and name, fetches JSON from the backend and builds one card per
 * entry in its "data" array. While the load runs, a spinner replaces the cards container, and the
 * finally block always swaps them back. CreateCard builds each card in code: a round avatar, the
 * name, a five-star row, the date and a shaded review box.
 */
using CommunityToolkit.Maui.Views;
using System.Text.Json;
using RalvaNix.Services;

namespace RalvaNix.Popups;

public partial class Contibution : Popup
{
    /// <summary>
    /// Expression-bodied, so the address is recomputed on every read rather than stored.
    /// </summary>
    private static string BaseUrl => BackendAddress.Of("https://backend.example/api/User_Contribution");
    /// <summary>
    /// One client per popup instance, reused for its request.
    /// </summary>
    private readonly HttpClient _httpClient = new();

    public Contibution()
    {
        InitializeComponent();
        // Async void and not awaited, so the constructor returns before any data arrives, and
        // failures surface only through the alert in the catch block.
        LoadContributions();
    }

    
    private async void LoadContributions()
    {
        try
        {
            LoadingSpinner.IsVisible = true;
            LoadingSpinner.IsRunning = true;
            CardsContainer.IsVisible = false;

            // With no stored id, the request still goes out with userId=0.
            int userId = Preferences.Get("UserId", 0);
            string username = Preferences.Get("UserName", "User");

            string url = $"{BaseUrl}/Contribution?userId={userId}";
            var json = await _httpClient.GetStringAsync(url);

            // The root must be an object with a "data" array; otherwise GetProperty or
            // EnumerateArray throws and the catch shows the error.
            var data = JsonDocument.Parse(json).RootElement.GetProperty("data");

            CardsContainer.Children.Clear();

            foreach (var item in data.EnumerateArray())
            {
                int rating = 0;

                // A missing or non-numeric rating leaves zero filled stars; 3.6 rounds to 4.
                if (item.TryGetProperty("ratings", out var ratingsElem) &&
                    ratingsElem.TryGetDouble(out var ratingValue))
                {
                    rating = (int)Math.Round(ratingValue);
                }

                // A missing "reviews" or "imageName" key throws; only a JSON null becomes an empty
                // string.
                string review = item.GetProperty("reviews").GetString() ?? "";
                string imageUrl = item.GetProperty("imageName").GetString() ?? "";

                // The format must match exactly, so a value with fractional seconds or an offset
                // throws. That stops the loop, and the cards added so far remain.
                DateTime date = DateTime.ParseExact(
                    item.GetProperty("createdAt").GetString() ?? "",
                    "yyyy-MM-ddTHH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture
                );

                var card = CreateCard(username, review, imageUrl, rating, date);
                CardsContainer.Children.Add(card);
            }
        }
        catch (Exception ex)
        {
            await Shell.Current.DisplayAlert("Error", ex.Message, "OK");
        }
        finally
        {
            // Runs on success and failure alike, so after an error the container may be shown
            // empty or partially filled.
            LoadingSpinner.IsVisible = false;
            LoadingSpinner.IsRunning = false;
            CardsContainer.IsVisible = true;
        }
    }

    private View CreateCard(string username, string review, string imageUrl, int rating, DateTime date)
    {
        var stars = new HorizontalStackLayout
        {
            Spacing = 5
        };

        // Star i is filled when i ≤ rating. A rating of 4 gives four filled stars and one empty,
        // and anything above 5 fills all five.
        for (int i = 1; i <= 5; i++)
        {
            stars.Children.Add(new Image
            {
                HeightRequest = 18,
                WidthRequest = 18,
                Aspect = Aspect.AspectFit,
                Source = i <= rating ? "star_filled.png" : "star_empty.png"
            });
        }

        var infoLayout = new VerticalStackLayout
        {
            Spacing = 5,
            Children =
        {
            new Label
            {
                Text = username,
                FontFamily = "cambria",
                FontSize = 17,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.Black
            },
            stars,
            new Label
            {
                Text = date.ToString("dd/MM/yyyy"),
                FontSize = 12,
                TextColor = Colors.Gray
            }
        }
        };

        // The info column sits at index 1; the avatar added later defaults to column 0, the Auto
        // column.
        Grid.SetColumn(infoLayout, 1);

        var topLayout = new Grid
        {
            ColumnDefinitions =
        {
            new ColumnDefinition { Width = GridLength.Auto },
            new ColumnDefinition { Width = GridLength.Star }
        },
            ColumnSpacing = 15
        };

        // The ellipse clip, centred at (40,40) with radius 40, matches the 80×80 size, which makes
        // the avatar a circle.
        topLayout.Children.Add(new Image
        {
            HeightRequest = 80,
            WidthRequest = 80,
            Aspect = Aspect.AspectFill,
            Source = imageUrl,
            Clip = new Microsoft.Maui.Controls.Shapes.EllipseGeometry
            {
                Center = new Point(40, 40),
                RadiusX = 40,
                RadiusY = 40
            }
        });

        topLayout.Children.Add(infoLayout);

        var cardFrame = new Frame
        {
            BackgroundColor = Colors.White,
            CornerRadius = 20,
            Padding = 15,
            HasShadow = true
        };

        cardFrame.Content = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
        {
            topLayout,
            new Frame
            {
                BackgroundColor = Color.FromRgb(248, 248, 248),
                CornerRadius = 10,
                HasShadow = false,
                Padding = 12,
                Content = new Label
                {
                    Text = review,
                    FontFamily = "cambria",
                    FontSize = 14,
                    TextColor = Colors.Black
                }
            }
        }
        };

        return cardFrame;
    }

    private void CloseClicked(object sender, EventArgs e)
    {
        Close();
    }
}
