/*
 * Builds an on-screen flaw detector for one TraducteurInfo and adds it to the drawing Canvas.
 * CreerInterfacePosteUS puts a two-column grid inside a styled casing: the left column holds the
 * A-scan screen, its control buttons and the bottom tools, the right column holds the readouts,
 * the material list and the gain box, and a footer spans both columns. Each builder stores the
 * controls it creates on trad (GateRect, AScanSignal, ScreenCanvas, readouts, button references),
 * and later updates reach them through that object. Gain, material and zoom-reset actions write to
 * trad and then call MettreAJourAScan at trad.LastProbePos. The PORTE and MULTI buttons call
 * UpdateDacCurve with the same 230 × 200 view that CreateScreen uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public partial class UTModule
    {
        private TraducteurInfo _traducteurSourceEnAttente = null;
        private readonly MainWindow _context;

        private List<Point> _currentSurfacePoints;
        private List<Point> _currentBottomPoints;
        private PointCollection _currentSurfacePointCollection;
        private PointCollection _currentBottomPointCollection;
        private Action<Point> _insererCoupleJauneCallback;

        // Variables d'état pour le tracé
        private bool _enModePosePalpeur = false;
        private Button _btnPoserPalpeur = null;

        // Cache pour optimiser le tracé
        private double _cachedStartY;
        private double _cachedScaleX;
        private double _cachedScaleY;

        /// <summary>
        /// Each call builds a complete instrument for the given probe and overwrites the control
        /// references held on trad with the new ones.
        /// </summary>
        private void CreerInterfacePosteUS(TraducteurInfo trad, Point startPos)
        {
            // 1. Création du Cadre (Casing)
            var border = CreateCasing(380, 335, startPos);

            // 2. Grille Principale
            var grid = CreateMainGrid();
            // The grid is the casing's only child, and every other element is placed inside it by
            // row and column.
            border.Child = grid;

            // 3. Panneau de Gauche (Écran + Contrôles)
            var leftPanel = CreateLeftPanel(trad);
            Grid.SetColumn(leftPanel, 0);
            grid.Children.Add(leftPanel);

            // 4. Panneau de Droite (Valeurs + Portes + Matériau)
            var rightPanel = CreateRightPanel(trad);
            Grid.SetColumn(rightPanel, 1);
            grid.Children.Add(rightPanel);

            // 5. Pied de Page et Sélection Temps-Réel (En bas de toute la grille)
            var footer = CreateFooter(trad);
            Grid.SetRow(footer, 1);
            Grid.SetColumnSpan(footer, 2);
            grid.Children.Add(footer);

            // 6. Drag & Drop
            EnableDragBehavior(border);
            // The MULTI and PORTE handlers only call UpdateDacCurve while USUnitContainer is
            // non-null, so storing the casing here enables their redraws.
            trad.USUnitContainer = border;
            // The casing is added to the drawing Canvas last, after the whole tree is built and
            // drag handling is attached.
            Canvas.Children.Add(border);
        }

        /// <summary>
        /// Positions the casing relative to startPos, 80 px to the right and 300 px above it. For
        /// example, a start of (100, 400) gives left 180 and top 100. Z-index 500 draws it over any
        /// sibling with a lower z-index, and Tag marks the border with "US_UNIT".
        /// </summary>
        private Border CreateCasing(double width, double height, Point startPos)
        {
            var border = new Border
            {
                Width = width, Height = height,
                Background = new LinearGradientBrush(Color.FromRgb(60, 60, 60), Color.FromRgb(30, 30, 30), 90),
                BorderBrush = Brushes.Black, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 5, Opacity = 0.5 },
                Tag = "US_UNIT"
            };
            Canvas.SetLeft(border, startPos.X + 80);
            Canvas.SetTop(border, startPos.Y - 300);
            Panel.SetZIndex(border, 500);
            return border;
        }

        /// <summary>
        /// The 2 : 1 star columns give the screen side two thirds of the inner width. Row 1 is
        /// Auto-sized, so the footer takes its natural height and row 0 fills whatever height
        /// remains in the casing.
        /// </summary>
        private Grid CreateMainGrid()
        {
            var grid = new Grid();
            // Colonne Gauche (Écran) plus large, Colonne Droite (Valeurs + Matériau)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Largeur ajustée

            // Ligne 0 pour le contenu (Écran/Valeurs/Matériau)
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Ligne 1 pour le pied de page (Lock/Sélection) qui s'étend sur 2 colonnes
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            return grid;
        }

        private StackPanel CreateLeftPanel(TraducteurInfo trad)
        {
            // This right margin of 5 pairs with the right panel's left margin of 5 to form the gap
            // between the two columns.
            var panel = new StackPanel { Margin = new Thickness(0, 0, 5, 0) };

            // 1. Écran A-Scan (Agrandi) et récupération du Canvas interne
            var (screenBorder, screenCanvas) = CreateScreen(trad);

            // CreateScreen returns its inner canvas separately because the border only exposes it
            // as Child. That same canvas is then passed to the control buttons.
            panel.Children.Add(screenBorder);

            // 2. Boutons de Contrôle (RECT / PORTE / ZOOM)
            panel.Children.Add(CreateControlButtons(trad, screenCanvas));

            // 3. Outils du bas
            panel.Children.Add(CreateBottomTools(trad));

            return panel;
        }

        /// <summary>
        /// Builds the black A-scan screen. Children are added in a fixed order: graticule, then
        /// gate label and rectangle, then the green signal, then the DAC curves. Later Canvas
        /// children draw over earlier ones, so the signal and the curves appear on top of the gate.
        /// The 230 × 200 view is the coordinate space for everything drawn here.
        /// </summary>
        private (Border, Canvas) CreateScreen(TraducteurInfo trad)
        {
            // --- 1. Cadre et Canvas Principal ---
            var screenBorder = new Border
            {
                Background = Brushes.Black, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(2),
                Height = 200, ClipToBounds = true
            };

            var screenCanvas = new Canvas { Background = Brushes.Transparent };
            screenBorder.Child = screenCanvas;

            // --- 2. Graticule ---
            double wView = 230, hView = 200;
            // hView equals the border's fixed Height of 200. wView is not read from the layout,
            // and anything drawn past the screen's actual width is clipped by ClipToBounds.
            DrawGraticule(screenCanvas, wView, hView);

            // --- 3. Gestionnaire de portes (Initialise les valeurs, crée le rectangle de porte unique) ---
            InitGate(trad, screenCanvas, wView, hView);

            // Double clic : retour au zoom par défaut
            screenCanvas.MouseLeftButtonDown += (s, e) =>
            {
                // A double click clears the zoom. ZoomWidth 0 makes the gate mapping fall back to
                // the full range PS, starting from ZoomStart 0. The scan is redrawn at the last
                // probe position so the change shows without moving the probe.
                if (e.ClickCount == 2)
                {
                    trad.ZoomStart = 0;
                    trad.ZoomWidth = 0;
                    // On force la mise à jour du scan avec le zoom de retour à 0
                    MettreAJourAScan(trad, trad.LastProbePos, 0);
                }
            };

            // --- 4. Signal A-Scan (Vert) ---
            trad.AScanSignal = new Polyline
            {
                Stroke = Brushes.Lime, StrokeThickness = 1.5,
            };
            screenCanvas.Children.Add(trad.AScanSignal);

            // --- 5. DAC Curve (S'assurer que l'UI est bien là si CreateScreen est rappelée) ---
            if (trad.DacVisualCurve != null)
            {
                // These checks keep a curve that trad already owns from being added to this canvas
                // a second time. The −6 dB and −12 dB curves are optional and are only added when
                // present.
                if (!screenCanvas.Children.Contains(trad.DacVisualCurve))
                {
                    (VisualTreeHelper.GetParent(trad.DacVisualCurve) as Panel)?.Children.Remove(trad.DacVisualCurve);
                    screenCanvas.Children.Add(trad.DacVisualCurve);
                }
                if (trad.DacCurveMinus6dB != null && !screenCanvas.Children.Contains(trad.DacCurveMinus6dB))
                {
                    (VisualTreeHelper.GetParent(trad.DacCurveMinus6dB) as Panel)?.Children.Remove(trad.DacCurveMinus6dB);
                    screenCanvas.Children.Add(trad.DacCurveMinus6dB);
                }
                if (trad.DacCurveMinus12dB != null && !screenCanvas.Children.Contains(trad.DacCurveMinus12dB))
                {
                    (VisualTreeHelper.GetParent(trad.DacCurveMinus12dB) as Panel)?.Children.Remove(trad.DacCurveMinus12dB);
                    screenCanvas.Children.Add(trad.DacCurveMinus12dB);
                }
                // The curves are positioned with the same 230 × 200 view as the gate, so both line
                // up on the screen.
                UpdateDacCurve(trad, wView, hView); // Mise à jour de la position
            }

            // --- 6. Nettoyage et Affichage Final ---
            trad.ScreenCanvas = screenCanvas; // S'assurer que la référence est à jour

            return (screenBorder, screenCanvas);
        }

        /// <summary>
        /// Creates the single gate rectangle, its percentage label and a redraw action that turns
        /// the gate values on trad into pixels. The action is passed to SetupGateMouseEvents
        /// together with the label, then called once at the end for the first drawing. The
        /// rectangle starts hidden while DAC mode is active.
        /// </summary>
        private void InitGate(TraducteurInfo trad, Canvas screenCanvas, double wView, double hView)
        {
            // 1. Configuration du Texte
            var tbGateVal = new TextBlock
            {
                Foreground = Brushes.Lime, FontSize = 10, FontWeight = FontWeights.Bold, IsHitTestVisible = false, Text = "---", Visibility = Visibility.Collapsed
            };
            // The label ignores hit testing, so mouse input near the gate's top edge reaches the
            // elements beneath it. It starts collapsed.
            screenCanvas.Children.Add(tbGateVal);

            // 2. CRÉATION UNIQUE DE LA FORME "RECTANGLE"

            // On crée UNE SEULE fois l'objet Rectangle
            trad.GateRect = new Rectangle
            {
                Height = hView,
                Stroke = Brushes.Lime,
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(50, 0, 255, 0)),
                Cursor = Cursors.SizeAll,
                Visibility = trad.IsDacActive ? Visibility.Hidden : Visibility.Visible,
                ToolTip =
                    "DOUBLE CLIC = ZOOM\n" +
                    "----------------\n" +
                    "Glisser Centre = Déplacer\n" +
                    "Glisser Droite = Largeur\n" +
                    "Glisser Haut/Bas = Seuil"
            };

            screenCanvas.Children.Add(trad.GateRect);

            // 3. Fonction de mise à jour
            Action MajGraphique = () =>
            {
                // Gestion du ZOOM
                double startRef = trad.ZoomStart;
                // When ZoomWidth is positive, the gate is drawn against the zoomed window.
                // Otherwise it is drawn against the full range PS, starting from ZoomStart.
                double rangeRef = (trad.ZoomWidth > 0) ? trad.ZoomWidth : trad.PS;

                // === SEUIL 100% ===
                double y = hView * (1.0 - trad.GateLevel);
                // GateLevel is a fraction of screen height. For example, 0.8 gives y = 200 × 0.2 =
                // 40, so the rectangle runs from 40 down to the bottom and is 160 px tall. The
                // clamp keeps levels outside 0 to 1 on the screen.
                y = Math.Clamp(y, 0, hView);

                // With no zoom and PS 100, GateStart 50 and GateWidth 20 give x = 0.5 × 230 = 115
                // and width = 0.2 × 230 = 46.
                double x = ((trad.GateStart - startRef) / rangeRef) * wView;
                double width = (trad.GateWidth / rangeRef) * wView;

                // A gate that starts left of the window loses its hidden part: x −30 with width 46
                // becomes x 0 with width 16. The right side is cut at the screen edge, and any
                // width below 2 px is raised to 2, so the rectangle never gets a zero or negative
                // width.
                if (x < 0) { width += x; x = 0; }
                if (width > wView - x) width = wView - x;
                if (width < 2) width = 2;

                // Application directe sur l'objet unique
                Canvas.SetLeft(trad.GateRect, x);
                Canvas.SetTop(trad.GateRect, y);
                trad.GateRect.Width = width;
                // Height follows y, so the rectangle always reaches the bottom of the screen and
                // its top edge marks the threshold.
                trad.GateRect.Height = Math.Max(0, hView - y);

                // Mise à jour du texte
                tbGateVal.Text = $"{(trad.GateLevel * 100.0):F0} %";
                // The label sits 14 px above the threshold line and ends near the gate's right
                // edge. A GateLevel of 0.8 reads "80 %".
                Canvas.SetTop(tbGateVal, y - 14);
                Canvas.SetLeft(tbGateVal, x + width - 28);
            };

            // 4. Gestion des Événements
            SetupGateMouseEvents(trad, screenCanvas, tbGateVal, MajGraphique);

            // 5. Premier appel pour dessiner le rectangle
            MajGraphique();
        }

        /// <summary>
        /// Builds the readout column. Every text block created here is stored on trad, so it can be
        /// updated later through that object without searching the visual tree.
        /// </summary>
        private StackPanel CreateRightPanel(TraducteurInfo trad)
        {
            var panel = new StackPanel { Margin = new Thickness(5, 0, 0, 0) };

            // Cartouche spécifique à l'unité US
            trad.TxtRangePS = new TextBlock
            {
                Text = $"RANGE: {trad.PS:F0}mm",
                Foreground = Brushes.Yellow,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // The range text is formatted from PS once, with no decimals. For example, PS 250.4
            // shows "RANGE: 250mm".
            panel.Children.Add(trad.TxtRangePS);

            // Valeurs calculées
            panel.Children.Add(CreateValueBox("SA (Parcours)", out var txtSound, Brushes.Cyan));
            // CreateValueBox hands back its value TextBlock through out, and each one is kept on
            // trad right after.
            trad.TxtSoundPath = txtSound;

            panel.Children.Add(CreateValueBox("PA (Dist. Proj.)", out var txtDist, Brushes.Cyan));
            trad.TxtSurfaceDist = txtDist;

            panel.Children.Add(CreateValueBox("DA (Prof.)", out var txtDepth, Brushes.Cyan));
            trad.TxtDepth = txtDepth;

            panel.Children.Add(CreateValueBox("LA (Bond)", out var txtLeg, Brushes.Lime));
            trad.TxtLeg = txtLeg;

            // Amplitude du Pic
            panel.Children.Add(CreateValueBox("Amplitude %", out var txtAmpl, Brushes.Lime));
            trad.TxtAmplitude = txtAmpl;

            // Sélecteur Matériau (Crucial pour l'affaiblissement)
            panel.Children.Add(CreateMaterialSelector(trad));

            // Le Gain (Crucial pour la Noria d'écho)
            panel.Children.Add(new Rectangle { Height = 5, Visibility = Visibility.Hidden });

            trad.TxtRefGain = new TextBlock
            {
                Text = $"Réf R100: {trad.ReferenceGain:F1} dB",
                Foreground = Brushes.Gray,
                FontSize = 9,
                FontStyle = FontStyles.Italic,
                HorizontalAlignment = HorizontalAlignment.Left, // Alignement à gauche
                Margin = new Thickness(0, 2, 0, 0)
            };
            panel.Children.Add(trad.TxtRefGain);

            // The gain box sits last in the column, directly under the reference-gain line.
            panel.Children.Add(CreateGainControl(trad)); // Le boîtier de Gain

            return panel;
        }

        /// <summary>
        /// Builds the gain stepper: ▼ and ▲ change Gain by 0.2 dB, and the text box accepts a typed
        /// value on Enter or when it loses focus. Every path ends in RefreshGain. That rewrites the
        /// box in the "0.0 dB" format and redraws the scan at the last probe position, so the box
        /// always shows the value in use.
        /// </summary>
        private StackPanel CreateGainControl(TraducteurInfo trad)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 0, 0)
            };

            var txtGain = new TextBox
            {
                Text = $"{trad.Gain:F1} dB",
                Width = 60,
                Height = 22,
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.Bold,
                Background = Brushes.Black,
                Foreground = Brushes.Orange,
                BorderBrush = Brushes.Gray,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            trad.TxtGainInput = txtGain;

            Action RefreshGain = () =>
            {
                txtGain.Text = $"{trad.Gain:F1} dB";
                MettreAJourAScan(trad, trad.LastProbePos, 0);
            };

            // The down step is floored at 0, so from 0.1 dB it gives 0 rather than −0.1. The up
            // step has no ceiling here.
            var btnMoins = CreateMiniButton("▼", () => { trad.Gain = Math.Max(0, trad.Gain - 0.2); RefreshGain(); });
            var btnPlus = CreateMiniButton("▲", () => { trad.Gain += 0.2; RefreshGain(); });

            Action ValidateText = () =>
            {
                // Normalises typed input before parsing. For example, "12,5 dB" becomes "12.5",
                // and turning commas into dots lets both decimal marks parse with the invariant
                // culture.
                string t = txtGain.Text.ToUpper().Replace("DB", "").Replace(" ", "").Trim().Replace(",", ".");

                // Negative entries are raised to 0. If parsing fails, the gain is left unchanged
                // and RefreshGain still runs, which resets the box to the current value.
                if (double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
                {
                    trad.Gain = Math.Max(0, val);
                }
                RefreshGain();
            };

            txtGain.KeyDown += (s, e) => { if (e.Key == Key.Enter) { ValidateText(); Keyboard.ClearFocus(); } };
            txtGain.LostFocus += (s, e) => ValidateText();

            // The panel carries its text box in Tag, so code holding only the panel can reach it.
            panel.Tag = txtGain;

            panel.Children.Add(btnMoins);
            panel.Children.Add(txtGain);
            panel.Children.Add(btnPlus);

            return panel;
        }

        /// <summary>
        /// Builds the material list. Each item's Tag holds an attenuation that is written to
        /// trad.AttenuationMatiere on selection, before the scan is redrawn.
        /// </summary>
        private StackPanel CreateMaterialSelector(TraducteurInfo trad)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 0)
            };

            var cb = new ComboBox
            {
                Width = 110,
                Height = 20,
                FontSize = 10,
                Background = Brushes.DarkGray
            };

            // Valeurs d'atténuation approximatives en dB/mm pour l'exemple
            cb.Items.Add(new ComboBoxItem { Content = "Acier Doux", Tag = 0.004 });
            cb.Items.Add(new ComboBoxItem { Content = "Acier Forgé (A508 Cl.3/ 18MND5)", Tag = 0.020, IsSelected = true });
            cb.Items.Add(new ComboBoxItem { Content = "Acier Laminé (A533 Gr.B)", Tag = 0.020 });
            cb.Items.Add(new ComboBoxItem { Content = "Acier Moulé (A216gr. WCC)", Tag = 0.035 });
            cb.Items.Add(new ComboBoxItem { Content = "Fonte", Tag = 0.060 });
            cb.Items.Add(new ComboBoxItem { Content = "Plexiglass", Tag = 0.150 });
            trad.AttenuationMatiere = 0.020; // Acier Forgé, sélectionné avant l'abonnement ci-dessous

            cb.SelectionChanged += (s, e) =>
            {
                // The pattern requires both a ComboBoxItem and a double Tag, and every Tag here is
                // a double literal. For example, picking Fonte sets 0.060.
                if (cb.SelectedItem is ComboBoxItem item && item.Tag is double val)
                {
                    trad.AttenuationMatiere = val;
                    MettreAJourAScan(trad, trad.LastProbePos, 0); // Force le recalcul de l'amplitude
                }
            };

            panel.Children.Add(cb);
            return panel;
        }

        /// <summary>
        /// Places RECT, PORTE/CAD, ZOOM and MULTI in columns 0, 2, 4 and 6, separated by fixed 5 px
        /// columns. The button columns share the remaining width in the ratio 1 : 1 : 0.8 : 0.6.
        /// MULTI is enabled only while DAC mode is on, both at creation and after each PORTE click.
        /// </summary>
        private Grid CreateControlButtons(TraducteurInfo trad, Canvas screenCanvas)
        {
            var grid = new Grid { Margin = new Thickness(0, 5, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.8, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.6, GridUnitType.Star) }); // Colonne pour MULTI

            // Bouton HF/RECT (Chariot unique)
            var btnHF = new Button
            {
                Content = "RECT", Height = 25, FontSize = 9, FontWeight = FontWeights.Bold,
                Background = Brushes.DimGray, Foreground = Brushes.White
            };

            // Bouton PORTE/DAC
            var btnPorte = new Button
            {
                Content = trad.IsDacActive ? "CAD" : "PORTE",
                Height = 25, FontSize = 9, FontWeight = FontWeights.Bold,
                Background = trad.IsDacActive ? Brushes.DarkCyan : Brushes.DimGray,
                Foreground = Brushes.White
            };

            // Bouton ZOOM
            var btnZoom = new Button
            {
                Content = "ZOOM",
                Height = 25,
                FontSize = 8,
                FontWeight = FontWeights.Bold,
                Background = Brushes.DodgerBlue,
                Foreground = Brushes.White,
                Cursor = Cursors.Hand
            };

            // Bouton MULTI (Toggle Noria d'Échos)
            var btnMulti = new Button
            {
                Height = 25,
                Background = Brushes.DimGray,
                IsEnabled = trad.IsDacActive // Est désactivé si le DAC est inactif
            };

            // Store references in trad
            trad.BtnPorteRef = btnPorte;
            trad.BtnMultiRef = btnMulti;

            // --- LOGIQUE ET ASSERVISSEMENT DES BOUTONS ---

            btnHF.Click += (s, e) =>
            {
                // This handler flips IsHFMode and restyles the button only. It does not redraw the
                // scan.
                trad.IsHFMode = !trad.IsHFMode;
                btnHF.Content = trad.IsHFMode ? "HF" : "RECT";
                btnHF.Background = trad.IsHFMode ? Brushes.DarkOrange : Brushes.DimGray;
            };

            btnZoom.Click += (s, e) =>
            {
                HandleZoomClick(trad);
            };

            // Fonction de création de l'icône pour le bouton MULTI
            Func<bool, Path> GetMultiIcon = (isMulti) => {
                // Draws the MULTI icon as three stacked arcs in yellow when extra DAC curves are
                // shown, and one grey arc otherwise. Stretch.Uniform fits either geometry into 16
                // × 16.
                string data = isMulti
                    ? "M0,12 Q10,2 20,12 M0,8 Q10,-2 20,8 M0,4 Q10,-6 20,4"
                    : "M0,8 Q10,-2 20,8";

                return new Path
                {
                    Data = Geometry.Parse(data),
                    Stroke = isMulti ? Brushes.Yellow : Brushes.Gray,
                    StrokeThickness = 1.5,
                    Stretch = Stretch.Uniform,
                    Width = 16,
                    Height = 16
                };
            };

            // The icon starts from the current ShowExtraDacCurves value, so a rebuilt unit shows
            // the existing state.
            btnMulti.Content = GetMultiIcon(trad.ShowExtraDacCurves);

            btnMulti.Click += (s, e) =>
            {
                trad.ShowExtraDacCurves = !trad.ShowExtraDacCurves;
                btnMulti.Content = GetMultiIcon(trad.ShowExtraDacCurves);

                if (trad.USUnitContainer != null)
                {
                    // The 230 × 200 size must match the view used in CreateScreen, or the curves
                    // would be scaled to a different screen than the gate.
                    UpdateDacCurve(trad, 230, 200);
                }
            };


            btnPorte.Click += (s, e) =>
            {
                // Turning DAC mode on hides the gate rectangle and shows the main DAC curve, and
                // turning it off does the reverse, so only one of the two is visible. The −6 dB
                // and −12 dB curves are not changed in this handler.
                var newGate = !trad.IsDacActive;
                trad.IsDacActive = newGate;
                btnPorte.Content = newGate ? "CAD" : "PORTE";
                btnPorte.Background = newGate ? Brushes.DarkCyan : Brushes.DimGray;

                // Synchroniser l'UI de la porte avec DAC.
                trad.GateRect.Visibility = newGate ? Visibility.Hidden : Visibility.Visible;

                if (trad.DacVisualCurve != null)
                {
                    trad.DacVisualCurve.Visibility = newGate ? Visibility.Visible : Visibility.Hidden;
                }

                // Asserver le bouton MULTI sur l'état du DAC
                btnMulti.IsEnabled = newGate;

                // Mettre à jour l'affichage immédiatement
                if (trad.USUnitContainer != null)
                {
                    // The curves are redrawn with the same 230 × 200 view as in the MULTI handler,
                    // so they refresh as soon as the mode changes.
                    UpdateDacCurve(trad, 230, 200);
                }
            };

            Grid.SetColumn(btnHF, 0);
            grid.Children.Add(btnHF);
            Grid.SetColumn(btnPorte, 2);
            grid.Children.Add(btnPorte);
            Grid.SetColumn(btnZoom, 4);
            grid.Children.Add(btnZoom);
            Grid.SetColumn(btnMulti, 6); // Placement dans la colonne finale
            grid.Children.Add(btnMulti);
            return grid;
        }
    }
}
