/*
 * Builds the probe's right-click menu. `Sonde_MouseRightButtonDown` builds a new menu on every
 * right-click and stores the items that its handlers need in a `ProbeMenuContext`. Those handlers
 * write frequency, info-label visibility and beam-view flags back to `contexte.nouveauTrad`, then
 * call `UpdateTransform` to redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Documents;


namespace MiniVectorDraw;

public partial class UTModule
{
    private sealed partial class ContexteSonde
    {
        /// <summary>
        /// Builds the probe menu from scratch on each call, so every header and checkbox shows
        /// current values. The `ProbeMenuContext` gives the click handlers access to the items and
        /// settings they update later.
        /// </summary>
        internal void Sonde_MouseRightButtonDown(object s, MouseButtonEventArgs e)
        {
            var R = new ProbeMenuContext();
            R.owner = this;
            // Marks the right-click as handled, so it does not travel on to elements further up
            // the tree.
            e.Handled = true;

            var itemAngle = new System.Windows.Controls.MenuItem
            {
                Header = $"Angle ({contexte.nouveauTrad.Angle})"
            };
            itemAngle.Click += contexte.ModifierAngle_Click;

            var menu = new ContextMenu();
            menu.Items.Add(itemAngle);

            R.itemFreq = new System.Windows.Controls.MenuItem
            {
                Header = $"Fréquence ({contexte.nouveauTrad.Frequency} MHz)"
            };
            R.itemFreq.Click += R.OnFrequencyClick;
            menu.Items.Add(R.itemFreq);

            var itemPs = new System.Windows.Controls.MenuItem
            {
                Header = $"PS ({contexte.nouveauTrad.PS} mm)"
            };
            itemPs.Click += contexte.ModifierPS_Click;
            menu.Items.Add(itemPs);
            
            R.itemVisuInfo = new System.Windows.Controls.MenuItem
            {
                Header = "Afficher Infos",
                IsCheckable = true
            };
            // The checkbox starts from the label's actual visibility, so the first click toggles
            // from the true state.
            R.itemVisuInfo.IsChecked = contexte.nouveauTrad.InfoLabelContainer.Visibility == Visibility.Visible;
            R.itemVisuInfo.Click += R.OnInfoVisibilityClick;
            menu.Items.Add(R.itemVisuInfo);
            menu.Items.Add(new Separator());

            var itemVisuBeams = new System.Windows.Controls.MenuItem { Header = "Visualisation faisceaux UT" };

            R.chkAScan = new System.Windows.Controls.MenuItem 
            { 
                Header = "Visualisation A-SCAN", 
                IsCheckable = true, 
                FontWeight = FontWeights.Bold 
            };
            itemVisuBeams.Items.Add(R.chkAScan);
            itemVisuBeams.Items.Add(new Separator());
            
            R.chkT = new System.Windows.Controls.MenuItem { Header = "Onde Transmise", IsCheckable = true };
            R.chkC = new System.Windows.Controls.MenuItem { Header = "Onde de Conversion (OT/OL)", IsCheckable = true };
            R.chkS = new System.Windows.Controls.MenuItem { Header = "Onde de surface (R)", IsCheckable = true };
            R.chkDiffraction = new System.Windows.Controls.MenuItem { Header = "Voir Diffraction (Échos de pointes)", IsCheckable = true };
            R.chkFond = new System.Windows.Controls.MenuItem { Header = "Voir Écho de Fond", IsCheckable = true };
            R.chk6dB = new System.Windows.Controls.MenuItem { Header = "Afficher Largeur Faisceau (6dB)", IsCheckable = true };

            var itemTandem = new System.Windows.Controls.MenuItem { Header = "🔗 Mode Tandem / TOFD" };
            var itemLink = new System.Windows.Controls.MenuItem { Header = "Lier avec un autre palpeur (Rx)...", ToolTip = "Cliquez ici, puis cliquez sur le 2ème palpeur" };
            
            itemLink.Click += contexte.LierTandem_Click;
            
            itemTandem.Items.Add(itemLink);
            
            // The unlink entry and the partner line only appear when a partner exists. The partner
            // line is disabled, so it shows information only.
            if (contexte.nouveauTrad.PartenaireTandem != null)
            {
                itemTandem.Items.Add(new Separator());
                
                var itemUnlink = new System.Windows.Controls.MenuItem { Header = "❌ Rompre la liaison", FontWeight = FontWeights.Bold, Foreground = Brushes.Red };
                itemUnlink.Click += contexte.RompreTandem_Click;
                itemTandem.Items.Add(itemUnlink);

                var itemPartner = new System.Windows.Controls.MenuItem { 
                    Header = $"Lié à : {contexte.nouveauTrad.PartenaireTandem.Angle} (ID:{contexte.nouveauTrad.PartenaireTandem.GetHashCode()})",
                    IsEnabled = false
                };
                itemTandem.Items.Add(itemPartner);
            }

            menu.Items.Add(itemTandem);
            menu.Items.Add(new Separator());

            itemVisuBeams.Items.Add(R.chkT);
            itemVisuBeams.Items.Add(R.chkC);
            itemVisuBeams.Items.Add(R.chkS);
            itemVisuBeams.Items.Add(R.chkDiffraction);
            itemVisuBeams.Items.Add(R.chkFond);
            itemVisuBeams.Items.Add(new Separator());

            itemVisuBeams.Items.Add(R.chk6dB);

            // The checkboxes are set from the settings before any Click handler is attached, so
            // this setup does not trigger a redraw.
            R.bs = contexte.nouveauTrad.BeamVisuSettings;
            R.chkAScan.IsChecked = R.bs.ShowAScan;
            R.chkT.IsChecked = R.bs.ShowTransmitted;
            R.chkC.IsChecked = R.bs.ShowConversion;
            R.chkS.IsChecked = R.bs.ShowSurfaceWave;
            R.chkDiffraction.IsChecked = R.bs.ShowDiffraction;
            R.chkFond.IsChecked = R.bs.ShowBackwallEcho;
            R.chk6dB.IsChecked = R.bs.ShowLargeur6dB;

            R.chkAScan.Click += R.OnAScanClick;
            R.chkT.Click += R.OnTransmittedClick;
            R.chkC.Click += R.OnConversionClick;
            R.chkS.Click += R.OnSurfaceWaveClick;
            R.chkDiffraction.Click += R.OnDiffractionClick;
            R.chkFond.Click += R.OnBackwallEchoClick;
            R.chk6dB.Click += R.OnLargeur6dBClick;

            menu.Items.Add(itemVisuBeams);
            menu.Items.Add(new Separator());

            var itemDelete = new System.Windows.Controls.MenuItem { Header = "Supprimer" };
            itemDelete.Click += contexte.SupprimerUT_Click;
            menu.Items.Add(itemDelete);

            // Attaches the menu to the probe and opens it immediately, instead of waiting for
            // WPF's own context-menu handling.
            targetProbe.ContextMenu = menu;
            menu.IsOpen = true;
        }
    }

    /// <summary>
    /// Holds the menu items and beam settings for one open probe menu. Each handler reads its item
    /// back from here and reaches the probe through `owner`.
    /// </summary>
    private sealed class ProbeMenuContext
    {
        public System.Windows.Controls.MenuItem itemFreq;
        public System.Windows.Controls.MenuItem itemVisuInfo;
        public UTBeamVisualizationSettings bs;
        public System.Windows.Controls.MenuItem chkAScan;
        public System.Windows.Controls.MenuItem chkT;
        public System.Windows.Controls.MenuItem chkC;
        public System.Windows.Controls.MenuItem chkS;
        public System.Windows.Controls.MenuItem chkDiffraction;
        public System.Windows.Controls.MenuItem chkFond;
        public System.Windows.Controls.MenuItem chk6dB;
        public ContexteSonde owner;

        /// <summary>
        /// Changes the probe frequency and replaces the probe's drawing. If the dialog is cancelled
        /// or the text does not parse as a number, nothing changes.
        /// </summary>
        internal void OnFrequencyClick(object sF, RoutedEventArgs eF)
        {
            var inputW = new InputBoxWindow("Fréquence (MHz) :", "Paramètres UT", owner.contexte.nouveauTrad.Frequency.ToString());
            // Commas become dots before the invariant-culture parse, so "2,25" and "2.25" both
            // give 2.25.
            if (inputW.ShowDialog() == true && double.TryParse(inputW.ResponseText.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double newFreq))
            {
                owner.contexte.nouveauTrad.Frequency = newFreq;
                itemFreq.Header = $"Fréquence ({owner.contexte.nouveauTrad.Frequency} MHz)";

                // The drawing is rebuilt rather than edited in place. The old element's Left and
                // Top are saved first so the new one appears at the same spot.
                double l = Canvas.GetLeft(owner.contexte.nouveauTrad.Visuel);
                double t = Canvas.GetTop(owner.contexte.nouveauTrad.Visuel);
                
                owner.contexte.pv.RetirerCoucheDiffraction(owner.contexte.nouveauTrad);
                owner.contexte.pv.Canvas.Children.Remove(owner.contexte.nouveauTrad.Visuel);
                // An angle of "0°" or "0" selects `DessinerMSWQC5`, which takes the frequency
                // only. Any other angle uses `DessinerMWB`, which takes both the angle and the
                // frequency.
                FrameworkElement n = owner.contexte.nouveauTrad.Angle == "0°" || owner.contexte.nouveauTrad.Angle == "0" ? owner.contexte.pv.DessinerMSWQC5(owner.contexte.nouveauTrad.Frequency) : owner.contexte.pv.DessinerMWB(owner.contexte.nouveauTrad.Angle, owner.contexte.nouveauTrad.Frequency);
                
                Canvas.SetLeft(n, l);
                Canvas.SetTop(n, t);
                // A Z-index of 100 keeps the new drawing in front of lower-indexed canvas
                // children.
                Panel.SetZIndex(n, 100);

                // The probe's `Visuel` is updated and `ConfigurerTraducteurUT` is called on the new
                // element before it joins the canvas. `UpdateTransform` then runs against the
                // replacement.
                owner.contexte.nouveauTrad.Visuel = n;
                owner.contexte.ConfigurerTraducteurUT(n);
                owner.contexte.pv.Canvas.Children.Add(n);
                owner.contexte.UpdateTransform();
            }
        }

        internal void OnInfoVisibilityClick(object sV, RoutedEventArgs eV)
        {
            // Collapsed, rather than Hidden, means the hidden label also gives up its layout
            // space.
            owner.contexte.nouveauTrad.InfoLabelContainer.Visibility = (itemVisuInfo.IsChecked ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// Because the item is checkable, WPF has already flipped `IsChecked` when Click fires, so
        /// the handler stores the new state. The other beam handlers below follow the same pattern.
        /// </summary>
        internal void OnAScanClick(object _, RoutedEventArgs __)
        {
            bs.ShowAScan = chkAScan.IsChecked;
            owner.contexte.UpdateTransform();
        }

        internal void OnTransmittedClick(object _, RoutedEventArgs __)
        {
            bs.ShowTransmitted = chkT.IsChecked;
            owner.contexte.UpdateTransform();
        }

        internal void OnConversionClick(object _, RoutedEventArgs __)
        {
            bs.ShowConversion = chkC.IsChecked;
            owner.contexte.UpdateTransform();
        }

        internal void OnSurfaceWaveClick(object _, RoutedEventArgs __)
        {
            bs.ShowSurfaceWave = chkS.IsChecked;
            owner.contexte.UpdateTransform();
        }

        internal void OnDiffractionClick(object _, RoutedEventArgs __)
        {
            bs.ShowDiffraction = chkDiffraction.IsChecked;
            owner.contexte.UpdateTransform();
        }

        internal void OnBackwallEchoClick(object _, RoutedEventArgs __)
        {
            bs.ShowBackwallEcho = chkFond.IsChecked;
            owner.contexte.UpdateTransform();
        }

        internal void OnLargeur6dBClick(object _, RoutedEventArgs __)
        {
            bs.ShowLargeur6dB = chk6dB.IsChecked;
            owner.contexte.UpdateTransform();
        }
    }
}
