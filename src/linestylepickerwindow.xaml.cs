/*
 * Edits a working copy of the line style parameters and redraws a preview after every change; the
 * caller reads Parameters once the dialog returns true. Thickness is stored in WPF units but
 * edited in millimetres, converted at 3.7795275590551185 units per mm in both directions. Dash
 * buttons and thickness preset buttons are told apart only by their string Tags: numeric Tags mark
 * thickness presets, and the four pattern names mark dash styles. Each handler updates Parameters
 * first, then refreshes the button highlights and calls UpdatePreview, which reads only
 * Parameters.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiniVectorDraw;

public partial class LineStylePickerWindow : Window
{
    public LineStyleParameters Parameters { get; private set; }

    // On définit les pointillés une seule fois au lieu de 4 fois dans le switch
    private readonly DoubleCollection _dashDash = new DoubleCollection { 4.0, 2.0 };
    private readonly DoubleCollection _dashDot = new DoubleCollection { 1.0, 2.0 };
    private readonly DoubleCollection _dashDashDot = new DoubleCollection { 4.0, 2.0, 1.0, 2.0 };

    public LineStylePickerWindow(LineStyleParameters initialParams)
    {
        InitializeComponent();

        // A fresh object with its own DashArray copy, so edits made here never reach
        // initialParams, even when the dialog is cancelled.
        Parameters = new LineStyleParameters
        {
            Thickness = initialParams.Thickness,
            DashArray = initialParams.DashArray != null ? new DoubleCollection(initialParams.DashArray) : null,
            StartCapTag = initialParams.StartCapTag,
            EndCapTag = initialParams.EndCapTag,
            Smoothing = initialParams.Smoothing
        };

        // Bloque temporairement les événements pour l'initialisation de l'IHM
        CmbStartCap.SelectionChanged -= Cap_Changed;
        CmbEndCap.SelectionChanged -= Cap_Changed;
        SldThickness.ValueChanged -= SldThickness_ValueChanged;

        // La slider travaille en millimètres
        SldThickness.Value = Parameters.Thickness / Constants.PxPerMm;
        
        // The slider already holds the converted value here, e.g. a Thickness of 7.559 gives 2.0
        // mm, shown as "2.0 mm".
        if (TxtThickness != null)
        {
            TxtThickness.Text = $"{SldThickness.Value:F1} mm";
        }

        // The handlers are detached at this point, so selecting the combo items and setting the
        // slider neither write back into Parameters nor redraw; one UpdatePreview runs after
        // everything is set.
        SelectComboItemByTag(CmbStartCap, Parameters.StartCapTag);
        SelectComboItemByTag(CmbEndCap, Parameters.EndCapTag);

        // Les boutons n'entrent dans l'arbre visuel qu'au chargement de la fenêtre : la surbrillance initiale attend Loaded
        Loaded += (s, e) => { UpdateDashButtonsVisual(); UpdateThicknessButtonsVisual(SldThickness.Value); };

        // Active les événements
        CmbStartCap.SelectionChanged += Cap_Changed;
        CmbEndCap.SelectionChanged += Cap_Changed;
        SldThickness.ValueChanged += SldThickness_ValueChanged;

        UpdatePreview();
    }

    /// <summary>Sélectionne l'élément dont le Tag correspond dans une ComboBox.</summary>
    private void SelectComboItemByTag(ComboBox cmb, string tag)
    {
        // Every item must be a ComboBoxItem, since foreach casts each one; if no Tag matches, the
        // current selection is kept.
        foreach (ComboBoxItem item in cmb.Items)
        {
            if (item.Tag?.ToString() == tag)
            {
                cmb.SelectedItem = item;
                return;
            }
        }
    }

    private void BtnDash_Click(object sender, RoutedEventArgs e)
    {
        // An unknown tag falls through the switch and leaves DashArray unchanged; known patterns
        // are copied, so Parameters never shares the readonly template collections.
        if (sender is Button btn && btn.Tag is string type)
        {
            switch (type)
            {
                case "Solid": Parameters.DashArray = null; break;
                case "Dash": Parameters.DashArray = new DoubleCollection(_dashDash); break;
                case "Dot": Parameters.DashArray = new DoubleCollection(_dashDot); break;
                case "DashDot": Parameters.DashArray = new DoubleCollection(_dashDashDot); break;
            }
            UpdateDashButtonsVisual();
            UpdatePreview();
        }
    }

    private void BtnThicknessPreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string tagValue)
        {
            // Convertit la chaîne du Tag (comme "0.1") en double
            if (double.TryParse(tagValue, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out double val))
            {
                // Vérifie que la valeur est dans les limites de la slider et que l'objet est prêt
                if (SldThickness != null && val >= SldThickness.Minimum && val <= SldThickness.Maximum)
                {
                    // Met à jour la slider, ce qui déclenchera SldThickness_ValueChanged
                    SldThickness.Value = val;
                }
            }
        }
    }

    /// <summary>Met à jour la couleur de fond des boutons d'épaisseur prédéfinie grâce à leurs Tags.</summary>
    private void UpdateThicknessButtonsVisual(double currentThicknessMm)
    {
        double tolerance = 0.001; // Petite tolérance flottante pour la comparaison

        var buttons = FindVisualChildren<Button>(this);
        foreach (var btn in buttons)
        {
            // On lit la valeur cible directement dans le Tag du Button
            if (btn.Tag is string tagValue)
            {
                // Tags that are not numbers, such as the dash style names, fail to parse, so those
                // buttons are left untouched here.
                if (double.TryParse(tagValue, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out double btnVal))
                {
                    // Example: a slider at 0.5 and a button tagged "0.5" differ by 0, which is
                    // under the 0.001 tolerance, so that button is highlighted.
                    bool isMatch = Math.Abs(currentThicknessMm - btnVal) < tolerance;
                    btn.Background = isMatch ? new SolidColorBrush(Color.FromRgb(220, 240, 255)) : Brushes.White;
                    btn.BorderBrush = isMatch ? Brushes.DeepSkyBlue : new SolidColorBrush(Color.FromRgb(221, 221, 221));
                }
            }
        }
    }

    /// <summary>Met à jour la couleur de fond des boutons de style de tirets en fonction du motif actif.</summary>
    private void UpdateDashButtonsVisual()
    {
        // Utilisation de notre méthode ShortEqual personnalisée
        DoubleCollection? current = Parameters.DashArray;
        string type = "Solid";
        
        // A pattern that matches none of the three templates, as well as null or empty, leaves
        // type as "Solid".
        if (ShortEqual(current, _dashDash)) { type = "Dash"; }
        else if (ShortEqual(current, _dashDot)) { type = "Dot"; }
        else if (ShortEqual(current, _dashDashDot)) { type = "DashDot";}

        var buttons = FindVisualChildren<Button>(this);
        foreach (var btn in buttons)
        {
            string? btnTag = btn.Tag as string;
            if (btnTag == null) { continue; }
            // Only the four dash buttons are restyled, so the thickness presets keep the highlight
            // set by UpdateThicknessButtonsVisual.
            if (btnTag == "Solid" || btnTag == "Dash" || btnTag == "Dot" || btnTag == "DashDot")
            {
                bool isMatch = (btnTag == type);
                btn.Background = isMatch ? new SolidColorBrush(Color.FromRgb(220, 240, 255)) : Brushes.White;
                btn.BorderBrush = isMatch ? Brushes.DeepSkyBlue : new SolidColorBrush(Color.FromRgb(221, 221, 221));
            }
        }
    }

    /// <summary>Parcourt récursivement l'arbre visuel de WPF.</summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
    {
        if (depObj != null)
        {
            // The search is depth-first and lazy: each matching child is yielded before its own
            // descendants are searched.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                if (child != null && child is T)
                {
                    yield return (T)child;
                }

                foreach (T childOfChild in FindVisualChildren<T>(child))
                {
                    yield return childOfChild;
                }
            }
        }
    }

    private void Cap_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Guards against calls made while the window is still being built, before Parameters or
        // either combo is assigned.
        if (Parameters == null || CmbStartCap == null || CmbEndCap == null) return;

        if (CmbStartCap.SelectedItem is ComboBoxItem startItem)
        {
            // A selected item without a Tag falls back to "Round".
            Parameters.StartCapTag = startItem.Tag?.ToString() ?? "Round";
        }

        if (CmbEndCap.SelectedItem is ComboBoxItem endItem)
        {
            Parameters.EndCapTag = endItem.Tag?.ToString() ?? "Round";
        }

        UpdatePreview();
    }

    private void SldThickness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (Parameters == null) return;

        double mm = e.NewValue;
        
        // Conversion échelle native UserUnit WPF (3.7795 unités par mm à 96 DPI)
        double thicknessVal = mm * Constants.PxPerMm;
        // Example: 0.5 mm becomes about 1.89 units, the value that the preview and the caller use.
        Parameters.Thickness = thicknessVal;

        if (TxtThickness != null)
        {
            TxtThickness.Text = $"{mm:F1} mm";
        }

        UpdateThicknessButtonsVisual(mm);
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        if (PreviewLine == null || PreviewPathArrow == null || PreviewCanvas == null) return;

        // PenLineCap has no arrow shape, so an arrow at either end switches the whole preview to
        // the Path built by CreateArrowGeometry and hides the Line.
        bool startArrow = (Parameters.StartCapTag == "Arrow");
        bool endArrow = (Parameters.EndCapTag == "Arrow");
        bool hasArrow = startArrow || endArrow;

        double midY = PreviewCanvas.ActualHeight / 2.0;
        // Before layout, ActualHeight is 0, so the line is centred at 25 instead.
        if (double.IsNaN(midY) || midY == 0) midY = 25.0;
        Point start = new Point(20, midY);
        // The preview line always spans 240 units, from x 20 to x 260.
        Point end = new Point(20 + 240, midY);

        if (hasArrow)
        {
            PreviewLine.Visibility = Visibility.Collapsed;
            PreviewPathArrow.Visibility = Visibility.Visible;
            PreviewPathArrow.StrokeThickness = Parameters.Thickness;
            PreviewPathArrow.StrokeDashArray = Parameters.DashArray;
            PreviewPathArrow.Data = GeometryProvider.CreateArrowGeometry(start, end, Parameters.Thickness, startArrow, endArrow);
        }
        else
        {
            PreviewPathArrow.Visibility = Visibility.Collapsed;
            PreviewLine.Visibility = Visibility.Visible;
            PreviewLine.Y1 = midY;
            PreviewLine.Y2 = midY;
            PreviewLine.StrokeThickness = Parameters.Thickness;
            PreviewLine.StrokeDashArray = Parameters.DashArray;
            PreviewLine.StrokeStartLineCap = GetCapEnum(Parameters.StartCapTag);
            PreviewLine.StrokeEndLineCap = GetCapEnum(Parameters.EndCapTag);
        }
    }

    private PenLineCap GetCapEnum(string tag)
    {
        // Any tag that is not a PenLineCap name, such as "Arrow", maps to Flat; "Round" maps to
        // PenLineCap.Round.
        return Enum.TryParse<PenLineCap>(tag, out PenLineCap cap) ? cap : PenLineCap.Flat;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the dialog, and the caller then reads Parameters.
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Parameters keeps any edits already made, so only a true result tells the caller to use
        // them.
        DialogResult = false;
    }

    // Compare deux collections de doubles pour savoir si elles sont identiques
    internal static bool ShortEqual(DoubleCollection? a, DoubleCollection? b)
    {
        // Null and empty count as equal, so a solid line matches either form. Example: null
        // against {} is true, {4, 2} against {4, 2} is true through SequenceEqual, and null
        // against {4, 2} is false.
        if (   (a == null || a.Count == 0) 
            && (b == null || b.Count == 0)) {return true;} // si les deux sont null ou vides à la fois → égaux
        if (a == null || b == null) {return false;}
        
        return a.SequenceEqual(b);
    }
}
