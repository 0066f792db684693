// Stand-in for CommunityToolkit.Maui, which no package registry here serves: the popup, its display on a
// page and the builder call, with only the members the app calls. The phone stand-in (stubs/PhoneHost)
// shows the popups listed in OpenPopups.
using System.Collections.ObjectModel;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        /// <summary>The popups on screen, the top one last.</summary>
        public static ObservableCollection<Popup> OpenPopups { get; } = new();

        TaskCompletionSource<object?> _result = new();

        public Color Color { get; set; } = Colors.White;
        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

        public void Close(object? result = null)
        {
            if (!OpenPopups.Remove(this)) return;
            Parent = null;
            _result.TrySetResult(result);
        }

        internal Task<object?> Open(Page page)
        {
            _result = new();
            Parent = page;
            OpenPopups.Add(this);
            return _result.Task;
        }
    }

    public static class PopupExtensions
    {
        public static void ShowPopup(this Page page, Popup popup) => popup.Open(page);

        public static Task<object?> ShowPopupAsync(this Page page, Popup popup) => popup.Open(page);
    }
}

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}
