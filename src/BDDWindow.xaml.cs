/*
 * A dialog that uploads a drawing to a web API. On creation it posts the API key to the
 * suggestions endpoint. If the JSON reply parses with Success true, its lists fill the editable
 * combo boxes, which still accept typed values. On send it requires a site, posts a multipart form
 * (key, combo-box texts, keywords, user and assembly name, and the owner's drawing as an SVG file
 * named after its current file), and shows the raw reply. MINIVECTORDRAW_BDD_URL, when set,
 * replaces the base address. One static HttpClient serves both requests for every instance of the window.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

namespace MiniVectorDraw
{
    public partial class BDDWindow : Window
    {
        private static readonly HttpClient client = new HttpClient();

        private static readonly string BASE_URL = Environment.GetEnvironmentVariable("MINIVECTORDRAW_BDD_URL") ?? "https://uploads.example/";
        // La clé API validée sur ton serveur
        private const string API_KEY = "YOUR_API_KEY";

        // Utilisation exclusive du Suggester
        private string ApiUploadUrl => BASE_URL + "api_upload.php";
        /// <summary>
        /// Both endpoints are the base address plus a script name.
        /// </summary>
        private string ApiSuggestionsUrl => BASE_URL + "api_suggestions.php";

        // Read at send time, so the drawing and file name are those of that moment.
        private readonly Func<string?> _getSvg;
        private readonly Func<string> _getFileName;

        public BDDWindow(Func<string?> getSvg, Func<string> getFileName)
        {
            InitializeComponent();
            _getSvg = getSvg;
            _getFileName = getFileName;
            // LoadSuggestions is not awaited, so the constructor returns while the request runs.
            // Its continuations resume on the UI thread, where the combo boxes can be set.
            LoadSuggestions();
        }

        private async void LoadSuggestions()
        {
            try
            {
                TxtStatus.Text = "Chargement des listes...";

                var postData = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "api_key", API_KEY }
                });

                // The HTTP status is not checked. The body is read and parsed either way, and a
                // non-JSON body throws into the catch below.
                var response = await client.PostAsync(ApiSuggestionsUrl, postData);
                string jsonString = await response.Content.ReadAsStringAsync();

                // Case-insensitive matching lets lower-case JSON keys such as success or sites
                // fill these properties.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var data = JsonSerializer.Deserialize<SuggestionsResponse>(jsonString, options);

                // When the reply is null or Success is false, the lists stay empty and the loading
                // message remains.
                if (data != null && data.Success)
                {
                    // On replit les listes déroulantes
                    CbSite.ItemsSource = data.Sites;
                    // A list missing from the reply is null, which leaves that combo box without
                    // items.
                    CbSysteme.ItemsSource = data.Systemes;
                    CbLigne.ItemsSource = data.Lignes;
                    CbZone.ItemsSource = data.Zones;
                    CbMethode.ItemsSource = data.Methodes;
                    CbType.ItemsSource = data.Types;
                    TxtStatus.Text = "";
                }
            }
            catch (Exception)
            {
                // This covers network failures and replies that are not valid JSON.
                TxtStatus.Text = "Erreur chargement listes.";
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the background window, this one really closes.
            this.Close();
        }

        // --- CLASSES DE RÉPONSE ---
        public class SuggestionsResponse
        {
            /// <summary>
            /// These names match the suggestion reply's keys, ignoring case.
            /// </summary>
            public bool Success { get; set; }
            public List<string> Sites { get; set; }
            public List<string> Systemes { get; set; }
            public List<string> Lignes { get; set; }
            public List<string> Zones { get; set; }
            public List<string> Methodes { get; set; }
            public List<string> Types { get; set; }
        }

        private async void BtnEnvoyer_Click(object sender, RoutedEventArgs e)
        {
            // Only the site is required; every other field is sent even when empty.
            if (string.IsNullOrWhiteSpace(CbSite.Text)) { MessageBox.Show("Choisis un site !"); return; }
            // Same content as Save as SVG; nothing exportable means nothing to send.
            string? svg = _getSvg();
            if (svg == null) { MessageBox.Show("Rien à exporter (Canvas vide ou éléments filtrés)."); return; }

            try
            {
                TxtStatus.Text = "Upload en cours...";
                // Disabling the button blocks a second upload while this one is awaited. The
                // finally block re-enables it.
                BtnEnvoyer.IsEnabled = false;

                // --- PRÉPARATION DU FICHIER SVG ---
                // The SVG text is sent as its UTF-8 bytes.
                byte[] fileBytes = System.Text.Encoding.UTF8.GetBytes(svg);

                // Disposing the multipart content also disposes every part added to it.
                using (var content = new MultipartFormDataContent())
                {
                    // 1. Clé API
                    content.Add(new StringContent(API_KEY), "api_key");

                    // 2. Métadonnées (Noms exacts attendus par le Suggester)
                    content.Add(new StringContent(CbSite.Text), "site");
                    // Each second argument is the form field name the server reads.
                    content.Add(new StringContent(CbSysteme.Text), "systeme");
                    content.Add(new StringContent(CbLigne.Text), "ligne_iso_app");
                    content.Add(new StringContent(CbZone.Text), "zone");
                    content.Add(new StringContent(CbMethode.Text), "methode");
                    content.Add(new StringContent(CbType.Text), "type_dessin");

                    // 3. Champs spécifiques au Suggester
                    content.Add(new StringContent(TbMotsCles.Text), "mots_cles");
                    // The file name field is the current file's name without extension.
                    content.Add(new StringContent(_getFileName()), "nom_fichier");

                    // 4. Traçabilité
                    content.Add(new StringContent(Environment.UserName), "user_name");
                    // The creator field is the running assembly's simple name.
                    content.Add(new StringContent(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name.ToString()), "creator");
                    content.Add(new StringContent("api_upload.php"), "source");

                    // 5. Le fichier SVG
                    var fileContent = new ByteArrayContent(fileBytes);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/svg+xml");
                    // The third argument sets the file name in the part's Content-Disposition
                    // header.
                    content.Add(fileContent, "fichier_upload", "dessin_temp.svg");

                    // --- ENVOI ---
                    var response = await client.PostAsync(ApiUploadUrl, content);
                    string result = await response.Content.ReadAsStringAsync();

                    // Success is detected by searching the raw text for success true, with or
                    // without a space after the colon. Any other formatting of the reply lands in
                    // the error branch.
                    if (result.Contains("\"success\":true") || result.Contains("\"success\": true"))
                    {
                        MessageBox.Show("FICHIER UPLOADÉ SUR LE DISQUE DU SERVEUR !\n\nRéponse : " + result);
                        // The finally block still runs after Close.
                        this.Close();
                    }
                    else
                    {
                        MessageBox.Show("Erreur serveur :\n" + result);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches connection failures and request timeouts, shown with the
                // exception's message.
                MessageBox.Show("Erreur réseau : " + ex.Message);
            }
            finally
            {
                BtnEnvoyer.IsEnabled = true;
                TxtStatus.Text = "";
            }
        }
    }
}
