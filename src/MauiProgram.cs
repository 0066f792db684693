/*
 * Builds the MAUI app by setting App as the root and enabling the Community Toolkit, which
 * provides the popup calls used by MainPage. It also registers three font files under short
 * aliases.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Maui;

namespace RalvaNix
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    // Other code refers to the font by the alias "cambria", not by the file name.
                    fonts.AddFont("Cambria-Font-For Android.ttf", "cambria");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });

            return builder.Build();
        }
    }
}
