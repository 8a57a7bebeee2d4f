/*
 * Shows the splash window, waits two seconds, then opens the main window and closes the splash.
 */
using System.Windows;

namespace MiniVectorDraw
{
    public partial class App : Application
    {
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            var splash = new SplashWindow();
            splash.Show();

            // Effet visuel 2 secondes pour fade in/out "fond de page"
            await System.Threading.Tasks.Task.Delay(2000);

            var mainWin = new MainWindow();
            // Le splash, créé en premier, était devenu la fenêtre principale : la fenêtre d'édition prend sa place
            this.MainWindow = mainWin;
            mainWin.Show();

            splash.Close();
        }
    }

}
