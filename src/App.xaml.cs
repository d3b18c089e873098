/*
 * Starts the app and opens a single window titled StarLink whose content is the app shell.
 */
namespace StarLink
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            return new Window(new AppShell()) { Title = "StarLink" };
        }
    }
}
