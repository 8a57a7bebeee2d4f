/*
 * Mirrors one layer's settings in a tool window and reports user edits to subscribers through
 * events: the slider and the two checkboxes raise OpacityChanged, VisibilityChanged and
 * LockChanged, and the button raises RequestLoadImage. SetControls pushes values in from outside
 * with the handlers detached, so only user actions raise events.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace MiniVectorDraw;

public partial class LayerToolWindow : Window
{
    // Événements pour parler avec MainWindow
    public event Action<string>? RequestLoadImage;
    public event Action<double>? OpacityChanged;
    public event Action<bool>? VisibilityChanged;
    public event Action<bool>? LockChanged;

    public LayerToolWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Use this rather than setting the controls directly, otherwise each assignment would raise
    /// the matching event and echo the value back to the subscriber.
    /// </summary>
    public void SetControls(double opacity, bool isVisible, bool isLocked)
    {
        // On désactive les événements temporairement
        SldOpacity.ValueChanged -= SldOpacity_ValueChanged;
        ChkVisible.Checked -= OnVisibleChanged;
        ChkVisible.Unchecked -= OnVisibleChanged;
        ChkLocked.Checked -= OnLockChanged;
        ChkLocked.Unchecked -= OnLockChanged;

        SldOpacity.Value = opacity;
        // The cast truncates, so an opacity of 0.456 shows as 45%.
        TxtOpacity.Text = $"{(int)(opacity * 100)}%";
        ChkVisible.IsChecked = isVisible;
        ChkLocked.IsChecked = isLocked;

        // On réactive
        SldOpacity.ValueChanged += SldOpacity_ValueChanged;
        ChkVisible.Checked += OnVisibleChanged;
        ChkVisible.Unchecked += OnVisibleChanged;
        ChkLocked.Checked += OnLockChanged;
        ChkLocked.Unchecked += OnLockChanged;
    }

    private void BtnLoadImage_Click(object sender, RoutedEventArgs e)
    {        
        RequestLoadImage?.Invoke("");
    }

    private void SldOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider can change while XAML is still loading, before TxtOpacity is assigned.
        if (TxtOpacity != null)
            TxtOpacity.Text = $"{(int)(e.NewValue * 100)}%";

        OpacityChanged?.Invoke(e.NewValue);
    }

    private void OnVisibleChanged(object sender, RoutedEventArgs e) => VisibilityChanged?.Invoke(ChkVisible.IsChecked == true);
    private void OnLockChanged(object sender, RoutedEventArgs e) => LockChanged?.Invoke(ChkLocked.IsChecked == true);
}
