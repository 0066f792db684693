/*
 * The app's Shell, whose content InitializeComponent loads from the paired XAML.
 */
namespace RalvaNix
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
