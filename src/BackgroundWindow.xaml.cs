/*
 * A tool window that edits the owning MainWindow's canvas background. Every change on its controls
 * goes straight to the parent through SetCanvasBackgroundImage, SetBackgroundSize or
 * UpdateBackgroundProperties. InitValues fills the controls from the parent's state, and it runs
 * again after Browse and Clear. The shared _ignoreEvents flag stops updates made by code from
 * echoing back to the parent or into the other size slider. Closing only hides the window, so the
 * same instance can be shown again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.IO;

namespace MiniVectorDraw
{
    public partial class BackgroundWindow : Window
    {
        private MainWindow _parent;
        private bool _ignoreEvents = true; // Flag pour bloquer les événements au démarrage
        private string _defaultDirectory = ""; // Mémorise le dossier du schéma

        // Variables pour le ratio
        private double _aspectRatio = 1.0;

        public BackgroundWindow(MainWindow parent)
        {
            // InitializeComponent applies the XAML values (opacity 0.5, checkbox states), which
            // raise the change handlers before _parent is assigned. With the flag true, those
            // handlers return before touching _parent.
            _ignoreEvents = true; // Sécurité
            InitializeComponent();
            _ignoreEvents = false;
            _parent = parent;
        }

        public void InitValues(string path, double opacity, bool isLocked, string defaultDir, double width, double height)
        {
            _ignoreEvents = true;
            _defaultDirectory = defaultDir;

            // The no-image state needs both an empty path and no width. An empty path with a
            // positive width is an image stored in a loaded project (next branch).
            if (string.IsNullOrEmpty(path) && width <= 0)
            {
                TxtPath.Text = "Aucune image chargée";
                TxtPath.FontStyle = FontStyles.Italic;
                TxtPath.Foreground = Brushes.Gray;
                if (BtnBrowse != null) BtnBrowse.IsEnabled = true;
                if (SldWidth != null) SldWidth.IsEnabled = false;
                if (SldHeight != null) SldHeight.IsEnabled = false;
                if (ChkRatio != null) ChkRatio.IsEnabled = false;
                if (LblWidth != null) LblWidth.Text = "-";
                if (LblHeight != null) LblHeight.Text = "-";
            }
            else
            {
                if (string.IsNullOrEmpty(path))
                {
                    TxtPath.Text = "Image intégrée (Projet chargé)";
                    TxtPath.Foreground = Brushes.DarkBlue;
                    TxtPath.FontStyle = FontStyles.Normal;
                    TxtPath.ToolTip = "Cette image est sauvegardée directement dans votre fichier .mvdx";
                }
                else
                {
                    TxtPath.Text = Path.GetFileName(path);
                    TxtPath.Foreground = Brushes.Black;
                    TxtPath.FontStyle = FontStyles.Normal;
                    TxtPath.ToolTip = path;
                }

                // Browse stays disabled while an image is shown, so a new image can only be chosen
                // after Clear.
                if (BtnBrowse != null) BtnBrowse.IsEnabled = false;

                // 800 by 400 gives 2.0. A zero height falls back to 1.0 so nothing divides by
                // zero.
                _aspectRatio = (height > 0) ? width / height : 1.0;
                // Maximum is set before Value because a Slider clamps Value to its range. Width
                // 3000 keeps the 5000 maximum, while width 4000 raises it to 8000.
                if (SldWidth != null) { SldWidth.IsEnabled = true; SldWidth.Maximum = Math.Max(5000, width * 2); SldWidth.Value = width; }
                if (SldHeight != null) { SldHeight.IsEnabled = true; SldHeight.Maximum = Math.Max(5000, height * 2); SldHeight.Value = height; }
                if (ChkRatio != null) ChkRatio.IsEnabled = true;
                if (LblWidth != null) LblWidth.Text = $"{Math.Round(width)} px";
                if (LblHeight != null) LblHeight.Text = $"{Math.Round(height)} px";
            }

            // The label truncates, so 0.457 shows as 45%.
            SldOpacity.Value = opacity;
            LblOpacity.Text = $"{(int)(opacity * 100)}%";

            ChkLock.IsChecked = isLocked;
            // Everything above runs synchronously, so every change event raised by these
            // assignments was dropped.
            _ignoreEvents = false;
        }

        private void SldWidth_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_ignoreEvents) return;
            if (SldWidth == null || SldHeight == null) return;

            double newW = SldWidth.Value;
            double newH = SldHeight.Value;

            // With the ratio on, height follows width. For example, ratio 2.0 and width 600 give
            // height 300. A ratio of 0 (zero width at load) skips the link.
            if (ChkRatio != null && ChkRatio.IsChecked == true && _aspectRatio > 0)
            {
                newH = newW / _aspectRatio;
                // The height slider is written under the flag so its own handler does not
                // recompute the width back.
                _ignoreEvents = true;
                SldHeight.Value = newH;
                _ignoreEvents = false;
            }

            // The labels and the parent get the computed pair, not whatever the sliders ended up
            // holding.
            UpdateSizeLabels(newW, newH);
            _parent.SetBackgroundSize(newW, newH);
        }

        private void SldHeight_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_ignoreEvents) return;
            if (SldWidth == null || SldHeight == null) return;

            double newH = SldHeight.Value;
            double newW = SldWidth.Value;

            if (ChkRatio != null && ChkRatio.IsChecked == true && _aspectRatio > 0)
            {
                // This mirrors the width handler: ratio 2.0 and height 300 give width 600.
                newW = newH * _aspectRatio;
                _ignoreEvents = true;
                SldWidth.Value = newW;
                _ignoreEvents = false;
            }

            UpdateSizeLabels(newW, newH);
            _parent.SetBackgroundSize(newW, newH);
        }

        private void UpdateSizeLabels(double w, double h)
        {
            if (LblWidth != null) LblWidth.Text = $"{Math.Round(w)} px";
            if (LblHeight != null) LblHeight.Text = $"{Math.Round(h)} px";
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif";

            // Force la boîte de dialogue à s'ouvrir dans le dossier du schéma
            if (!string.IsNullOrEmpty(_defaultDirectory) && Directory.Exists(_defaultDirectory))
            {
                dlg.InitialDirectory = _defaultDirectory;
            }

            // Cancelling the file dialog leaves everything unchanged.
            if (dlg.ShowDialog() == true)
            {
                _parent.SetCanvasBackgroundImage(dlg.FileName, SldOpacity.Value, ChkLock.IsChecked == true);

                // The parent decides the loaded image's size. Reading it back lets InitValues set
                // the sliders, maximums and ratio for the new image.
                Size currentSize = _parent.GetBackgroundSize();
                InitValues(dlg.FileName, SldOpacity.Value, ChkLock.IsChecked == true, _defaultDirectory, currentSize.Width, currentSize.Height);
            }
        }

        private void SldOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_ignoreEvents) return;
            LblOpacity.Text = $"{(int)(SldOpacity.Value * 100)}%";
            // Opacity and lock always travel together through the same parent call, so each
            // handler sends the other control's current value.
            _parent.UpdateBackgroundProperties(SldOpacity.Value, ChkLock.IsChecked == true);
        }

        private void ChkLock_Changed(object sender, RoutedEventArgs e)
        {
            if (_ignoreEvents) return;
            _parent.UpdateBackgroundProperties(SldOpacity.Value, ChkLock.IsChecked == true);
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // The parent is cleared with opacity 0 and unlocked. The dialog then shows 50% and
            // locked, which the next Browse sends with the new image.
            _parent.SetCanvasBackgroundImage("", 0, false);
            // A zero width with an empty path selects the no-image branch, which disables the size
            // controls and re-enables Browse.
            InitValues("", 0.5, true, _defaultDirectory, 0, 0);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
            _parent?.Activate();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps this instance and its remembered directory alive.
            // Activate hands focus back to the main window.
            e.Cancel = true;
            this.Hide();
            _parent?.Activate();
        }
    }
}
