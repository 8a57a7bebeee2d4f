/*
 * Small settings window that sends the dimension line thickness multiplier and the text-scaling
 * flag to its caller through a callback on every change, instead of returning a result. The
 * constructor loads the starting values with the handlers detached, so the callback fires only for
 * edits made by the user.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes; // Pour Rectangle et Ellipse

namespace MiniVectorDraw
{
    public partial class DimensionSettingsWindow : Window
    {
        /// <summary>
        /// UpdateTarget invokes this with the rounded multiplier and the checkbox state; when it is
        /// null, changes only update the label.
        /// </summary>
        private Action<double, bool> _onUpdate; // Action pour renvoyer les valeurs



        public DimensionSettingsWindow(
            double currentMultiplier,
            bool scaleText,
            Action<double, bool> onUpdate)
        {
            InitializeComponent();
            _onUpdate = onUpdate;

            // 1. Détacher les événements pour éviter les appels prématurés
            SldThickness.ValueChanged -= Slider_ValueChanged;
            ChkScaleText.Click -= CheckBox_Click;

            // 2. Initialiser avec les valeurs reçues
            SldThickness.Value = currentMultiplier; // Rappel : Slider Min=0.5, Max=5.0
            ChkScaleText.IsChecked = scaleText;

            // 3. Mettre à jour le texte du label
            TxtValue.Text = $"x {currentMultiplier:F1}";

            // 4. Réattacher les événements
            SldThickness.ValueChanged += Slider_ValueChanged;
            ChkScaleText.Click += CheckBox_Click;
        }
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateTarget();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            UpdateTarget();
        }

        private void UpdateTarget()
        {
            // Returns early if called before the named elements are assigned.
            if (TxtValue == null) return;

            // Rounding removes floating-point drift left by tick snapping, e.g. 1.2000000000000002
            // becomes 1.2, so the label and the callback get one decimal.
            double multiplier = Math.Round(SldThickness.Value, 1);
            bool scaleText = ChkScaleText.IsChecked == true;

            TxtValue.Text = $"x {multiplier:F1}";

            // On renvoie les valeurs via l'action
            _onUpdate?.Invoke(multiplier, scaleText);
        }
    }
}
