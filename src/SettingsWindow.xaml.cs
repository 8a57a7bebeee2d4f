/*
 * Edits application settings in a modal dialog. The constructor loads the current values into the
 * controls. Save copies them into read-only properties that the caller reads after a true
 * DialogResult, while the chosen angular unit is written straight into Constants.CalculAngulaire.
 * Exam mode is only available while pedagogical mode is checked. Once exam mode is checked, a
 * click cannot uncheck it: the click handlers put the box back and reveal a password box, and only
 * typing the matching password clears it. Cancel leaves every property at its initializer default.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32; // Nécessaire pour OpenFolderDialog

namespace MiniVectorDraw
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// SHA-256 (hexadécimal) du mot de passe, comparé à celui du texte saisi à chaque
        /// changement ; seule une concordance décoche le mode examen. Le mot de passe lui-même
        /// n'est pas dans le programme.
        /// </summary>
        private const string PassExamModeKey = "31F7A65E315586AC198BD798B6629CE4903D0899476D5741A9F32E2E521B6A66";

        /// <summary>
        /// These are set only by Save, so after a cancel ShowExplorer and ToolTipVisible read true,
        /// the other flags false, and the paths are empty.
        /// </summary>
        public string SelectedPathModels { get; private set; } = "";
        public string SelectedPathImages { get; private set; } = "";
        public bool ShowExplorer { get; private set; } = true;

        public bool EnableInspector { get; private set; }
        public bool ToolTipVisible { get; private set; } = true;
        public bool IsPedagogicalMode { get; private set; }
        public bool IsExamMode { get; private set; }

        public SettingsWindow(string currentModelsPath, string currentImagesPath, bool showExplorer, bool enableInspector, bool isToolTipVisible, string currentAngularUnit, bool isPedagogical, bool isExam)
        {
            InitializeComponent();

            TxtModelPath.Text = currentModelsPath;
            TxtImagesPath.Text = currentImagesPath;
            ChkShowExplorer.IsChecked = showExplorer;
            ChkPedagogicalMode.IsChecked = isPedagogical;
            ChkExamMode.IsChecked = isExam;
            // The exam box can be toggled only while pedagogical mode is on;
            // ChkPedagogicalMode_Click keeps this in step afterwards.
            ChkExamMode.IsEnabled = isPedagogical;

            if (ChkEnableInspector != null)
                ChkEnableInspector.IsChecked = enableInspector;

            if (ChkToolTipVisible != null)
                ChkToolTipVisible.IsChecked = isToolTipVisible;

            if (CboAngularUnit != null)
            {
                // Every item must be a ComboBoxItem with a non-null Tag, or the foreach cast or
                // Tag.ToString() throws. The first item whose Tag text equals currentAngularUnit
                // is selected; if none matches, nothing is selected and Save leaves
                // Constants.CalculAngulaire unchanged.
                foreach (System.Windows.Controls.ComboBoxItem item in CboAngularUnit.Items)
                {
                    if (item.Tag.ToString() == currentAngularUnit)
                    {
                        item.IsSelected = true;
                        break;
                    }
                }
            }
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Utilisation du FolderBrowser moderne de WPF
            var dialog = new OpenFolderDialog
            {
                Title = "Sélectionnez le dossier contenant vos modèles SVG / MVDX"
            };

            // Si un chemin est déjà actif, on l'ouvre par défaut
            if (Directory.Exists(TxtModelPath.Text))
            {
                // Only an existing folder is used as the start point; an empty or stale path
                // leaves the dialog on its own default.
                dialog.InitialDirectory = TxtModelPath.Text;
            }

            // ShowDialog returns bool?, so both false and null keep the current text.
            if (dialog.ShowDialog() == true)
            {
                TxtModelPath.Text = dialog.FolderName;
            }
        }
        /// <summary>
        /// Gestion du Mode Examen (password via le passwordBox).
        /// </summary>
        private void ChkExamMode_Click(object sender, RoutedEventArgs e)
        {
            // L'utilisateur coche la case : on masque le champ password
            if (ChkExamMode.IsChecked == true)
            {
                // Click fires after WPF has toggled the box, so IsChecked already holds the new
                // state; a fresh check hides any open unlock prompt and drops a half-typed
                // password.
                PnlAdminPass.Visibility = Visibility.Collapsed;
                PswExamUnlock.Password = ""; // On nettoie pour les prochains
            }
            // L'utilisateur essaie de dé-cocher la case ? On affiche le champ password !
            else
            {
                // The uncheck is undone at once; setting IsChecked in code raises no Click, so
                // this does not loop. The box stays checked until PswExamUnlock_PasswordChanged
                // sees the matching text.
                ChkExamMode.IsChecked = true;
                PnlAdminPass.Visibility = Visibility.Visible;
                PswExamUnlock.Focus();
            }
        }

        /// <summary>
        /// Same flow as BtnBrowse_Click, applied to the images folder.
        /// </summary>
        private void BtnBrowseImages_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Sélectionnez le dossier contenant vos images"
            };

            if (Directory.Exists(TxtImagesPath.Text))
            {
                dialog.InitialDirectory = TxtImagesPath.Text;
            }

            if (dialog.ShowDialog() == true)
            {
                TxtImagesPath.Text = dialog.FolderName;
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            SelectedPathModels = TxtModelPath.Text;
            SelectedPathImages = TxtImagesPath.Text;
            ShowExplorer = ChkShowExplorer.IsChecked == true;
            if (ChkEnableInspector != null)
            {
                EnableInspector = ChkEnableInspector.IsChecked == true;
            }

            if (ChkToolTipVisible != null)
            {
                ToolTipVisible = ChkToolTipVisible.IsChecked == true;
            }

            IsPedagogicalMode = ChkPedagogicalMode.IsChecked == true;
            IsExamMode = ChkExamMode.IsChecked == true;// gérée par le pass word

            if (CboAngularUnit.SelectedItem is System.Windows.Controls.ComboBoxItem selectedUnit)
            {
                // Unlike the other settings, the unit goes into the shared static immediately
                // instead of through a property; with no selection it stays as it was.
                Constants.CalculAngulaire = selectedUnit.Tag.ToString();
            }

            DialogResult = true;
            Close();
        }
        private void CboAngularUnit_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { }
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Analyse du code password pour le déverrouillage du MODE Exam
        /// </summary>
        private void PswExamUnlock_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Runs on every keystroke, so the unlock happens as soon as the full text matches,
            // with no separate confirm step.
            if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(PswExamUnlock.Password))) == PassExamModeKey)
            {
                ChkExamMode.IsChecked = false;
                PnlAdminPass.Visibility = Visibility.Collapsed;
                // Clearing raises PasswordChanged again with empty text, which does not match and
                // so does nothing.
                PswExamUnlock.Password = ""; // On nettoie pour les prochains
            }
        }

        /// <summary>
        /// Toute la logique est ici !
        /// Activation du mode examen si le mode pédag est activé ...
        /// </summary>
        private void ChkPedagogicalMode_Click(object sender, RoutedEventArgs e)
        {
            // On lit l'état ACTUEL de la case (cochée ou non)
            if (ChkPedagogicalMode.IsChecked == false && ChkExamMode.IsChecked == true)
            {
                // Unchecking pedagogical mode while exam mode is on is reverted like an exam
                // uncheck and opens the password prompt; after unlocking, the user must click
                // pedagogical mode again to turn it off.
                ChkPedagogicalMode.IsChecked = true;
                PnlAdminPass.Visibility = Visibility.Visible;
                PswExamUnlock.Focus();
                return; // On arrête là
            }

            bool isPedagChecked = ChkPedagogicalMode.IsChecked == true;

            // On rend l'Examen dispo/indispo selon que le pédagogique est coché ou non
            ChkExamMode.IsEnabled = isPedagChecked;

            // Si on décoche le mode pédag, on force la décoche du mode examen
            if (!isPedagChecked)
            {
                // The exam-on case returned above, so the exam box is already off whenever this
                // runs; this keeps it explicitly unchecked.
                ChkExamMode.IsChecked = false;
            }
        }
    }
}
