/*
 * Declares the app's shell, whose layout is loaded from its markup.
 */
namespace StarLink
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
