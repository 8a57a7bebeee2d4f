/*
 * Puts an existing text block into editing by laying a floating TextBox over it with the same
 * text, size, colours, alignment and transform, then hiding the original; FinalizeTextCreation
 * later shows the original again and writes the edit back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MiniVectorDraw
{
    public partial class MainWindow
    {
        /// <summary>
        /// Public Methode um Texteditieren zu starten
        /// </summary>
        public void StartEditingText(TextBlock originalTb, FrameworkElement containerElement) {
            // Nothing happens without a TextBlock; the position is read from the container, since
            // the container is what sits on the canvas.
            if (originalTb == null) return;

            double left = Canvas.GetLeft(containerElement);
            double top = Canvas.GetTop(containerElement);
            double w = containerElement.Width;
            double h = containerElement.Height;
            if (double.IsNaN(w)) w = containerElement.ActualWidth;
            if (double.IsNaN(h)) h = containerElement.ActualHeight;

            // DIE URSPRÜNGLICHE FARBE AUS DEM TEXTBLOCK ODER BORDER HOLEN
            Brush currentActualBackground = originalTb.Background;
            // A Border's background replaces the TextBlock's, matching where FinalizeTextCreation
            // writes it back.
            if (containerElement is Border b) {
                currentActualBackground = b.Background;
            }

            CreateFloatingTextBox(
                new Point(left, top),
                originalTb.Text,
                originalTb.Foreground,
                originalTb.FontSize,
                currentActualBackground
            );

            // If no TextBox was created, the original stays visible and edit mode is not entered.
            if (_activeFloatingTextBox != null) {
                _activeFloatingTextBox.Width = w;
                _activeFloatingTextBox.Height = h;
                
                // RenderTransform übernehmen (Rotation, Skalierung)
                if (containerElement.RenderTransform != null && 
                    containerElement.RenderTransform != System.Windows.Media.Transform.Identity) {
                    // The transform is cloned, so changes to the TextBox's transform leave the
                    // container's unchanged.
                    _activeFloatingTextBox.RenderTransform = containerElement.RenderTransform.Clone();
                }

                _activeFloatingTextBox.TextAlignment = originalTb.TextAlignment;
                _activeFloatingTextBox.TextWrapping = originalTb.TextWrapping;
                _activeFloatingTextBox.VerticalContentAlignment = originalTb.VerticalAlignment;

                _textBlockBeingEdited = originalTb;
                // Hidden keeps the container's layout space while the TextBox covers it.
                containerElement.Visibility = Visibility.Hidden;
            }
        }
    }
}
