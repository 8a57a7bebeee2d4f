/*
 * Lets the user choose a canvas size in centimetres, either from generated preset radio buttons or
 * by typing into two text boxes, and returns the size in pixels. Every path that changes the boxes
 * (preset, orientation toggle, typing) ends in ValidateInput. ValidateInput marks out-of-range
 * boxes, enables OK only when both are valid, and raises SizeChanged. The shared
 * _isUpdatingInternally flag is raised around every programmatic change to a box or radio button,
 * so the TextChanged and Checked handlers ignore it. Presets store the longer side as width, and
 * the orientation decides which box gets which side.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiniVectorDraw;

public partial class CanvasSizeDialog : Window
{
    /// <summary>
    /// Pixels per centimetre for every cm/px conversion; for example, the A4 preset's 1123 px
    /// becomes 1123 / 37.795 ≈ 29.7 cm.
    /// </summary>
    private const double PxPerCm = 37.79527559055118;
    private const double MinDimensionPx = 100.0;
    /// <summary>
    /// The maximum equals the long side of the A0 preset, so every preset fits. Formatted with F1,
    /// the range shown to the user is 2.6 cm to 118.9 cm.
    /// </summary>
    private const double MaxDimensionPx = 4494.0;

    private const string LandscapeIconData = "M21,16H3V4H21V16M21,2H3C1.89,2 1,2.89 1,4V16C1,17.11 1.89,18 3,18H21C22.11,18 23,17.11 23,16V4C23,2.89 22.11,2 21,2Z";
    private const string PortraitIconData = "M16,21H4V3H16V21M18,21C19.11,21 20,20.11 20,19V3C20,1.89 19.11,1 18,1H4C2.89,1 2,1.89 2,3V19C2,20.11 2.89,21 4,21H18Z";

    /// <summary>
    /// Set only by the OK handler, in pixels; both stay 0 if the dialog closes any other way.
    /// </summary>
    public double CanvasWidth { get; private set; }
    public double CanvasHeight { get; private set; }

    public event Action<double, double>? SizeChanged;

    /// <summary>
    /// While true, CustomSize_TextChanged and Preset_Checked return at once, so changes made by
    /// code neither uncheck the selected preset nor re-apply it.
    /// </summary>
    private bool _isUpdatingInternally = false;
    /// <summary>
    /// Pixel sizes with width as the longer side; each entry becomes a radio button whose Tag holds
    /// the Size.
    /// </summary>
    private readonly Dictionary<string, Size> _presets = new()
    {
        { "A5", new Size(794, 559) },
        { "A4", new Size(1123, 794) },
        { "A3", new Size(1587, 1123) },
        { "A2", new Size(2245, 1587) },
        { "A1", new Size(3179, 2245) },
        { "A0", new Size(4494, 3179) }
    };

    private bool _isLandscape = true;

    public CanvasSizeDialog(double currentWidthInPixels, double currentHeightInPixels)
    {
        InitializeComponent();
        // Gives WindowStartupLocation="CenterOwner" in the XAML a window to center on.
        Owner = Application.Current.MainWindow;
        
        // The buttons must exist before SelectMatchingPreset searches them.
        PopulatePresets();

        // InitializeComponent has already wired the TextChanged handlers, so the flag keeps this
        // first fill from running them. F1 formats with the current culture and may write a comma,
        // which TryParseUniversal accepts.
        _isUpdatingInternally = true;
        WidthTextBox.Text = (currentWidthInPixels / PxPerCm).ToString("F1");
        HeightTextBox.Text = (currentHeightInPixels / PxPerCm).ToString("F1");
        _isUpdatingInternally = false;
        
        // A square canvas counts as landscape.
        _isLandscape = currentWidthInPixels >= currentHeightInPixels;
        UpdateOrientationIcon();
        
        SelectMatchingPreset(currentWidthInPixels, currentHeightInPixels);
        // Sets OK's state and the red borders for the initial values; inside the constructor
        // SizeChanged cannot have a subscriber yet.
        ValidateInput(); 

        WidthTextBox.Focus();
    }

    private void PopulatePresets()
    {
        foreach (KeyValuePair<string, Size> kvp in _presets)
        {
            RadioButton rb = new RadioButton
            {
                Content = kvp.Key,
                Tag = kvp.Value
            };
            rb.Checked += Preset_Checked;
            PresetPanel.Children.Add(rb);
        }
    }

    /// <summary>
    /// Checks the first preset within 2 px of the given size in either orientation; for example,
    /// 794 x 1123 matches A4 through the rotated 1123 x 794. If nothing matches, no button is
    /// checked. The flag stops Preset_Checked from overwriting the boxes with rounded preset
    /// values.
    /// </summary>
    private void SelectMatchingPreset(double widthInPixels, double heightInPixels)
    {
        Size currentSize = new Size(widthInPixels, heightInPixels);
        Size rotatedSize = new Size(heightInPixels, widthInPixels);

        _isUpdatingInternally = true;
        foreach (object? child in PresetPanel.Children)
        {
            if (child is RadioButton rb)
            {
                var tag = rb.Tag;
                if (tag is Size presetSize)
                {
                    if ((Math.Abs(presetSize.Width - currentSize.Width) < 2 && Math.Abs(presetSize.Height - currentSize.Height) < 2) ||
                        (Math.Abs(presetSize.Width - rotatedSize.Width) < 2 && Math.Abs(presetSize.Height - rotatedSize.Height) < 2))
                    {
                        rb.IsChecked = true;
                        break;
                    }
                }
            }
        }
        _isUpdatingInternally = false;
    }

    /// <summary>
    /// Runs only for a user's selection and writes the preset into the boxes according to the
    /// current orientation.
    /// </summary>
    private void Preset_Checked(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingInternally) return;

        if (sender is RadioButton rb)
        {
            var tag = rb.Tag;
            if (tag is Size size) 
            {
                UpdateTextBoxesAndNotify(size.Width, size.Height);
            }
        }
    }

    private void OrientationToggle_Click(object sender, RoutedEventArgs e)
    {
        _isLandscape = !_isLandscape;
        UpdateOrientationIcon();

        _isUpdatingInternally = true;
        // The swap happens under the flag, so a checked preset stays checked; it still matches in
        // the other orientation.
        string temp = WidthTextBox.Text;
        WidthTextBox.Text = HeightTextBox.Text;
        HeightTextBox.Text = temp;
        _isUpdatingInternally = false;

        ValidateInput();
    }

    private void UpdateOrientationIcon()
    {
        OrientationIcon.Data = Geometry.Parse(_isLandscape ? LandscapeIconData : PortraitIconData);
        OrientationToggle.IsChecked = !_isLandscape; 
    }

    /// <summary>
    /// Presets are landscape, so in portrait the longer side goes to the height box; A4 in portrait
    /// gives 21.0 wide and 29.7 high.
    /// </summary>
    private void UpdateTextBoxesAndNotify(double widthInPixels, double heightInPixels)
    {
        _isUpdatingInternally = true;
        if (_isLandscape)
        {
            WidthTextBox.Text = (widthInPixels / PxPerCm).ToString("F1");
            HeightTextBox.Text = (heightInPixels / PxPerCm).ToString("F1");
        }
        else
        {
            WidthTextBox.Text = (heightInPixels / PxPerCm).ToString("F1");
            HeightTextBox.Text = (widthInPixels / PxPerCm).ToString("F1");
        }
        _isUpdatingInternally = false;
        
        ValidateInput();
    }

    /// <summary>
    /// Any typed change unchecks the selected preset, because the boxes may no longer hold its
    /// size.
    /// </summary>
    private void CustomSize_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingInternally) return;

        // Utilisation de .OfType<RadioButton>() pour filtrer les éléments de la WrapPanel
        var checkedButton = PresetPanel.Children
            .OfType<RadioButton>()
            .FirstOrDefault(rb => rb.IsChecked == true);
            
        if (checkedButton != null)
        {
            _isUpdatingInternally = true;
            checkedButton.IsChecked = false;
            _isUpdatingInternally = false;
        }
        ValidateInput();
    }

    /// <summary>
    /// Turns every comma into a dot and parses with the invariant culture, so "12,5" and "12.5"
    /// both give 12.5. Empty or non-numeric text returns false.
    /// </summary>
    private bool TryParseUniversal(string text, out double result)
    {
        string cleanText = text.Replace(',', '.');
        return double.TryParse(cleanText, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Each box is checked alone against the pixel range after converting from cm. For example, 1
    /// cm is 37.8 px, below 100, so that box turns red with a tooltip giving the range in cm. A
    /// failed parse leaves 0, but the false flag already marks the box invalid.
    /// </summary>
    private void ValidateInput()
    {
        bool isWidthValid = TryParseUniversal(WidthTextBox.Text, out double parsedWidthCm);
        bool isHeightValid = TryParseUniversal(HeightTextBox.Text, out double parsedHeightCm);
        
        double pxWidth = parsedWidthCm * PxPerCm;
        double pxHeight = parsedHeightCm * PxPerCm;
        
        string minCmText = (MinDimensionPx / PxPerCm).ToString("F1");
        string maxCmText = (MaxDimensionPx / PxPerCm).ToString("F1");
        string validationMessage = "La valeur doit être entre " + minCmText + " cm et " + maxCmText + " cm.";

        if (!isWidthValid || pxWidth < MinDimensionPx || pxWidth > MaxDimensionPx)
        {
            isWidthValid = false;
            WidthTextBox.BorderBrush = Brushes.Red;
            WidthTextBox.ToolTip = validationMessage;
        }
        else
        {
            // ClearValue returns the box to its default border and removes the tooltip.
            WidthTextBox.ClearValue(BorderBrushProperty);
            WidthTextBox.ClearValue(ToolTipProperty);
        }

        if (!isHeightValid || pxHeight < MinDimensionPx || pxHeight > MaxDimensionPx)
        {
            isHeightValid = false;
            HeightTextBox.BorderBrush = Brushes.Red;
            HeightTextBox.ToolTip = validationMessage;
        }
        else
        {
            HeightTextBox.ClearValue(BorderBrushProperty);
            HeightTextBox.ClearValue(ToolTipProperty);
        }

        bool globalValidity = isWidthValid && isHeightValid;
        OkButton.IsEnabled = globalValidity;

        if (globalValidity) NotifySizeChange();
    }

    private void NotifySizeChange()
    {
        // Parses the boxes again instead of taking values; it is called only after ValidateInput
        // found both valid.
        if (TryParseUniversal(WidthTextBox.Text, out double w) && TryParseUniversal(HeightTextBox.Text, out double h))
        {
            SizeChanged?.Invoke(w * PxPerCm, h * PxPerCm);
        }
    }

    /// <summary>
    /// Converts the boxes to pixels and sets DialogResult to true, which closes a modal dialog as
    /// accepted. If either parse fails, nothing is set and the dialog stays open.
    /// </summary>
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Utilisation de TryParseUniversal pour intercepter les '.' ou ','
        if (TryParseUniversal(WidthTextBox.Text, out double widthCm) && 
            TryParseUniversal(HeightTextBox.Text, out double heightCm))
        {
            CanvasWidth = widthCm * PxPerCm;
            CanvasHeight = heightCm * PxPerCm;
            DialogResult = true;
        }
    }
}
