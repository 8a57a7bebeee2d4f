/*
 * Builds the bottom toolbar, the footer and the oscilloscope graticule for a transducer view, and
 * wires the interactions that change its TraducteurInfo: gate drag and resize, the AUTO 80 % gain
 * step, the zoom dialog and DAC load and save. Each handler edits fields on the shared
 * TraducteurInfo and then calls MettreAJourAScan to redraw the trace. Gate and drag handlers keep
 * their mode and last mouse position in closure variables shared by the press, move and release
 * lambdas. DAC files are JSON read into DacData and checked before any state is changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using Path = System.Windows.Shapes.Path;
using WpfColor = System.Windows.Media.Color;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace MiniVectorDraw
{
    public partial class UTModule
    {
        /// <summary>
        /// Lays out, left to right, the load and save frames, the AUTO 80 % button and the AVG
        /// display, and stores the AVG text block on trad so that other code can write the running
        /// average into it.
        /// </summary>
        private StackPanel CreateBottomTools(TraducteurInfo trad)
        {
            var container = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };

            // --- BOUTONS TOOL (OPEN / SAVE) ---

            // 1. Charger DAC
            var brdLoad = CreateToolFrame(26, true); brdLoad.Margin = new Thickness(0, 0, 0, 0); brdLoad.Padding = new Thickness(3, 2, 3, 2);
            brdLoad.ToolTip = "Charger une DAC";
            var icoLoad = new Path { Fill = Brushes.Gold, Stretch = Stretch.Uniform, Data = Geometry.Parse("M19,20H4C2.89,20 2,19.1 2,18V6C2,4.89 2.89,4 4,4H10L12,6H19A2,2 0 0,1 21,8H21.03C21.5,8 21.96,8.13 22.37,8.38C22.77,8.63 23.09,9 23.27,9.45L24.93,13.3C25.42,14.53 25.13,15.76 24.3,16.7C23.47,17.65 22.3,18.26 21,18.26L5.16,18.26L4.35,19.63C4.16,19.86 3.88,20 3.58,20H19V20Z M4,6V16.63L7.76,10.37C8.04,9.9 8.54,9.6 9.1,9.6H19V8H4Z") };
            brdLoad.Child = icoLoad;
            // Marking the press handled stops it from bubbling to parent handlers; the action
            // itself runs on release, as for the save frame.
            brdLoad.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            brdLoad.MouseLeftButtonUp += (s, e) => { e.Handled = true; HandleLoadDac(trad); };
            container.Children.Add(brdLoad);

            // 2. Sauvegarder DAC
            var brdSave = CreateToolFrame(26, true); brdSave.Margin = new Thickness(5, 0, 0, 0); brdSave.Padding = new Thickness(3, 2, 3, 2);
            brdSave.ToolTip = "Sauvegarder la DAC"; 
            var icoSave = new Path { Fill = Brushes.LightSkyBlue, Stretch = Stretch.Uniform, Data = Geometry.Parse("M17,3H5C3.89,3 3,3.89 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19V7L17,3Z M12,19C10.34,19 9,17.66 9,16C9,14.34 10.34,13 12,13C13.66,13 15,14.34 15,16C15,17.66 13.66,19 12,19Z M15,9H5V5H15V9Z") };
            brdSave.Child = icoSave;
            brdSave.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            brdSave.MouseLeftButtonUp += (s, e) => { e.Handled = true; HandleSaveDac(trad); };
            container.Children.Add(brdSave);

            // 3. Bouton Avancé : AUTO 80% (Ajuste le gain pour amener le signal à 80%)
            var btnAuto80 = new Button { Content = "AUTO 80 %", Height = 26, Width = 65, Background = Brushes.DarkOrange, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize=10, Margin=new Thickness(5,0,0,0), Cursor=Cursors.Hand, ToolTip="Monter le Signal à 80%" };
            btnAuto80.Click += (s, e) => HandleAuto80(trad);
            container.Children.Add(btnAuto80);

            // --- COMPTEUR MOYENNE (AVG) ---
            var brdAvg = CreateToolFrame(26); // Hauteur fixe
            brdAvg.Margin = new Thickness(5, 0, 0, 0);
            brdAvg.Background = Brushes.Black;
            brdAvg.MinWidth = 95; // Largeur min pour que ça ressemble à un afficheur

            var panAvg = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            panAvg.Children.Add(new TextBlock { Text = "AVG:", Foreground = Brushes.Gray, FontSize = 10, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
            // Shows "--" until other code writes a value through trad.TxtAvg.
            trad.TxtAvg = new TextBlock { Text = "--", Foreground = Brushes.Magenta, FontSize = 12, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            panAvg.Children.Add(trad.TxtAvg);
            brdAvg.Child = panAvg;
            container.Children.Add(brdAvg);

            return container;
        }

        /// <summary>
        /// The three flags and lastPos are captured by all three lambdas, so one press picks a
        /// single mode that the following moves apply until release.
        /// </summary>
        private void SetupGateMouseEvents(TraducteurInfo trad, Canvas screenCanvas, TextBlock tbGateVal, Action updateVisual)
        {
            bool isDragging = false, isResizing = false, isThreshold = false;
            Point lastPos = new Point();

            trad.GateRect.MouseLeftButtonDown += (s, e) =>
            {
                // A double click zooms the trace onto the gate's current span instead of starting
                // a drag.
                if (e.ClickCount == 2)
                {
                    trad.ZoomStart = trad.GateStart;
                    trad.ZoomWidth = trad.GateWidth;
                    MettreAJourAScan(trad, trad.LastProbePos, 0);
                    e.Handled = true;
                    return;
                }

                tbGateVal.Visibility = Visibility.Visible;
                trad.GateRect.CaptureMouse();
                lastPos = e.GetPosition(screenCanvas);
                // Hit test against the gate rectangle. For example, a gate with left 50 and width
                // 100 clicked at X=145 gives relativeX 95, and |100-95| = 5 < 10 selects resize. A
                // press within 10 px of the top edge moves only the threshold, and anywhere else
                // moves the whole gate.
                double gateRight = trad.GateRect.Width;
                double relativeX = lastPos.X - Canvas.GetLeft(trad.GateRect);
                if (Math.Abs(gateRight - relativeX) < 10) { isResizing = true; trad.GateRect.Cursor = Cursors.SizeWE; }
                else if (Math.Abs(lastPos.Y - Canvas.GetTop(trad.GateRect)) < 10) { isThreshold = true; trad.GateRect.Cursor = Cursors.SizeNS; }
                else { isDragging = true; trad.GateRect.Cursor = Cursors.SizeAll; }
                e.Handled = true;
            };

            trad.GateRect.MouseMove += (s, e) =>
            {
                // Moves count only while this element holds the capture taken on press, so
                // hovering without a button does nothing.
                if (!trad.GateRect.IsMouseCaptured) return;
                Point currentPos = e.GetPosition(screenCanvas);
                double dx = currentPos.X - lastPos.X;
                double dy = currentPos.Y - lastPos.Y;
                
                // Converts pixels to mm over the visible span: the zoom width when zoomed,
                // otherwise the full range PS, spread over the same 230 px width that
                // UpdateDacCurve receives. With PS 100 and no zoom, 23 px of drag gives 10 mm.
                double psPerPixel = (trad.ZoomWidth > 0 ? trad.ZoomWidth : trad.PS) / 230.0;
                // 0.005 per pixel means 200 px covers the whole level range 0 to 1. Moving up
                // (negative dy) raises the level.
                double levelPerPixel = 0.005;

                // Width is kept at 1 mm or more and the start at 0 or more. There is no upper
                // limit on either here.
                if (isResizing) trad.GateWidth = Math.Max(1, trad.GateWidth + dx * psPerPixel);
                else if (isDragging) { trad.GateStart = Math.Max(0, trad.GateStart + dx * psPerPixel); trad.GateLevel -= dy * levelPerPixel; }
                else if (isThreshold) trad.GateLevel -= dy * levelPerPixel;

                // Clamped after every mode, so dragging past the top or bottom pins the level at 1
                // or 0.
                trad.GateLevel = Math.Clamp(trad.GateLevel, 0, 1);
                updateVisual();
                MettreAJourAScan(trad, trad.LastProbePos, 0);
                // Storing the position each move makes dx and dy incremental deltas rather than
                // totals since the press.
                lastPos = currentPos;
            };

            // Clears every mode flag so the next press starts a fresh hit test, and restores the
            // idle hand cursor.
            trad.GateRect.MouseLeftButtonUp += (s, e) => { isDragging = false; isResizing = false; isThreshold = false; tbGateVal.Visibility = Visibility.Hidden; trad.GateRect.ReleaseMouseCapture(); trad.GateRect.Cursor = Cursors.Hand; };
        }

        /// <summary>
        /// Reads the displayed amplitude back from TxtAmplitude instead of a numeric field, so it
        /// depends on that text being a number with an optional "%".
        /// </summary>
        private void HandleAuto80(TraducteurInfo trad)
        {
            if (trad.TxtAmplitude == null) return;
            string ampStr = trad.TxtAmplitude.Text.Replace("%", "").Trim();
            // Readings of 0.5 % or less, or text that does not parse, take the fixed +6 dB branch,
            // because a ratio against a near-zero amplitude would give a huge jump.
            if (double.TryParse(ampStr, out double currentAmp) && currentAmp > 0.5)
            {
                double ratio = 80.0 / currentAmp;
                // Amplitude scales as 10^(dB/20). At 40 % the ratio is 2 and the step is +6.02 dB.
                // At 160 % the ratio is 0.5 and the step is -6.02 dB.
                double gainNeeded = 20.0 * Math.Log10(ratio);
                trad.Gain += gainNeeded;

                // The gain is kept within 0 to 110 dB after the step.
                if (trad.Gain < 0) trad.Gain = 0; 
                if (trad.Gain > 110) trad.Gain = 110;
                if (trad.TxtGainInput != null) trad.TxtGainInput.Text = $"{trad.Gain:F1} dB";
                MettreAJourAScan(trad, trad.LastProbePos, 0);
            }
            else
            {
                // Si rien ou bruit trop faible, on monte un peu plus fort par défaut (+6dB)
                trad.Gain += 6;
                // This branch only raises the gain, so only the upper bound is checked.
                if (trad.Gain > 110) trad.Gain = 110;
                if (trad.TxtGainInput != null) trad.TxtGainInput.Text = $"{trad.Gain:F1} dB";
                MettreAJourAScan(trad, trad.LastProbePos, 0);
            }
        }


        /// <summary>
        /// Lets any element be dragged on the module's Canvas. clickOffset keeps the grab point
        /// inside the element, so the element does not jump so that its corner sits under the
        /// cursor.
        /// </summary>
        private void EnableDragBehavior(UIElement element)
        {
            bool isDragging = false; Point clickOffset = new Point();
            element.MouseLeftButtonDown += (s, e) => { isDragging = true; clickOffset = e.GetPosition(element); element.CaptureMouse(); e.Handled = true; };
            // Positions are read relative to the module's Canvas, which is assumed to be the
            // element's parent for SetLeft and SetTop to line up.
            element.MouseMove += (s, e) => { if (isDragging) { Point newPos = e.GetPosition(Canvas); Canvas.SetLeft(element, newPos.X - clickOffset.X); Canvas.SetTop(element, newPos.Y - clickOffset.Y); } };
            element.MouseLeftButtonUp += (s, e) => { isDragging = false; element.ReleaseMouseCapture(); };
        }

        /// <summary>
        /// Draws nine vertical and nine horizontal lines at each tenth of w and h.
        /// </summary>
        private void DrawGraticule(Canvas c, double w, double h)
        {
            for (int i = 1; i < 10; i++)
            {
                c.Children.Add(new Line() { X1 = i * (w / 10.0), Y1 = 0, X2 = i * (w / 10.0), Y2 = h, Stroke = Brushes.DarkGreen, StrokeThickness = 0.5, Opacity = 0.5 });
                c.Children.Add(new Line() { X1 = 0, Y1 = i * (h / 10.0), X2 = w, Y2 = i * (h / 10.0), Stroke = Brushes.DarkGreen, StrokeThickness = 0.5, Opacity = 0.5 });
            }
            // Places dots on the inner grid intersections but skips every point on the fifth row
            // or column, so 81 minus 17 leaves 64 dots.
            for (int x = 1; x < 10; x++) { for (int y = 1; y < 10; y++) { if (x != 5 && y != 5) { var dot = new Ellipse { Width = 1, Height = 1, Fill = Brushes.Yellow, Opacity = 0.4 }; Canvas.SetLeft(dot, x * (w / 10.0)); Canvas.SetTop(dot, y * (h / 10.0)); c.Children.Add(dot); } } }
        }
        /// <summary>
        /// With handCursor, hovering turns a Path child orange, and leaving always sets it to Gold.
        /// Frames without a Path child only get the cursor.
        /// </summary>
        private Border CreateToolFrame(double height, bool handCursor = false)
        {
            var brd = new Border { Height = height, Background = Brushes.Gray, BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Padding = new Thickness(3), Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 2, Opacity = 0.4 } };
            if (handCursor) {
                brd.Cursor = Cursors.Hand;
                brd.MouseEnter += (s, e) => { if (brd.Child is Path p) p.Fill = Brushes.Orange; };
                brd.MouseLeave += (s, e) => { if (brd.Child is Path p) p.Fill = Brushes.Gold; };
            }
            return brd;
        }
        private Button CreateMiniButton(string text, Action onClick)
        {
            var btn = new Button { Content = text, Width = 25, Height = 22, Background = Brushes.DimGray, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 10, Padding = new Thickness(0, -2, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // The "▼" button gets its gap on the right and every other label gets it on the left,
            // which spaces a pair of buttons around whatever sits between them.
            if (text == "▼") btn.Margin = new Thickness(0, 0, 2, 0); else btn.Margin = new Thickness(2, 0, 0, 0);
            btn.Click += (s, e) => onClick(); return btn;
        }

        /// <summary>
        /// The logo takes an auto-sized first column, and the text, stored as trad.TxtFooter, fills
        /// and centres in the rest.
        /// </summary>
        private UIElement CreateFooter(TraducteurInfo trad)
        {
            var g = new Grid(); g.Margin = new Thickness(5, 5, 5, 5);
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var imgLogo = new Image { Height = 28, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 10, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            // An image that fails to load is ignored, so the footer is still built, just without
            // the logo.
            try { imgLogo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/mvd.ico")); } catch { }
            Grid.SetColumn(imgLogo, 0); g.Children.Add(imgLogo);
            var tbFooter = new TextBlock { Text = "", Foreground = Brushes.Yellow, FontSize = 9, FontWeight = FontWeights.Normal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            trad.TxtFooter = tbFooter; Grid.SetColumn(tbFooter, 1); g.Children.Add(tbFooter);
            return g;
        }

        private void HandleLoadDac(TraducteurInfo trad)
        {
            var dlg = new OpenFileDialog { DefaultExt = ".mvde", Filter = "Fichiers DAC (Etalonnage) (.mvde)|*.mvde" };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Property names match case-insensitively. A file that deserialises to null or
                    // has no Points does nothing and shows no message.
                    string json = File.ReadAllText(dlg.FileName);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var dacData = JsonSerializer.Deserialize<DacData>(json, options);
                    if (dacData != null && dacData.Points != null)
                    {
                        // Checks run in order (R100 in (0, 120], at least two points, each point
                        // with PS >= 0 and amplitude within 0 to 100) and each one returns before
                        // any trad field changes, so a rejected file leaves the current
                        // calibration intact.
                        if (dacData.R100 <= 0 || dacData.R100 > 120) { System.Windows.MessageBox.Show($"Erreur R100: {dacData.R100} dB (Attendu: 0-120)", "DAC Invalide", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                        if (dacData.Points.Count < 2) { System.Windows.MessageBox.Show("Erreur : La courbe doit avoir au moins 2 points.", "DAC Invalide", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                        // The sorted copy serves only validation and the range calculation.
                        // CurrentDacPoints receives the list in file order.
                        var sortedPoints = dacData.Points.OrderBy(p => p.PS).ToList();
                        foreach (var p in sortedPoints) { if (p.PS < 0 || p.Amplitude < 0 || p.Amplitude > 100) { System.Windows.MessageBox.Show("Erreur points invalides (PS<0 ou Amp>100%).", "DAC Invalide", MessageBoxButton.OK, MessageBoxImage.Warning); return; } }
                        trad.ReferenceGain = dacData.R100; 
                        trad.CurrentDacPoints = dacData.Points;
                        if (trad.TxtRefGain != null) trad.TxtRefGain.Text = $"Réf R100: {trad.ReferenceGain:F1} dB";
                        // The dashed curve is created once and added to ScreenCanvas, then reused
                        // by later loads. Without a ScreenCanvas no curve exists.
                        if (trad.DacVisualCurve == null && trad.ScreenCanvas != null) { trad.DacVisualCurve = new Polyline { Stroke = Brushes.Yellow, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 4, 2 }, Opacity = 0.8 }; trad.ScreenCanvas.Children.Add(trad.DacVisualCurve); }
                        // Switching to DAC mode hides the gate, shows the curve, relabels
                        // BtnPorteRef to "CAD" and enables BtnMultiRef.
                        trad.IsDacActive = true;
                        if (trad.GateRect != null) trad.GateRect.Visibility = Visibility.Hidden;
                        if (trad.DacVisualCurve != null) trad.DacVisualCurve.Visibility = Visibility.Visible;
                        if (trad.BtnPorteRef != null) { trad.BtnPorteRef.Content = "CAD"; trad.BtnPorteRef.Background = Brushes.DarkCyan; }
                        if (trad.BtnMultiRef != null) trad.BtnMultiRef.IsEnabled = true;

                        // Uses the same 230 by 200 screen size that the gate drag conversions
                        // assume.
                        UpdateDacCurve(trad, 230.0, 200.0);

                        var res = System.Windows.MessageBox.Show($"DAC chargée : {dacData.Nom}\n{dacData.Bloc}\nR100 : {dacData.R100:F1} dB\nGain Pt1 : {dacData.GainPt1:F1} dB\n\nAppliquer ce gain ?", "Calage Gain", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (res == MessageBoxResult.Yes) {
                            // Gain, range and footer change only if the user accepts. A missing
                            // GainPt1 sets the gain to 0 dB.
                            trad.Gain = dacData.GainPt1 ?? 0;
                            if (trad.TxtGainInput != null) trad.TxtGainInput.Text = $"{trad.Gain:F1} dB";
                            // The range is rounded up to the next multiple of 10 mm from the
                            // deepest point, so 87 gives 90 and 90 stays 90.
                            double lastPs = sortedPoints.Last().PS; trad.PS = Math.Ceiling(lastPs / 10.0) * 10.0;
                            if (trad.TxtRangePS != null) trad.TxtRangePS.Text = $"RANGE: {trad.PS:F0}mm";
                           
                            if (trad.TxtFooter != null)
                            {
                                // Line breaks are removed so the footer stays on one line. Missing
                                // fields fall back to "?" or an "Inconnu" label.
                                string safeNom = dacData.Nom?.Replace("\n", " ").Replace("\r", "").Trim() ?? "";
                                string safeFreq = dacData.Fréquence?.Replace("\n", " ").Trim() ?? "?";
                                string safeDate = dacData.Date?.Replace("\n", " ").Trim() ?? "?";
                                string safePoste = dacData.PosteUTS?.Replace("\n", " ").Trim() ?? "Poste Inconnu";
                                string safeBloc = dacData.Bloc?.Replace("\n", " ").Trim() ?? "Bloc Inconnu";

                                string txt = $"{safeNom} | {safeBloc} | {safeFreq} MHz | {safeDate} | {safePoste}";
                                // Capped at 70 characters: the first 67 plus "...". The tooltip
                                // keeps the full, untruncated text.
                                if (txt.Length > 70) txt = txt.Substring(0, 67) + "...";
                                trad.TxtFooter.Text = txt;
                                trad.TxtFooter.ToolTip = $"{dacData.Nom}\n{dacData.Bloc}\n{dacData.Fréquence} MHz\n{dacData.Date}\n{dacData.PosteUTS}";
                            }
                            MettreAJourAScan(trad, trad.LastProbePos, 0); 
                        }
                    }
                }
                catch (Exception ex) { System.Windows.MessageBox.Show("Erreur lecture JSON : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        private void HandleSaveDac(TraducteurInfo trad)
        {
            // Saving needs at least one point in CurrentDacPoints, which in this code only
            // HandleLoadDac sets.
            if (trad.CurrentDacPoints == null || trad.CurrentDacPoints.Count == 0) { System.Windows.MessageBox.Show("Aucune courbe DAC active à sauvegarder.", "Sauvegarde Impossible", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var dlg = new SaveFileDialog { FileName = $"DAC_{DateTime.Now:yyyyMMdd_HHmm}", DefaultExt = ".mvde", Filter = "Fichiers DAC (Etalonnage) (.mvde)|*.mvde" };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // R100 comes from ReferenceGain and GainPt1 from the current gain, so
                    // reloading the file offers to restore the gain in use at save time. Name,
                    // block and station are fixed labels.
                    DacData data = new DacData { Nom = "Sauvegarde Utilisateur", Bloc = "Bloc Manuel / Simulé", Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), PosteUTS = "MVD Simulation", Fréquence = trad.Frequency.ToString("F1"), R100 = trad.ReferenceGain, GainPt1 = trad.Gain, Points = trad.CurrentDacPoints };
                    var options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }; 
                    string json = JsonSerializer.Serialize(data, options);
                    File.WriteAllText(dlg.FileName, json);
              
                    // The footer replaces the calibration summary with the saved file name.
                    if (trad.TxtFooter != null) { trad.TxtFooter.Text = "DAC Sauvegardée : " + System.IO.Path.GetFileName(dlg.FileName); }
                }
                catch (Exception ex) { System.Windows.MessageBox.Show("Erreur lors de la sauvegarde :\n" + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        /// <summary>
        /// Asks for start, then end, in two dialogs. Cancelling or unparsable text in either one
        /// leaves the zoom unchanged.
        /// </summary>
        private void HandleZoomClick(TraducteurInfo trad)
        {
            InputBoxWindow dlgStart = new InputBoxWindow("Départ du Zoom (mm) :", "Zoom - Début", trad.ZoomStart.ToString());
            // Commas are turned into dots before parsing with the invariant culture.
            if (dlgStart.ShowDialog() == true && double.TryParse(dlgStart.ResponseText.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double newStart))
            {
                // The default end keeps the current zoom width, or 50 mm when not zoomed.
                double defaultEnd = (trad.ZoomWidth > 0 ? newStart + trad.ZoomWidth : newStart + 50);
                InputBoxWindow dlgEnd = new InputBoxWindow($"Fin du Zoom (mm) (Doit être > {newStart}) :", "Zoom - Fin", defaultEnd.ToString());
                if (dlgEnd.ShowDialog() == true && double.TryParse(dlgEnd.ResponseText.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double newEnd))
                {
                    // An end at or before the start resets ZoomStart and ZoomWidth to 0, which the
                    // gate drag treats as unzoomed and which makes it use the full range PS.
                    if (newEnd <= newStart) { trad.ZoomStart = 0; trad.ZoomWidth = 0; } else { trad.ZoomStart = newStart; trad.ZoomWidth = newEnd - newStart; }

                    MettreAJourAScan(trad, trad.LastProbePos, 0);
                }
            }
        }
    } // Fin Classe
} // Fin Namespace
