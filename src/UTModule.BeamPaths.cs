/*
 * Draws and computes the ultrasonic views for each probe: a DAC curve with two lower reference
 * curves, the beam path through a part bounded by a top surface and a bottom wall, surface waves
 * and mode-converted bounces. Probes are placed by clicking the profile after the placement button
 * arms a one-shot mode. AjouterTraducteurLibre then builds every visual of a TraducteurInfo, adds
 * them to the canvas and wires its mouse handlers. Beam tracing walks straight legs and chooses
 * the bottom or top polyline by the sign of the ray's Y. It finds the nearest hit and reflects off
 * the local segment normal until the sound path is spent. The shared fields _currentSurfacePoints
 * and _currentBottomPoints must hold the profile before tracing, since every path helper reads
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace MiniVectorDraw
{
    public partial class UTModule
    {
        // ==========================================
        // VISUALISEUR DE COURBE DAC
        // ==========================================
        private void UpdateDacCurve(TraducteurInfo trad, double screenW, double screenH)
        {
            // Nothing is drawn without reference points. With DacVisualCurve null the method also
            // does nothing, so the -6 dB and -12 dB curves only exist once the main curve exists.
            if (trad.CurrentDacPoints == null) return;

            // Initialisation tardive des courbes de surveillance si nécessaire
            if (trad.DacVisualCurve != null)
            {
                // Created on first use and added to the same Canvas as the main curve, so that
                // curve's parent must be a Canvas; later calls reuse them and only replace their
                // points.
                if (trad.DacCurveMinus6dB == null)
                {
                    trad.DacCurveMinus6dB = new Polyline() { Stroke = Brushes.Yellow, StrokeThickness = 1, Opacity = 0.6, StrokeDashArray = new DoubleCollection { 2, 2 } };
                    ((Canvas)trad.DacVisualCurve.Parent).Children.Add(trad.DacCurveMinus6dB);
                }
                if (trad.DacCurveMinus12dB == null)
                {
                    trad.DacCurveMinus12dB = new Polyline() { Stroke = Brushes.Yellow, StrokeThickness = 1, Opacity = 0.4, StrokeDashArray = new DoubleCollection { 2, 2 } };
                    ((Canvas)trad.DacVisualCurve.Parent).Children.Add(trad.DacCurveMinus12dB);
                }

                PointCollection pts = new PointCollection();
                PointCollection ptsMinus6 = new PointCollection();
                PointCollection ptsMinus12 = new PointCollection();

                // Tri strict des points
                List<DacPoint> sorted = trad.CurrentDacPoints.OrderBy(p => p.PS).ToList();

                foreach (var pt in sorted)
                {
                    // The sound path is mapped into the trace's zoom window (ZoomStart, ZoomWidth or
                    // else the range PS): unzoomed, PS 150 and screenW 300 put a point at 50 at x =
                    // 100. A zero span gives an infinite or NaN x, which the range test below drops.
                    double x = (pt.PS - trad.ZoomStart) / (trad.ZoomWidth > 0 ? trad.ZoomWidth : trad.PS) * screenW;
                    double amp = pt.Amplitude;

                    // Halving the amplitude is about -6 dB and quartering it about -12 dB, since
                    // 20·log10(0.5) ≈ -6.02.
                    double ampMinus6 = amp * 0.5;
                    double ampMinus12 = amp * 0.25;

                    // Amplitude is a percent of screen height measured up from the bottom: with
                    // screenH 200 and 80 %, y is 40, the -6 dB point (40 %) is at 120 and the -12
                    // dB point (20 %) at 160.
                    double yPos = screenH * (1.0 - (amp / 100.0));
                    double yPosMinus6 = screenH * (1.0 - (ampMinus6 / 100.0));
                    double yPosMinus12 = screenH * (1.0 - (ampMinus12 / 100.0));

                    // Points outside the screen width are dropped rather than clipped, so all
                    // three curves share the same x values and simply stop at the last point in
                    // range.
                    if (x >= 0 && x <= screenW)
                    {
                        pts.Add(new Point(x, yPos));
                        ptsMinus6.Add(new Point(x, yPosMinus6));
                        ptsMinus12.Add(new Point(x, yPosMinus12));
                    }
                }

                trad.DacVisualCurve.Points = pts;
                trad.DacCurveMinus6dB.Points = ptsMinus6;
                trad.DacCurveMinus12dB.Points = ptsMinus12;

                // Only the two lower curves are toggled here, and Hidden keeps them in layout,
                // unlike Collapsed. The main curve's visibility is left as it is.
                Visibility visibleState = (trad.IsDacActive && trad.ShowExtraDacCurves) ? Visibility.Visible : Visibility.Hidden;
                trad.DacCurveMinus6dB.Visibility = visibleState;
                trad.DacCurveMinus12dB.Visibility = visibleState;
            }
        }

        /// <summary>
        /// Returns the reference amplitude, in percent, at sound path ps. It is flat beyond the
        /// first and last points, and between two neighbours it is interpolated linearly in
        /// decibels, not in percent.
        /// </summary>
        private double GetDacAmplitudeAt(double ps, List<DacPoint> points)
        {
            if (points == null || points.Count == 0) return 0;

            // Sorted on every call, so callers may pass points in any order.
            var sortedPoints = points.OrderBy(p => p.PS).ToList();

            if (ps <= sortedPoints.First().PS) return sortedPoints.First().Amplitude;
            if (ps >= sortedPoints.Last().PS) return sortedPoints.Last().Amplitude;

            for (int i = 0; i < sortedPoints.Count - 1; i++)
            {
                var p1 = sortedPoints[i];
                var p2 = sortedPoints[i + 1];

                if (ps >= p1.PS && ps <= p2.PS)
                {
                    // Interpolation logarithmique en dB
                    double db1 = 20.0 * Math.Log10(Math.Max(p1.Amplitude, 0.1) / 100.0);
                    // Amplitudes below 0.1 % are raised to 0.1 %, so a zero point maps to -60 dB
                    // instead of an infinite logarithm.
                    double db2 = 20.0 * Math.Log10(Math.Max(p2.Amplitude, 0.1) / 100.0);

                    // Example: p1 at PS 50 with 80 %, p2 at PS 100 with 20 %, ps 75. db1 ≈ -1.94,
                    // db2 ≈ -13.98 and ratio 0.5 give dbResult ≈ -7.96, which returns 40 %, the
                    // geometric mean, where a linear blend would give 50 %.
                    double ratio = (ps - p1.PS) / (p2.PS - p1.PS);
                    double dbResult = db1 + ratio * (db2 - db1);

                    // Conversion retour en pourcentage d'amplitude relative
                    return 100.0 * Math.Pow(10.0, dbResult / 20.0);
                }
            }
            // Reached only when no pair brackets ps, as with a NaN ps that fails every comparison
            // above.
            return 0;
        }

        /// <summary>
        /// Builds one probe and all its overlays, adds them to the drawing canvas and the probe
        /// list, wires its mouse handlers and draws its first beam. startLocation is the emergence
        /// point on the profile.
        /// </summary>
        private void AjouterTraducteurLibre(Point startLocation, string defaultAngle = "45°")
        {
            // Requires a traced surface; without one no probe is created and the caller is not
            // told.
            if (_currentSurfacePoints == null || _currentSurfacePoints.Count == 0) return;

            // Lifts the probe drawing 1.5 units above the emergence point.
            double probeVerticalOffset = -1.5;
            // A straight probe ("0°" or "0") starts with PS 50, any angle probe with 150.
            var nouveauTrad = new TraducteurInfo()
            {
                Angle = defaultAngle,
                PS = (defaultAngle == "0°" || defaultAngle == "0") ? 50.0 : 150.0,
                IsFlipped = false
            };

            // Visuel via System Calculateur (utilise l'angle actuel)
            FrameworkElement probeVisual;
            // Straight and angle probes use different drawing helpers. A null drawing aborts
            // before anything is added to the canvas or the list.
            if (nouveauTrad.Angle == "0°" || nouveauTrad.Angle == "0")
                probeVisual = DessinerMSWQC5(nouveauTrad.Frequency);
            else
                probeVisual = DessinerMWB(nouveauTrad.Angle, nouveauTrad.Frequency);

            if (probeVisual == null) return;

            var textBlock = new TextBlock() 
            { 
                Text = "Init...", 
                FontSize = 10, 
                FontFamily = new FontFamily("Consolas"), 
                Foreground = Brushes.Black,
                TextAlignment = TextAlignment.Center
            };
            // The info label sits on a mostly opaque white background, starts collapsed and
            // ignores the mouse, so it never blocks clicks on the probe beneath.
            var container = new Border() { Child = textBlock, Background = new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(4,2,4,2) };
            container.IsHitTestVisible = false;
            container.Visibility = Visibility.Collapsed;

            nouveauTrad.Visuel = probeVisual;
            nouveauTrad.InfoLabelContainer = container;
            nouveauTrad.InfoLabelText = textBlock;

            // The main beam is the only overlay made hit-testable further down, to show the PS
            // tooltip; the other lines stay invisible to the mouse.
            var faisceau = new Polyline()
            {
                Stroke = Brushes.Orange,
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                IsHitTestVisible = false,
                Opacity = 0.7
            };
            nouveauTrad.Faisceau = faisceau;

            var divDashes = new DoubleCollection { 2, 2 };
            // The two divergence edges share one dash collection and start collapsed.
            var faisceauDiv1 = new Polyline() { Stroke = Brushes.Orange, StrokeThickness = 0.8, StrokeDashArray = divDashes, Opacity = 0.4, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            var faisceauDiv2 = new Polyline() { Stroke = Brushes.Orange, StrokeThickness = 0.8, StrokeDashArray = divDashes, Opacity = 0.4, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            nouveauTrad.FaisceauDiv1 = faisceauDiv1;
            nouveauTrad.FaisceauDiv2 = faisceauDiv2;

            var faisceauRayleigh = new Polyline() { Stroke = Brushes.Purple, StrokeThickness = 4, StrokeDashArray = new DoubleCollection { 1, 1 }, Opacity = 0.8, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            nouveauTrad.FaisceauRayleigh = faisceauRayleigh;

            var faisceauConversion = new Polyline() { Stroke = Brushes.Cyan, StrokeThickness = 1.0, StrokeDashArray = new DoubleCollection { 2, 2 }, Opacity = 0.8, IsHitTestVisible = false, Visibility = Visibility.Collapsed, Tag = "FaisceauL" };
            nouveauTrad.FaisceauConversion = faisceauConversion;

            var pointDefaut = new Ellipse()
            {
                Width = 5,
                Height = 5,
                Fill = Brushes.Red,
                IsHitTestVisible = false,
                Stroke = Brushes.White,
                StrokeThickness = 1,
                Visibility = Visibility.Collapsed
            };
            nouveauTrad.PointDefaut = pointDefaut;

            // Left and top place the probe drawing's corner. ZIndex 100 and 101 keep the probe and
            // its label above the beam lines, which keep the default ZIndex.
            Canvas.SetLeft(probeVisual, startLocation.X);
            Canvas.SetTop(probeVisual, startLocation.Y + probeVerticalOffset);
            Panel.SetZIndex(probeVisual, 100);
            Panel.SetZIndex(container, 101);

            // Ordre d'ajout : les lignes d'abord pour être derrière le capteur
            Canvas.Children.Add(faisceauRayleigh);
            Canvas.Children.Add(faisceauConversion);
            Canvas.Children.Add(faisceau);
            Canvas.Children.Add(faisceauDiv1);
            Canvas.Children.Add(faisceauDiv2);
            Canvas.Children.Add(container);
            Canvas.Children.Add(probeVisual);
            // The defect marker is added last but keeps the default ZIndex, so the probe at 100
            // still draws over it where they overlap.
            Canvas.Children.Add(pointDefaut);

            _listeTraducteurs.Add(nouveauTrad);

            // --- PSTooltip individuel dans le Canvas (visible pendant le drag) ---
            var psTooltip = new Border()
            {
                Background = new SolidColorBrush(Color.FromArgb(220, 0, 0, 0)),
                BorderBrush = Brushes.Orange,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 3, 6, 3),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            var psText = new TextBlock() 
            { 
                Foreground = Brushes.Orange, 
                FontWeight = FontWeights.Bold, 
                FontSize = 11,
                FontFamily = new FontFamily("Consolas")
            };
            psTooltip.Child = psText;
            // ZIndex 999 puts the tooltip above the probe, its label and every beam line.
            Panel.SetZIndex(psTooltip, 999);
            nouveauTrad.PSTooltip = psTooltip;
            nouveauTrad.PSTooltipText = psText;
            Canvas.Children.Add(psTooltip);

            // The probe's handlers share its locals through this context: drag, flip, menu and
            // redraw all go through it.
            var contexte = new ContexteTraducteur
            {
                pv = this,
                nouveauTrad = nouveauTrad,
                faisceau = faisceau,
                pointDefaut = pointDefaut,
                probeVerticalOffset = probeVerticalOffset
            };

            // --- Interactions PS/GCD/Vitesse par Scroll et Tooltip ---
            faisceau.IsHitTestVisible = true;
            // Hovering anywhere on the dashed beam shows and moves this probe's tooltip through
            // UpdateTooltipPosition, using the mouse position in canvas coordinates.
            faisceau.MouseEnter += (s, e) =>
            {
                UpdateTooltipPosition(psTooltip, nouveauTrad, e.GetPosition(Canvas));
            };
            faisceau.MouseLeave += (s, e) =>
            {
                // Masquer seulement si on ne drag pas ce module
                if (!contexte.isDragging) psTooltip.Visibility = Visibility.Collapsed;
            };
            faisceau.MouseMove += (s, e) =>
            {
                UpdateTooltipPosition(psTooltip, nouveauTrad, e.GetPosition(Canvas));
            };



            // Redraws in a fixed order from the probe's current state: the beam, its overlays and
            // the defect marker (AppliquerTransformation), then the tooltip position.
            contexte.UpdateTransform = () =>
            {
                contexte.AppliquerTransformation();
                UpdatePSTooltipPos(nouveauTrad);
            };

            // Press, drag, flip, tandem and the right-click menu on the probe.
            contexte.ConfigurerTraducteurUT(probeVisual);

            // Runs once right away so the new probe shows its beam without waiting for input.
            contexte.UpdateTransform();
        }

        /// <summary>
        /// Shows the probe's PS tooltip beside the mouse, while it hovers the beam.
        /// </summary>
        private void UpdateTooltipPosition(Border tooltip, TraducteurInfo trad, Point mouseOnCanvas)
        {
            trad.PSTooltipText.Text = $"PS : {trad.PS:0.#} mm";
            tooltip.Visibility = Visibility.Visible;
            Canvas.SetLeft(tooltip, mouseOnCanvas.X + 15);
            Canvas.SetTop(tooltip, mouseOnCanvas.Y + 15);
        }

        /// <summary>
        /// After a redraw, keeps the PS tooltip beside the probe while it is shown or while the
        /// probe is being dragged (the probe then holds the mouse capture).
        /// </summary>
        private void UpdatePSTooltipPos(TraducteurInfo trad)
        {
            if (trad.PSTooltip == null) return;
            if (trad.PSTooltip.Visibility != Visibility.Visible && !trad.Visuel.IsMouseCaptured) return;
            trad.PSTooltipText.Text = $"PS : {trad.PS:0.#} mm";
            trad.PSTooltip.Visibility = Visibility.Visible;
            Canvas.SetLeft(trad.PSTooltip, Canvas.GetLeft(trad.Visuel) + 15);
            Canvas.SetTop(trad.PSTooltip, Canvas.GetTop(trad.Visuel) + 15);
        }

        /// <summary>
        /// Leaves placement mode and restores the arrow cursor and the button's orange label, the
        /// same state ActiverModeStagiaire creates.
        /// </summary>
        private void ResetModePose()
        {
            _enModePosePalpeur = false;
            _context.DrawingCanvas.Cursor = Cursors.Arrow;
            if (_btnPoserPalpeur != null)
            {
                _btnPoserPalpeur.Background = Brushes.Orange;
                _btnPoserPalpeur.Content = "➕ POSER UN PALPEUR";
            }
        }

        /// <summary>
        /// Shows the place-probe button at (x, y) on the drawing canvas. The first call creates it
        /// and subscribes the canvas click handler. Later calls only move it and re-add it if it
        /// was removed, so the handler is never subscribed twice.
        /// </summary>
        public void ActiverModeStagiaire(double x, double y)
        {
            if (_btnPoserPalpeur != null)
            {
                Canvas.SetLeft(_btnPoserPalpeur, x);
                Canvas.SetTop(_btnPoserPalpeur, y);
                if (!_context.DrawingCanvas.Children.Contains(_btnPoserPalpeur))
                    _context.DrawingCanvas.Children.Add(_btnPoserPalpeur);
                Panel.SetZIndex(_btnPoserPalpeur, 9999);
                return;
            }

            _btnPoserPalpeur = new Button
            {
                Content = "➕ POSER UN PALPEUR",
                Width = 170,
                Height = 40,
                Background = Brushes.Orange,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(2),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Tag = "UI" // Pour le distinguer du vrai Canvas Clear au démarrage
            };
            // A click arms a single placement, shown by the cross cursor and red label. The next
            // left press on the drawing canvas then goes to Canvas_PosePalpeur_Click.
            _btnPoserPalpeur.Click += (s, e) =>
            {
                _enModePosePalpeur = true;
                _context.DrawingCanvas.Cursor = Cursors.Cross;
                _btnPoserPalpeur.Background = Brushes.Red;
                _btnPoserPalpeur.Content = "📍 CLIQUEZ SUR LE PROFIL";
                e.Handled = true;
            };



            Canvas.SetLeft(_btnPoserPalpeur, x);
            Canvas.SetTop(_btnPoserPalpeur, y);
            // ZIndex 9999 keeps the button above every probe visual, including the 999 tooltips.
            Panel.SetZIndex(_btnPoserPalpeur, 9999);
            _context.DrawingCanvas.Children.Add(_btnPoserPalpeur);

            _context.DrawingCanvas.MouseLeftButtonDown += Canvas_PosePalpeur_Click;
        }

        /// <summary>
        /// Handles placement clicks; outside placement mode every press passes through untouched.
        /// </summary>
        private void Canvas_PosePalpeur_Click(object sender, MouseButtonEventArgs e)
        {
            if (!_enModePosePalpeur) return;

            Point pos = e.GetPosition(_context.DrawingCanvas);

            // Corrected surface points are preferred and copied into a new PointCollection;
            // otherwise the raw surface collection is used as is.
            PointCollection collA = null;
            if (_currentCorrectedSurfacePoints != null && _currentCorrectedSurfacePoints.Count > 0)
                collA = new PointCollection(_currentCorrectedSurfacePoints);
            else if (_currentSurfacePointCollection != null && _currentSurfacePointCollection.Count > 0)
                collA = _currentSurfacePointCollection;

            // Without a profile the user is told and placement mode ends, so the next click is an
            // ordinary one.
            if (collA == null || collA.Count == 0)
            {
                MessageBox.Show("Veuillez d'abord tracer un profil avant de poser un palpeur.");
                ResetModePose();
                return;
            }

            // The probe is snapped to the profile at the clicked X; the click's Y is not used.
            Point emergencePoint = GetSurfacePointAtX(collA, pos.X);

            // Each placement adds a 45° probe. ResetModePose runs afterwards even if
            // AjouterTraducteurLibre added nothing.
            AjouterTraducteurLibre(emergencePoint, "45°");

            ResetModePose();
            e.Handled = true;
        }

        /// <summary>
        /// Only records the pending source and switches to the pen cursor; the link is completed by
        /// code that reads _traducteurSourceEnAttente.
        /// </summary>
        private void DemarrerLiaisonTandem(TraducteurInfo source)
        {
            _traducteurSourceEnAttente = source;
            _context.DrawingCanvas.Cursor = Cursors.Pen;
        }

        /// <summary>
        /// Clears the pairing on both probes, partner first. The link visual is removed through
        /// trad's reference only; the partner's reference is just cleared.
        /// </summary>
        private void RompreLiaisonTandem(TraducteurInfo trad)
        {
            var partenaire = trad.PartenaireTandem;
            if (partenaire != null)
            {
                partenaire.PartenaireTandem = null;
                partenaire.VisuelLienTandem = null;
            }
            
            if (trad.VisuelLienTandem != null)
            {
                _context.DrawingCanvas.Children.Remove(trad.VisuelLienTandem);
            }
            trad.PartenaireTandem = null;
            trad.VisuelLienTandem = null;
        }

        // --- GESTION DES TRAJETS COURBES ---

        private PointCollection CalculerTrajetFaisceau(Point emergence, double angleDeg, double parcoursSonoreMax, bool isFlipped)
        {
            // Traces a beam from emergence for a total length of parcoursSonoreMax, bouncing
            // between the bottom wall and the top surface. Returns emergence, every impact and the
            // end point.
            PointCollection points = new PointCollection();
            points.Add(emergence);

            // Conversion de l'angle en vecteur direction
            double rad = angleDeg * (Math.PI / 180.0);
            // The angle is measured from the vertical and Y grows downward, so the cosine is the
            // downward part. Unflipped beams head toward -X and flipped ones toward +X; at 45°
            // unflipped the start direction is (-0.707, 0.707).
            double initialDirX = isFlipped ? Math.Sin(rad) : -Math.Sin(rad);
            double initialDirY = Math.Cos(rad);

            Vector currentDir = new Vector(initialDirX, initialDirY);
            currentDir.Normalize();

            Point currentPoint = emergence;
            double remainingDistance = parcoursSonoreMax;

            int bounceCount = 0;
            // Each pass adds at most one point, so the cap limits the path to emergence plus 22
            // points, and a long path in a thin part can end short of parcoursSonoreMax.
            int maxIterations = 22; // Limite de sécurité

            // Remainders of 0.1 or less are not traced.
            while (remainingDistance > 0.1 && bounceCount < maxIterations)
            {
                bounceCount++;

                // Choix des paroi actuellement frappées selon l'orientation du rayon
                List<Point> faceCourbe = (currentDir.Y > 0) ? _currentBottomPoints : _currentSurfacePoints;

                // Recherche d'intersection RAY-CURVE
                Point? impact = TrouverIntersectionRayonCourbe(currentPoint, currentDir.X, currentDir.Y, faceCourbe);

                if (!impact.HasValue)
                {
                    // Pas d'impact : on trace jusqu'au bout de la distance restante
                    Point finalPoint = currentPoint + (currentDir * remainingDistance);
                    points.Add(finalPoint);
                    break;
                }

                // Distance jusqu'à l'impact courbe
                double distImpact = (impact.Value - currentPoint).Length;

                if (distImpact >= remainingDistance)
                {
                    // L'impact est au-delà du parcours sonore disponible : on s'arrête à distance exacte
                    Point finalPoint = currentPoint + (currentDir * remainingDistance);
                    points.Add(finalPoint);
                    break;
                }

                // Ajouter le point d'impact courbe comme pivot
                Point impactPoint = impact.Value;
                points.Add(impactPoint);

                // Worked case: flat top at y 0, flat bottom at y 30, 45° and a path of 150. Each
                // leg is 30/cos 45° ≈ 42.43, so impacts fall at 42.43, 84.85 and 127.28, and the
                // last 22.72 ends partway down, giving five points.
                remainingDistance -= distImpact;
                currentPoint = impactPoint;

                // Réflexion miroir par rapport à la normale à la courbe
                Vector normale = CalculerNormaleAuPoint(impactPoint, faceCourbe);
                // The next wall is chosen again from the new direction's Y sign at the top of the
                // loop, so a bounce that leaves the ray still heading down tests the bottom wall
                // again.
                currentDir = CalculerReflexion(currentDir, normale);
                currentDir.Normalize();
            }

            return points;
        }

        /// <summary>
        /// Follows a surface wave along the top surface's vertices from startPoint. It steps
        /// through the vertices in index direction directionDir (+1 or -1) for at most maxDistance
        /// of path length.
        /// </summary>
        private PointCollection CalculerTrajetSurface(Point startPoint, int directionDir, double maxDistance)
        {
            PointCollection traj = new PointCollection();
            traj.Add(startPoint);

            if (_currentSurfacePoints == null || _currentSurfacePoints.Count < 2) return traj;

            // Trouver l'indice du point de la courbe le plus proche du startPoint
            int startIndex = -1;
            double minDistX = double.MaxValue;

            // The start vertex is the one closest in X only; the first leg runs from startPoint
            // itself to the next vertex in the chosen direction.
            for (int i = 0; i < _currentSurfacePoints.Count; i++)
            {
                double dx = Math.Abs(_currentSurfacePoints[i].X - startPoint.X);
                if (dx < minDistX)
                {
                    minDistX = dx;
                    startIndex = i;
                }
            }

            // Stays -1 only if every X gap is NaN, since the list has at least two points here.
            if (startIndex == -1) return traj;

            double accumulated = 0;
            int currentIndex = startIndex;

            while (accumulated < maxDistance)
            {
                int nextIndex = currentIndex + directionDir;
                // Reaching either end of the vertex list ends the walk even if distance remains.
                if (nextIndex < 0 || nextIndex >= _currentSurfacePoints.Count) break;

                Point p1 = (currentIndex == startIndex) ? startPoint : _currentSurfacePoints[currentIndex];
                Point p2 = _currentSurfacePoints[nextIndex];

                double segDist = (p2 - p1).Length;

                // Example: vertices at x 0, 10, 20, 30 on y 0, startPoint x 12, direction +1,
                // maxDistance 15. The start vertex is x 10 and the leg to 20 uses 8. The next leg
                // of 10 would pass 15, so the walk stops 7 along it, at x 27.
                if (accumulated + segDist > maxDistance)
                {
                    double remaining = maxDistance - accumulated;
                    Vector v = p2 - p1;
                    v.Normalize();
                    Point finalPt = p1 + (v * remaining);
                    traj.Add(finalPt);
                    break;
                }
                else
                {
                    traj.Add(p2);
                    accumulated += segDist;
                    currentIndex = nextIndex;
                }
            }

            // When no leg was walked, as at the list end or with maxDistance 0 or less, a 10-unit
            // horizontal stub in the wave's direction keeps the path at two points.
            if (traj.Count == 1)
                traj.Add(new Point(startPoint.X + (directionDir * 10), startPoint.Y));

            return traj;
        }

        /// <summary>
        /// Calcule le trajet en L avec calcul de réfraction angulaire sur la paroi de rebond
        /// </summary>
        private PointCollection CalculerRebondL(Point startPoint, Vector incidentDir, List<Point> paroiFrappee)
        {
            // Returns null when no converted wave exists. Otherwise it returns two points:
            // startPoint and where the longitudinal wave meets the next wall, or a point 100 units
            // along it when it meets nothing.
            PointCollection traj = new PointCollection();
            traj.Add(startPoint);

            // 1. Calcul de la normale sur le point d'impact de la paroi
            Vector normale = CalculerNormaleAuPoint(startPoint, paroiFrappee);

            // 2. Réfraction angulaire de l'onde (Transversale 3250 m/s vers Longitudinale 5920 m/s)
            Vector? rebondDir = CalculerVecteurSnell(incidentDir, normale, Constants.VELOCITY_T, Constants.VELOCITY_L);

            // The speed ratio 5920/3250 ≈ 1.82 pushes sin θ2 past 1 once the shear incidence
            // exceeds about 33.3°. At 30° the converted wave leaves at about 65.6°; at 45° none
            // exists and null is returned.
            if (!rebondDir.HasValue) return null;

            Vector rv = rebondDir.Value;

            // 3. Sélectionner la courbe de rebond
            List<Point> faceCourbeRebond = (rv.Y > 0) ? _currentBottomPoints : _currentSurfacePoints;

            // The wall is picked by the sign of the converted direction's Y, as in the main trace.
            // Hits within 0.1 of startPoint are skipped, so the bounce wall itself is not hit
            // again at zero distance.
            Point? impactRebond = TrouverIntersectionRayonCourbe(startPoint, rv.X, rv.Y, faceCourbeRebond);

            if (impactRebond.HasValue)
            {
                traj.Add(impactRebond.Value);
            }
            else
            {
                traj.Add(startPoint + (rv * 100));
            }
            return traj;
        }

        // --- MOTEUR MATHÉMATIQUE D'ADHÉRENCE COURBE ---

        private Vector CalculerNormaleAuPoint(Point point, List<Point> courbe)
        {
            // Uses the segment nearest the point, measured by DistancePointSegment; with fewer
            // than two points the normal falls back to straight up, (0, -1).
            if (courbe == null || courbe.Count < 2) return new Vector(0, -1);

            // Trouver le segment de courbe le plus proche du point d'impact
            int segmentLePlusProche = 0;
            double minDist = double.MaxValue;

            for (int i = 0; i < courbe.Count - 1; i++)
            {
                Point p1 = courbe[i];
                Point p2 = courbe[i + 1];
                double dist = DistancePointSegment(point, p1, p2);
                if (dist < minDist)
                {
                    minDist = dist;
                    segmentLePlusProche = i;
                }
            }

            // Ties keep the earlier segment; the normal is the segment direction turned by a
            // quarter.
            Vector dir = courbe[segmentLePlusProche + 1] - courbe[segmentLePlusProche];
            dir.Normalize();

            // Normale perpendiculaire au segment
            Vector norm = new Vector(-dir.Y, dir.X);

            // Correction d'orientation par rapport au matériau (force vers l'extérieur du métal)
            if (courbe == _currentBottomPoints && norm.Y > 0) norm = -norm;
            else if (courbe == _currentSurfacePoints && norm.Y < 0) norm = -norm;

            // For the bottom wall the normal is forced to Y ≤ 0 (up on screen) and for the top
            // surface to Y ≥ 0 (down). With the surface above the bottom, both point into the
            // material, against an arriving ray, which is the side CalculerVecteurSnell expects.
            // Any other list keeps the unflipped rotation.
            return norm;
        }

        /// <summary>
        /// Mirrors the incident direction about the normal; both are normalised first, and the
        /// normal's sign does not matter. Example: (0.707, 0.707) on normal (0, -1) has a dot of
        /// -0.707 and leaves as (0.707, -0.707).
        /// </summary>
        private Vector CalculerReflexion(Vector incident, Vector normale)
        {
            normale.Normalize();
            incident.Normalize();
            double dot = Vector.Multiply(incident, normale);
            return incident - (2 * dot * normale);
        }

        /// <summary>
        /// Refracts a direction crossing from speed v1 to speed v2, with the normal pointing
        /// against the incoming ray. The result lies on the normal's side, so at a wall it gives a
        /// converted wave heading back into the part.
        /// </summary>
        private Vector? CalculerVecteurSnell(Vector incident, Vector normale, double v1, double v2)
        {
            incident.Normalize();
            normale.Normalize();

            // Clamped because rounding can push the dot product of two unit vectors just past ±1,
            // where Acos returns NaN.
            double cosTheta1 = -Vector.Multiply(incident, normale);
            if (cosTheta1 < -1.0) cosTheta1 = -1.0;
            if (cosTheta1 > 1.0) cosTheta1 = 1.0;

            double theta1 = Math.Acos(cosTheta1);
            double sinTheta1 = Math.Sin(theta1);
            // Snell's law gives sin θ2 = (v2 / v1)·sin θ1; above 1 there is no angle for the new
            // wave and null is returned.
            double sinTheta2 = (v2 / v1) * sinTheta1;

            if (Math.Abs(sinTheta2) > 1.0) return null;

            double theta2 = Math.Asin(sinTheta2);

            // Removing the normal part leaves the tangential direction. At exact normal incidence
            // it vanishes and null is returned rather than a direction.
            Vector t = incident + (normale * cosTheta1);

            if (t.Length > 0.000001)
                t.Normalize();
            else
                return null;

            double cosTheta2 = Math.Cos(theta2);
            // The new direction keeps the incident's tangential sense and takes the normal's side
            // for its normal part.
            Vector refVec = (t * sinTheta2) + (normale * cosTheta2);
            refVec.Normalize();

            return refVec;
        }

        /// <summary>
        /// True when p lies within tolerance of any segment; lists with fewer than two points never
        /// match.
        /// </summary>
        private bool IsPointOnPolyline(Point p, List<Point> polyline, double tolerance)
        {
            if (polyline == null || polyline.Count < 2) return false;
            for (int i = 0; i < polyline.Count - 1; i++)
            {
                Point a = polyline[i];
                Point b = polyline[i + 1];
                double dist = DistancePointSegment(p, a, b);
                if (dist <= tolerance) return true;
            }
            return false;
        }

        /// <summary>
        /// Projects the point onto every segment and keeps the nearest projection, with ties going
        /// to the earlier segment. An empty list returns mousePos unchanged and a single point
        /// returns that point.
        /// </summary>
        private Point GetClosestPointOnPolyline(Point mousePos, List<Point> polyline)
        {
            if (polyline == null || polyline.Count == 0) return mousePos;
            if (polyline.Count == 1) return polyline[0];

            Point closestPoint = polyline[0];
            double minDistSq = double.MaxValue;

            for (int i = 0; i < polyline.Count - 1; i++)
            {
                Point a = polyline[i];
                Point b = polyline[i + 1];
                Point pOnSeg = GetClosestPointOnSegment(mousePos, a, b);
                double distSq = (mousePos - pOnSeg).LengthSquared;
                if (distSq < minDistSq)
                {
                    minDistSq = distSq;
                    closestPoint = pOnSeg;
                }
            }
            return closestPoint;
        }

        private Point GetClosestPointOnSegment(Point p, Point a, Point b)
        {
            Vector ap = p - a;
            Vector ab = b - a;
            // Vector * Vector is the dot product, so t is the projection's position along ab: 0 at
            // a and 1 at b. It is clamped so the result stays on the segment.
            double t = (ap * ab) / ab.LengthSquared;
            if (t < 0.0) t = 0.0;
            else if (t > 1.0) t = 1.0;
            return a + (ab * t);
        }

        /// <summary>
        /// Returns the nearest crossing of the ray with any segment of the polyline, or null.
        /// Crossings within 0.1 of the origin are skipped, which keeps a ray that starts on a wall
        /// from hitting that same wall at zero distance.
        /// </summary>
        private Point? TrouverIntersectionRayonCourbe(Point origine, double dirX, double dirY, List<Point> courbe)
        {
            if (courbe == null || courbe.Count < 2) return null;

            Point? meilleurPoint = null;
            double minT = double.MaxValue;

            for (int i = 0; i < courbe.Count - 1; i++)
            {
                Point segA = courbe[i];
                Point segB = courbe[i + 1];

                Point? intersect = CalculerIntersectionRayonSegment(origine, dirX, dirY, segA, segB);

                if (intersect.HasValue)
                {
                    // Measured as Euclidean distance, so the comparison does not depend on the
                    // direction vector's length.
                    double d = (intersect.Value - origine).Length;
                    if (d > 0.1 && d < minT)
                    {
                        minT = d;
                        meilleurPoint = intersect.Value;
                    }
                }
            }

            return meilleurPoint;
        }

        /// <summary>
        /// Solves origine + t·dir = segA + u·(segB − segA) by Cramer's rule. t ≥ 0 keeps the hit
        /// ahead of the origin, and u in [0, 1] keeps it on the segment, endpoints included.
        /// </summary>
        private Point? CalculerIntersectionRayonSegment(Point origine, double dirX, double dirY, Point segA, Point segB)
        {
            // Segment direction
            double sX = segB.X - segA.X;
            double sY = segB.Y - segA.Y;

            // Déterminant de la matrice 2x2
            double det = (dirX * sY) - (dirY * sX);

            // Parallel and collinear pairs, including a ray running along the segment, return
            // null.
            if (Math.Abs(det) < 1e-10)
                return null; // Parallèles

            double dx = segA.X - origine.X;
            double dy = segA.Y - origine.Y;

            double t = ((dx * sY) - (dy * sX)) / det;
            double u = ((dx * dirY) - (dy * dirX)) / det;

            // Example: origin (0, 0), dir (0.707, 0.707) and segment (-100, 30) to (100, 30) give
            // det ≈ -141.4, t ≈ 42.43 and u ≈ 0.65, so the hit is (30, 30).
            if (t >= 0 && u >= 0 && u <= 1.0)
            {
                return new Point(origine.X + t * dirX, origine.Y + t * dirY);
            }

            return null;
        }
    }
}
