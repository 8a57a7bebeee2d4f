/*
 * Modal dialog that edits a colour through four 0–255 sliders for alpha, red, green and blue.
 * Every slider change, whether it comes from dragging, a preset button or the constructor, runs
 * UpdatePreview. UpdatePreview rebuilds SelectedColor and refreshes the swatch and the value
 * labels. The caller reads SelectedColor once the dialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiniVectorDraw
{
    public partial class ColorPickerWindow : Window
    {
        /// <summary>
        /// UpdatePreview always rebuilds this from the four sliders, so it also holds a value after
        /// a cancel; read it only when the dialog returned true.
        /// </summary>
        public Color SelectedColor { get; private set; }

        public ColorPickerWindow(Color initialColor)
        {
            InitializeComponent();
            // Each slider assignment below fires ValueChanged and overwrites this value, and all
            // four channels match initialColor only after SldB is set.
            this.SelectedColor = initialColor;

            // Initialise les sliders avec la couleur de départ
            SldA.Value = initialColor.A;
            SldR.Value = initialColor.R;
            SldG.Value = initialColor.G;
            SldB.Value = initialColor.B;

            // Runs once more so the swatch and labels are filled even when no slider value
            // changed, e.g. for an initial colour of 0,0,0,0 where every slider stays at its
            // default 0.
            UpdatePreview();
        }

        // 1. Mettre à jour l'aperçu quand on bouge les sliders
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdatePreview();
        }

        // 2. Gérer les boutons de couleurs rapides
        private void BtnPreset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // Cas spécifique de la gomme (Transparent)
                if (btn.Tag != null && btn.Tag.ToString() == "Transparent")
                {
                    // Only alpha changes, so the red, green and blue sliders keep their positions;
                    // from 255,200,0 the result becomes A=0, R=255, G=200, B=0.
                    SldA.Value = 0; // On met l'Alpha à zéro
                    return;
                }

                // Cas normal : on récupère la couleur du fond du bouton
                if (btn.Background is SolidColorBrush brush)
                {
                    // Each assignment fires Slider_ValueChanged, so the preview updates four
                    // times, and the colour is complete only after the last one.
                    SldA.Value = brush.Color.A;
                    SldR.Value = brush.Color.R;
                    SldG.Value = brush.Color.G;
                    SldB.Value = brush.Color.B;
                }

            }
        }

        // 3. Logique centrale : Mettre à jour la variable et l'UI
        private void UpdatePreview()
        {
            // Création de la couleur à partir des sliders
            byte a = (byte)SldA.Value;
            // The byte casts truncate fractional slider positions, so a dragged value of 127.8
            // gives 127.
            byte r = (byte)SldR.Value;
            byte g = (byte)SldG.Value;
            byte b = (byte)SldB.Value;

            // Mise à jour de la variable publique
            SelectedColor = Color.FromArgb(a, r, g, b);

            // Mise à jour du rectangle de droite
            // On vérifie que RectPreview est initialisé car les events peuvent se lancer avant InitializeComponent fini
            if (RectPreview != null)
            {
                RectPreview.Fill = new SolidColorBrush(SelectedColor);
            }

            // Mise à jour des textes (optionnel, affiche les valeurs)
            if (TxtA != null) TxtA.Text = a.ToString();
            if (TxtR != null) TxtR.Text = r.ToString();
            if (TxtG != null) TxtG.Text = g.ToString();
            if (TxtB != null) TxtB.Text = b.ToString();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            this.DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
