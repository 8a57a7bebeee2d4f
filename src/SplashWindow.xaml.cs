/*
 * Builds the startup splash. It shows the assembly version, adding a short commit suffix when the
 * informational version carries one, and then checks the built-in validity date against today. An
 * expired validity shows an error box and shuts the application down. Within the last fifteen days
 * the status turns orange and shows the remaining day count; otherwise it is green.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace MiniVectorDraw
{
    public partial class SplashWindow : Window
    {
        private readonly DateTime DateDeValidite = new DateTime(2026, 06, 30);

        public SplashWindow()
        {
            InitializeComponent();

            // Chargement de la version
            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;
            // A null Version leaves every part empty and gives "v.."; version 1.4.2 gives
            // "v1.4.2".
            string versionLabel = $"v{version?.Major}.{version?.Minor}.{version?.Build}";

            // LECTURE DE L'INFORMATIONAL VERSION POUR LE COMMIT ID
            var infoAttribute = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (infoAttribute != null && !string.IsNullOrEmpty(infoAttribute.InformationalVersion))
            {
                string infoVer = infoAttribute.InformationalVersion;

                // Si MinVer a injecté un '+SHA', on le parse et on le raccourcit à 7 chars
                if (infoVer.Contains("+"))
                {
                    // Takes the text after the first '+'. For "1.4.2+0123456789" this is
                    // "0123456789", cut to "0123456", giving "v1.4.2 (0123456)".
                    string commitId = infoVer.Split('+')[1];
                    if (commitId.Length > 7)
                    {
                        commitId = commitId.Substring(0, 7);
                    }
                    versionLabel += $" ({commitId})";
                }
            }

            TxtVersion.Text = versionLabel;

            // Runs inside the constructor, so an expired validity can shut the application down
            // before the splash is ever shown.
            VerifierValidite();
        }

        private void VerifierValidite()
        {
            var today = DateTime.Now.Date;
            TimeSpan timeLeft = DateDeValidite.Date - today;
            // Both sides are midnight dates, so Days is a whole count: 0 on the last valid day
            // (still valid, orange, "Reste 0 jours") and -1 the day after (expired).
            int joursRestants = timeLeft.Days;

            // Rendre le contact accessible en permanence
            TxtContact.Visibility = Visibility.Visible;

            if (joursRestants < 0)
            {
                TxtStatus.Text = "LICENCE EXPIRÉE";
                TxtStatus.Foreground = System.Windows.Media.Brushes.Red;
                MessageBox.Show("Délai de validité dépassé !\nContactez contact@minivectordraw.example pour renouveler.", "Sécurité", MessageBoxButton.OK, MessageBoxImage.Error);
                // MessageBox.Show blocks, so shutdown is requested only after the user dismisses
                // the error.
                Application.Current.Shutdown();
            }
            else if (joursRestants <= 15)
            {
                TxtStatus.Text = $"Valide jusqu'au : {DateDeValidite:dd/MM/yyyy} (Reste {joursRestants} jours)";
                TxtStatus.Foreground = System.Windows.Media.Brushes.Orange;
            }
            else
            {
                TxtStatus.Text = $"Valide jusqu'au : {DateDeValidite:dd/MM/yyyy}";
                TxtStatus.Foreground = System.Windows.Media.Brushes.LimeGreen;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute hands the mailto URI to the system's default handler; Handled stops
            // WPF from also trying to navigate.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
