/*
 * Remplaçant (stub) de la bibliothèque AutoUpdater.NET, dont le paquet n'est pas disponible ici.
 * Seul le membre appelé par l'application existe : AutoUpdater.Start(url).
 * En tâche de fond, il télécharge le flux XML (<item><version>…</version><url>…</url>…</item>),
 * compare <version> à la version de l'assembly d'entrée et, si le flux est plus récent, demande à
 * l'utilisateur (sur le thread UI) s'il veut la télécharger, puis ouvre <url> avec le shell.
 * Les erreurs réseau ou de format sont silencieuses. La variable d'environnement
 * MINIVECTORDRAW_UPDATE_URL, si elle est définie, remplace l'adresse du flux.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public static void Start(string appCastUrl)
        {
            string? envUrl = Environment.GetEnvironmentVariable("MINIVECTORDRAW_UPDATE_URL");
            if (!string.IsNullOrWhiteSpace(envUrl)) appCastUrl = envUrl;

            // Start est appelé sur le thread UI : on garde son Dispatcher pour poser la question.
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Version current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);

            Task.Run(async () =>
            {
                string? downloadUrl = await CheckAsync(appCastUrl, current);
                if (downloadUrl == null) return;
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        if (MessageBox.Show("Une nouvelle version de MiniVectorDraw est disponible.\n\nVoulez-vous la télécharger maintenant ?",
                                "Mise à jour disponible", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                        {
                            Process.Start(new ProcessStartInfo(downloadUrl) { UseShellExecute = true });
                        }
                    }
                    catch { }
                });
            });
        }

        /// <summary>
        /// Télécharge le flux et renvoie l'adresse de la version plus récente, ou null (y compris
        /// quand le serveur est injoignable ou le flux illisible).
        /// </summary>
        internal static async Task<string?> CheckAsync(string appCastUrl, Version current)
        {
            try
            {
                return FindUpdate(await client.GetStringAsync(appCastUrl), current);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Renvoie le contenu de &lt;url&gt; quand &lt;version&gt; du flux est plus récente que
        /// current, sinon null (flux illisible compris).
        /// </summary>
        internal static string? FindUpdate(string appCastXml, Version current)
        {
            try
            {
                XElement? item = XDocument.Parse(appCastXml).Root?.DescendantsAndSelf("item").FirstOrDefault();
                string? url = item?.Element("url")?.Value.Trim();
                if (!Version.TryParse(item?.Element("version")?.Value.Trim(), out Version? latest) || string.IsNullOrEmpty(url)) return null;
                return latest > current ? url : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
