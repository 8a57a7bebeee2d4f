/*
 * Lets the user move, flip, edit and delete a probe on the part's cross-section, and redraws the
 * probe and every overlay tied to it. ContexteSonde holds one probe element and a link back to its
 * ContexteTraducteur. A press captures the mouse. A move of more than 2 pixels becomes a drag that
 * snaps the element onto the surface polyline. A release without a drag toggles IsFlipped. The
 * context-menu handlers change the angle or PS, pair or unpair the probe as a tandem, or remove
 * its overlays. AppliquerTransformation reads the element's Canvas position and from it rebuilds
 * the tilt, beam, 6 dB edges, conversion, surface wave, thickness, labels, diffraction and A-scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public partial class UTModule
    {
        #region UT Transducer Factory (MWB)

        private sealed partial class ContexteTraducteur
        {
            // Variables d'AjouterTraducteurLibre partagées par les gestionnaires du palpeur.
            public UTModule pv;
            public TraducteurInfo nouveauTrad;
            public Polyline faisceau;
            public Ellipse pointDefaut;
            public double probeVerticalOffset;
            public bool isDragging;
            public Point clickStartPos;
            public Action UpdateTransform;

            /// <summary>
            /// Creates a new ContexteSonde each time it is called and attaches its handlers to the
            /// given element. Call it once per element: a second call on the same element adds a
            /// second handler set, and one click would then toggle IsFlipped twice.
            /// </summary>
            internal void ConfigurerTraducteurUT(FrameworkElement targetProbe)
            {
                // The probe context needs both fields set before any handler can fire, because
                // every handler reaches the shared state through contexte.
                ContexteSonde sonde = new ContexteSonde();
                sonde.contexte = this;
                sonde.targetProbe = targetProbe;

                // Press, move and release work as one sequence. The press captures the mouse, the
                // move acts only while the mouse is captured, and the release ends the capture.
                sonde.targetProbe.MouseLeftButtonDown += sonde.Sonde_MouseLeftButtonDown;
                sonde.targetProbe.MouseMove += sonde.Sonde_MouseMove;
                sonde.targetProbe.MouseLeftButtonUp += sonde.Sonde_MouseLeftButtonUp;

                // --- MENU CONTEXTUEL ---
                sonde.targetProbe.MouseRightButtonDown += sonde.Sonde_MouseRightButtonDown;
            }

            /// <summary>
            /// The dialog is prefilled with the angle without its degree sign. Whatever text is
            /// entered is stored with "°" appended and is not parsed here; a text that cannot be
            /// parsed later counts as 0 in AppliquerTransformation.
            /// </summary>
            internal void ModifierAngle_Click(object sA, RoutedEventArgs eA)
            {
                InputBoxWindow inputBox = new InputBoxWindow("Angle :", "UT", nouveauTrad.Angle.Replace("°", ""));
                if (inputBox.ShowDialog() == true)
                {
                    string oldAngle = nouveauTrad.Angle;
                    string newAngle = inputBox.ResponseText + "°";
                    nouveauTrad.Angle = newAngle;

                    // The entry "0" becomes "0°" and counts as straight, while "45" becomes "45°"
                    // and counts as angled. Entries such as "0.0" become "0.0°" and count as
                    // angled.
                    bool isNewDroit = (newAngle == "0°" || newAngle == "0");
                    bool isOldDroit = (oldAngle == "0°" || oldAngle == "0");

                    // The visual is replaced only when the probe crosses between straight and
                    // angled. A change from 45° to 60° keeps the same element, and
                    // AppliquerTransformation rewrites its angle text instead.
                    if (isNewDroit != isOldDroit)
                    {
                        // The position is read before the old element is removed, so the
                        // replacement lands on the same spot on the surface.
                        double oldLeft = Canvas.GetLeft(nouveauTrad.Visuel);
                        double oldTop = Canvas.GetTop(nouveauTrad.Visuel);
                        pv.RetirerCoucheDiffraction(nouveauTrad);
                        pv.Canvas.Children.Remove(nouveauTrad.Visuel);
                        // Straight probes are drawn with DessinerMSWQC5 and angled probes with
                        // DessinerMWB. Both receive the current Frequency.
                        FrameworkElement newVisuel = isNewDroit ? pv.DessinerMSWQC5(nouveauTrad.Frequency) : pv.DessinerMWB(newAngle, nouveauTrad.Frequency);
                        Canvas.SetLeft(newVisuel, oldLeft);
                        Canvas.SetTop(newVisuel, oldTop);
                        // Z-index 100 keeps the probe above the tandem link (50) and the
                        // conversion label (95).
                        Panel.SetZIndex(newVisuel, 100);
                        nouveauTrad.Visuel = newVisuel;
                        // The new element gets its own handlers and its own ContexteSonde. The old
                        // handlers stay attached only to the element just removed from the canvas.
                        ConfigurerTraducteurUT(newVisuel);
                        pv.Canvas.Children.Add(newVisuel);
                    }
                    UpdateTransform();
                }
            }

            /// <summary>
            /// Cancelling the dialog or entering text that does not parse as a double leaves PS
            /// unchanged. A comma becomes a dot before the invariant-culture parse, so "12,5" and
            /// "12.5" both give 12.5. PS is read as millimetres and converted to pixels later.
            /// </summary>
            internal void ModifierPS_Click(object sP, RoutedEventArgs eP)
            {
                InputBoxWindow inputBox = new InputBoxWindow("PS :", "UT", nouveauTrad.PS.ToString());
                if (inputBox.ShowDialog() == true && double.TryParse(inputBox.ResponseText.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double newPS))
                {
                    nouveauTrad.PS = newPS;
                    UpdateTransform();
                }
            }

            /// <summary>
            /// The pairing is finished by the next left press on another probe while
            /// _traducteurSourceEnAttente is set; see Sonde_MouseLeftButtonDown.
            /// </summary>
            internal void LierTandem_Click(object s, RoutedEventArgs e)
            {
                pv.DemarrerLiaisonTandem(nouveauTrad);
            }

            internal void RompreTandem_Click(object s, RoutedEventArgs e)
            {
                pv.RompreLiaisonTandem(nouveauTrad);
            }

            /// <summary>
            /// Takes off the canvas every element drawn for this probe, including the diffraction
            /// layer kept in Visuel.Tag. The optional overlays are null-checked because they are
            /// created only for some probes or some display settings. The probe is also dropped
            /// from _listeTraducteurs.
            /// </summary>
            internal void SupprimerUT_Click(object sD, RoutedEventArgs eD)
            {
                pv.Canvas.Children.Remove(nouveauTrad.Visuel);
                pv.Canvas.Children.Remove(nouveauTrad.Faisceau);
                pv.Canvas.Children.Remove(nouveauTrad.PointDefaut);
                pv.RetirerCoucheDiffraction(nouveauTrad);
                if (nouveauTrad.FaisceauConversion != null) pv.Canvas.Children.Remove(nouveauTrad.FaisceauConversion);
                if (nouveauTrad.ConversionLabel != null) pv.Canvas.Children.Remove(nouveauTrad.ConversionLabel);
                if (nouveauTrad.InfoLabelContainer != null) pv.Canvas.Children.Remove(nouveauTrad.InfoLabelContainer);
                if (nouveauTrad.FaisceauDiv1 != null) pv.Canvas.Children.Remove(nouveauTrad.FaisceauDiv1);
                if (nouveauTrad.FaisceauDiv2 != null) pv.Canvas.Children.Remove(nouveauTrad.FaisceauDiv2);
                if (nouveauTrad.FaisceauRayleigh != null) pv.Canvas.Children.Remove(nouveauTrad.FaisceauRayleigh);
                if (nouveauTrad.AScanContainer != null) pv.Canvas.Children.Remove(nouveauTrad.AScanContainer);
                if (nouveauTrad.USUnitContainer != null) pv.Canvas.Children.Remove(nouveauTrad.USUnitContainer);
                pv.RompreLiaisonTandem(nouveauTrad);
                pv._listeTraducteurs.Remove(nouveauTrad);
                if (nouveauTrad.PSTooltip != null) pv.Canvas.Children.Remove(nouveauTrad.PSTooltip);
            }

            // --- MISE A JOUR PRINCIPALE ---
            internal void AppliquerTransformation()
            {
                // The steps run in a fixed order: tandem link, tilt, main beam, then the overlays
                // that reuse faisceau.Points, labels, diffraction and A-scan. An exception at any
                // step leaves the remaining steps undone for this call.
                try
                {
                    // Both partners share one Line object, so an update from either probe moves
                    // the link. Each end is drawn 25 pixels above its probe's Canvas position.
                    if (nouveauTrad.PartenaireTandem != null && nouveauTrad.VisuelLienTandem != null)
                    {
                        double x1 = Canvas.GetLeft(nouveauTrad.Visuel);
                        double y1 = Canvas.GetTop(nouveauTrad.Visuel);
                        double x2 = Canvas.GetLeft(nouveauTrad.PartenaireTandem.Visuel);
                        double y2 = Canvas.GetTop(nouveauTrad.PartenaireTandem.Visuel);

                        nouveauTrad.VisuelLienTandem.X1 = x1;
                        nouveauTrad.VisuelLienTandem.Y1 = y1 - 25;
                        nouveauTrad.VisuelLienTandem.X2 = x2;
                        nouveauTrad.VisuelLienTandem.Y2 = y2 - 25;
                    }

                    double x = Canvas.GetLeft(nouveauTrad.Visuel);
                    double y = Canvas.GetTop(nouveauTrad.Visuel);

                    // The tilt comes from the first surface point whose X is at least the probe's
                    // x, together with the point before it. An index of 0 (probe left of the first
                    // point), an index of -1 (probe past the last point) or a near-vertical
                    // segment leaves the tilt at 0. Example: points (0,100) and (100,110) with
                    // x=50 give idx=1, dx=100, dy=10, and a tilt of 5.71°.
                    double angle = 0;
                    int idx = pv._currentSurfacePoints.FindIndex(p => p.X >= x);
                    if (idx > 0 && idx < pv._currentSurfacePoints.Count)
                    {
                        double dx = pv._currentSurfacePoints[idx].X - pv._currentSurfacePoints[idx - 1].X;
                        double dy = pv._currentSurfacePoints[idx].Y - pv._currentSurfacePoints[idx - 1].Y;
                        if (Math.Abs(dx) > 0.01)
                        {
                            angle = Math.Atan2(dy, dx) * 180 / Math.PI;
                        }
                    }

                    // TransformGroup applies its children in order: the mirror comes first, then
                    // the rotation. A flipped probe therefore still follows the surface slope.
                    // Both transforms act around the element's top-left corner, which is the
                    // Canvas point that the beam starts from.
                    TransformGroup group = new TransformGroup();
                    if (nouveauTrad.IsFlipped)
                        group.Children.Add(new ScaleTransform(-1, 1));
                    group.Children.Add(new RotateTransform(angle));
                    nouveauTrad.Visuel.RenderTransform = group;

                    // For angled probes, the shoe's angle TextBlock is found as the first text
                    // that contains "°" and is not "0°". When the probe is flipped the text gets
                    // its own mirror, which cancels the parent's mirror and keeps the text
                    // readable.
                    if (nouveauTrad.Angle != "0°" && nouveauTrad.Angle != "0")
                    {
                        if (nouveauTrad.Visuel is Canvas visuSabot)
                        {
                            var tb = visuSabot.Children.OfType<TextBlock>().FirstOrDefault(t => t.Text.Contains("°") && t.Text != "0°");
                            if (tb != null)
                            {
                                tb.Text = nouveauTrad.Angle;
                                tb.RenderTransformOrigin = new Point(0.5, 0.5);
                                tb.RenderTransform = nouveauTrad.IsFlipped ? new ScaleTransform(-1, 1) : null;
                            }
                        }
                    }

                    var viz = nouveauTrad.BeamVisuSettings;
                    string bTxt = "Fond: --";

                    double angleDeg = 0;
                    // When the angle text does not parse, TryParse sets angleDeg to 0 and the beam
                    // leaves along the surface tilt alone.
                    double.TryParse(nouveauTrad.Angle.Replace("°", ""), out angleDeg);

                    // Facteur de conversion mm -> pixels
                    double pxParMm = Constants.PxPerMm;
                    // The probe angle is added to the surface tilt, and its sign is reversed when
                    // the probe is flipped. Example: tilt 5.71 and angle 45 give 50.71, or -39.29
                    // when flipped.
                    double displayAngle = angle + (nouveauTrad.IsFlipped ? -angleDeg : angleDeg);

                    // The length is PS in millimetres times pxParMm. Later steps treat Points[0]
                    // as the origin, Points[1] as the first turning point and the last point as
                    // the end of the beam.
                    faisceau.Points = pv.CalculerTrajetFaisceau(new Point(x, y), displayAngle, nouveauTrad.PS * pxParMm, false);

                    if (viz.ShowTransmitted)
                    {
                        faisceau.Visibility = Visibility.Visible;

                        // 1. Faisceau Onde 6dB (Div 1 & 2)
                        if (viz.ShowLargeur6dB)
                        {
                            // N_mm_local = d²·f/(4·D6)·1000, and the spread is
                            // asin(0.51·(D6/f)/d). Example for a straight probe at Frequency 5: N
                            // ≈ 8.51 mm and sin ≈ 0.0951, so the spread is about 5.46°. The clamp
                            // at 1 keeps Asin from returning NaN at low frequencies.
                            bool isNewZero = (nouveauTrad.Angle == "0°" || nouveauTrad.Angle == "0");
                            double D6 = isNewZero ? Constants.VELOCITY_L : Constants.VELOCITY_T;
                            double d_mm = (isNewZero ? Constants.DIAMETER_PROBE_ZERO : Constants.DIAMETER_PROBE_ANGLE) / 1000.0;
                            double freqMHz_local = nouveauTrad.Frequency;
                            double f_Hz_local = freqMHz_local * Constants.FREQ_MULTIPLIER;
                            double N_mm_local = (d_mm * d_mm * f_Hz_local) / (4 * D6) * 1000;
                            double fd6_local = D6 / f_Hz_local;
                            double sinVal_local = Constants.K_FACTOR_BEAM_SPREAD * (fd6_local / d_mm);
                            if (sinVal_local > 1.0) sinVal_local = 1.0;
                            double divergenceRad = Math.Asin(sinVal_local);
                            double divergenceDeg = divergenceRad * 180 / Math.PI;

                            Point origin = new Point(x, y);
                            PointCollection pts1 = new PointCollection();
                            PointCollection pts2 = new PointCollection();

                            double a1_deg = displayAngle + divergenceDeg;
                            double a2_deg = displayAngle - divergenceDeg;

                            // The edges diverge only past N. When PS is at most N, both edges are
                            // copies of the main beam.
                            if (nouveauTrad.PS > N_mm_local)
                            {
                                double N_pix_local = N_mm_local * Constants.PxPerMm;
                                Point junction = origin;
                                pts1.Add(origin); pts2.Add(origin);

                                double cumul = 0;
                                // Walks the main path and adds up segment lengths until N in
                                // pixels falls inside a segment. The junction is interpolated on
                                // that segment, and the vertices before it are copied to both
                                // edges. If the whole path is shorter than N, no junction is found
                                // and the divergence starts from the origin.
                                for (int i = 0; i < faisceau.Points.Count - 1; i++)
                                {
                                    Point p1 = faisceau.Points[i], p2 = faisceau.Points[i + 1];
                                    double segLen = (p2 - p1).Length;
                                    if (cumul + segLen >= N_pix_local)
                                    {
                                        double remain = N_pix_local - cumul;
                                        Vector dir = p2 - p1; dir.Normalize();
                                        junction = p1 + dir * remain;
                                        for (int k = 1; k <= i; k++) { pts1.Add(faisceau.Points[k]); pts2.Add(faisceau.Points[k]); }
                                        pts1.Add(junction); pts2.Add(junction);
                                        break;
                                    }
                                    cumul += segLen;
                                }

                                // The length left after the junction is converted to pixels in the
                                // same way as PS, so each edge is traced for PS − N millimetres.
                                double remainingPS_mm = (nouveauTrad.PS - N_mm_local) * Constants.PxPerMm;
                                var divPath1 = pv.CalculerTrajetFaisceau(junction, a1_deg, remainingPS_mm, false);
                                var divPath2 = pv.CalculerTrajetFaisceau(junction, a2_deg, remainingPS_mm, false);

                                // Index 0 of each edge path is skipped because the junction was
                                // already added as the last point.
                                for (int i = 1; i < divPath1.Count; i++) pts1.Add(divPath1[i]);
                                for (int i = 1; i < divPath2.Count; i++) pts2.Add(divPath2[i]);
                            }
                            else
                            {
                                foreach (var p in faisceau.Points) { pts1.Add(p); pts2.Add(p); }
                            }

                            nouveauTrad.FaisceauDiv1.Points = pts1;
                            nouveauTrad.FaisceauDiv2.Points = pts2;
                            nouveauTrad.FaisceauDiv1.Visibility = Visibility.Visible;
                            nouveauTrad.FaisceauDiv2.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            nouveauTrad.FaisceauDiv1.Visibility = Visibility.Collapsed;
                            nouveauTrad.FaisceauDiv2.Visibility = Visibility.Collapsed;
                        }

                        // 2. Conversion Mode L (Dessin du rebond et étiquette)
                        if (nouveauTrad.FaisceauConversion != null)
                        {
                            // The conversion branch is hidden when its setting is off or when the
                            // beam has no first turning point to bounce from.
                            if (!viz.ShowConversion || faisceau.Points.Count < 2)
                            {
                                nouveauTrad.FaisceauConversion.Visibility = Visibility.Collapsed;
                                if (nouveauTrad.ConversionLabel != null) nouveauTrad.ConversionLabel.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                Point p0 = faisceau.Points[0];
                                Point p1 = faisceau.Points[1];
                                Vector mainDir = p1 - p0;
                                // WPF's Y axis points down, so a positive Y direction means the
                                // beam is heading toward the bottom profile. Otherwise the surface
                                // profile is used as the bounce target.
                                var targetPts1 = (mainDir.Y > 0) ? pv._currentBottomPoints : pv._currentSurfacePoints;

                                var bounce = pv.CalculerRebondL(p1, mainDir, targetPts1);
                                if (bounce != null && bounce.Count > 1)
                                {
                                    nouveauTrad.FaisceauConversion.Points = bounce;
                                    nouveauTrad.FaisceauConversion.Opacity = 0.8;
                                    nouveauTrad.FaisceauConversion.StrokeThickness = 1;
                                    nouveauTrad.FaisceauConversion.Visibility = Visibility.Visible;

                                    // The label is created the first time it is needed and then
                                    // reused. It is placed beside the middle point of the bounce
                                    // path.
                                    Point mid = bounce[bounce.Count / 2];
                                    if (nouveauTrad.ConversionLabel == null)
                                    {
                                        nouveauTrad.ConversionLabel = new TextBlock
                                        {
                                            Text = "L (Conv.)",
                                            FontSize = 7,
                                            Foreground = Brushes.Cyan,
                                            Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)),
                                            Padding = new Thickness(2)
                                        };
                                        Panel.SetZIndex(nouveauTrad.ConversionLabel, 95);
                                        pv.Canvas.Children.Add(nouveauTrad.ConversionLabel);
                                    }
                                    Canvas.SetLeft(nouveauTrad.ConversionLabel, mid.X + 5);
                                    Canvas.SetTop(nouveauTrad.ConversionLabel, mid.Y - 15);
                                    nouveauTrad.ConversionLabel.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    nouveauTrad.FaisceauConversion.Visibility = Visibility.Collapsed;
                                    if (nouveauTrad.ConversionLabel != null) nouveauTrad.ConversionLabel.Visibility = Visibility.Collapsed;
                                }
                            }
                        }

                        // 3. Onde de Rayleigh
                        if (viz.ShowSurfaceWave)
                        {
                            Point surfOrigin = new Point(x, y);
                            // The surface wave goes left (-1) for an unflipped probe and right
                            // (+1) for a flipped one.
                            int surfDirX = nouveauTrad.IsFlipped ? 1 : -1;

                            double vRayleigh_pix_s = 188.9763779527559;

                            var surf_pts = pv.CalculerTrajetSurface(surfOrigin, surfDirX, vRayleigh_pix_s);
                            nouveauTrad.FaisceauRayleigh.Points = surf_pts;
                            nouveauTrad.FaisceauRayleigh.Opacity = 1.0;

                            // The brush's coordinates are relative to the polyline's bounds. The
                            // purple end sits at the probe side and fades to transparent in the
                            // direction of travel. With fewer than two points the previous Stroke
                            // is kept.
                            if (surf_pts.Count >= 2)
                            {
                                LinearGradientBrush grad = new LinearGradientBrush();
                                if (nouveauTrad.IsFlipped)
                                {
                                    grad.StartPoint = new Point(0, 0);
                                    grad.EndPoint = new Point(1, 0);
                                }
                                else
                                {
                                    grad.StartPoint = new Point(1, 0);
                                    grad.EndPoint = new Point(0, 0);
                                }

                                grad.GradientStops.Add(new GradientStop(Colors.Purple, 0.0));
                                grad.GradientStops.Add(new GradientStop(Color.FromArgb(128, 128, 0, 128), 0.5));
                                grad.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));
                                nouveauTrad.FaisceauRayleigh.Stroke = grad;
                            }
                            nouveauTrad.FaisceauRayleigh.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            nouveauTrad.FaisceauRayleigh.Visibility = Visibility.Collapsed;
                        }

                        // 4. Point de fond et épaisseur
                        if (faisceau.Points.Count > 1)
                        {
                            // The thickness is measured at the X of the first turning point,
                            // between the surface and bottom profiles, and converted to
                            // millimetres. Example: a 37.8-pixel gap shows "Fond: 10.0mm". Gaps of
                            // 0.1 mm or less keep "Fond: --".
                            Point hitSurface = faisceau.Points[1];
                            Point hitPoint = faisceau.Points.Last();

                            Canvas.SetLeft(pointDefaut, hitPoint.X - 2.5);
                            Canvas.SetTop(pointDefaut, hitPoint.Y - 2.5);
                            pointDefaut.Visibility = Visibility.Visible;

                            Point dtSurf = pv.GetSurfacePointAtX(pv._currentSurfacePointCollection, hitSurface.X);
                            Point dtBott = pv.GetSurfacePointAtX(pv._currentBottomPointCollection, hitSurface.X);
                            double epP = Math.Abs(dtBott.Y - dtSurf.Y) / Constants.PxPerMm;
                            if (epP > 0.1) bTxt = $"Fond: {epP:F1}mm";
                        }
                        else
                        {
                            pointDefaut.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        // With the transmitted beam hidden, the end marker, the diffraction
                        // layer kept in Visuel.Tag and the beam overlays are hidden as well.
                        faisceau.Visibility = Visibility.Collapsed;
                        pointDefaut.Visibility = Visibility.Collapsed;
                        var tubeBox = nouveauTrad.Visuel.Tag as Canvas;
                        if (tubeBox != null) tubeBox.Visibility = Visibility.Collapsed;
                        if (nouveauTrad.FaisceauDiv1 != null) nouveauTrad.FaisceauDiv1.Visibility = Visibility.Collapsed;
                        if (nouveauTrad.FaisceauDiv2 != null) nouveauTrad.FaisceauDiv2.Visibility = Visibility.Collapsed;
                        if (nouveauTrad.FaisceauConversion != null) nouveauTrad.FaisceauConversion.Visibility = Visibility.Collapsed;
                        if (nouveauTrad.ConversionLabel != null) nouveauTrad.ConversionLabel.Visibility = Visibility.Collapsed;
                        if (nouveauTrad.FaisceauRayleigh != null) nouveauTrad.FaisceauRayleigh.Visibility = Visibility.Collapsed;
                    }

                    string rTxt = "a: --";
                    // The "a" readout uses the first active handle that has a Petita_Line. It
                    // gives the distance along the surface from that handle's point to the probe,
                    // negative when the probe lies to its left. The format shows "a: +12.3mm" or
                    // "a: -4.0mm", and zero as "+0.0".
                    if (pv._activeHandles != null)
                    {
                        var crayonHandle = pv._activeHandles.FirstOrDefault(h => h.Petita_Line != null);
                        if (crayonHandle != null)
                        {
                            double hitAtCrayon = crayonHandle.ContextPoints[crayonHandle.Index].X;
                            double rDiff = pv.CalculerDistanceMetal(pv._currentSurfacePointCollection, hitAtCrayon, x);
                            if (x < hitAtCrayon) rDiff = -rDiff;
                            rTxt = $"a: {rDiff:+0.0;-0.0}mm";
                        }
                    }

                    string psPosTxt = "PS: --";

                    // The info box shows three lines: the "a" offset, the thickness, and the PS
                    // placeholder.
                    nouveauTrad.InfoLabelText.Text = $"{rTxt}\n{bTxt}\n{psPosTxt}";

                    // On utilise la Surface de référence (y) pour positionner l'étiquette proprement au-dessus du bloc UT
                    nouveauTrad.InfoLabelContainer.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // The box is centred on the probe's x, with its bottom edge 75 pixels above
                    // the probe's y. This relies on the DesiredSize that the Measure call just
                    // made valid.
                    Canvas.SetLeft(nouveauTrad.InfoLabelContainer, x - nouveauTrad.InfoLabelContainer.DesiredSize.Width / 2);
                    Canvas.SetTop(nouveauTrad.InfoLabelContainer, y - 75 - nouveauTrad.InfoLabelContainer.DesiredSize.Height);

                    // --- GESTION DIFFRACTION ---
                    pv.GererDiffraction(nouveauTrad, new Point(x, y));

                    // --- MISE A JOUR A-SCAN ---
                    pv.MettreAJourAScan(nouveauTrad, new Point(x, y), 20);
                }
                catch
                {
                    /* Ignoring exceptions during handling updates to prevent crash */
                }
            }
        }

        private sealed partial class ContexteSonde
        {
            /// <summary>
            /// This is the element the handlers are attached to and the element that a drag moves.
            /// </summary>
            public FrameworkElement targetProbe;
            /// <summary>
            /// This back link gives the handlers access to the shared drag state, the probe data
            /// and the redraw.
            /// </summary>
            public ContexteTraducteur contexte;

            /// <summary>
            /// A pending tandem source turns this press into the end of a pairing: no drag starts.
            /// Pressing the source probe itself only cancels the pending state.
            /// </summary>
            internal void Sonde_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
            {
                // Holding the right button while pressing the left one toggles tandem pairing
                // instead of starting a drag. A paired probe is unlinked and an unpaired one
                // becomes the pending source. Handled stops the press from going further.
                if (e.LeftButton == MouseButtonState.Pressed && e.MouseDevice.RightButton == MouseButtonState.Pressed)
                {
                    if (contexte.nouveauTrad.PartenaireTandem != null) contexte.pv.RompreLiaisonTandem(contexte.nouveauTrad);
                    else contexte.pv.DemarrerLiaisonTandem(contexte.nouveauTrad);
                    e.Handled = true;
                    return;
                }

                // GÉRATION LIAISON TANDEM
                if (contexte.pv._traducteurSourceEnAttente != null)
                {
                    if (contexte.pv._traducteurSourceEnAttente != contexte.nouveauTrad) // Clic sur soi-même, on ignore
                    {
                        contexte.pv.RompreLiaisonTandem(contexte.pv._traducteurSourceEnAttente);
                        contexte.pv.RompreLiaisonTandem(contexte.nouveauTrad);

                        // Création du lien
                        contexte.pv._traducteurSourceEnAttente.PartenaireTandem = contexte.nouveauTrad;
                        // Each probe's PartenaireTandem points at the other, so the pairing goes
                        // both ways.
                        contexte.nouveauTrad.PartenaireTandem = contexte.pv._traducteurSourceEnAttente;

                        // Création du visuel (ligne pointillée)
                        var link = new Line
                        {
                            Stroke = Brushes.LimeGreen,
                            StrokeThickness = 2,
                            StrokeDashArray = new DoubleCollection { 4, 2 },
                            IsHitTestVisible = false
                        };
                        // Z-index 50 draws the link below the probes (100). IsHitTestVisible=false
                        // keeps the link from taking clicks away from the probes.
                        contexte.pv._context.DrawingCanvas.Children.Add(link);
                        Panel.SetZIndex(link, 50);

                        contexte.pv._traducteurSourceEnAttente.VisuelLienTandem = link;
                        contexte.nouveauTrad.VisuelLienTandem = link; // Les deux sont liés
                        contexte.UpdateTransform();
                    }

                    // The pending state is cleared whether the pairing happened or was cancelled.
                    // Handled stops the press from reaching parent elements.
                    contexte.pv._traducteurSourceEnAttente = null;
                    contexte.pv._context.DrawingCanvas.Cursor = Cursors.Arrow;
                    e.Handled = true;
                    return;
                }

                // Each press starts as a possible click. The capture makes move and release events
                // reach this element even after the pointer leaves it.
                contexte.isDragging = false;
                contexte.clickStartPos = e.GetPosition(contexte.pv.Canvas);
                targetProbe.CaptureMouse();
                e.Handled = true;
            }

            internal void Sonde_MouseMove(object s, MouseEventArgs e)
            {
                // Moves count only while this element holds the capture, which means after a press
                // on this probe.
                if (!targetProbe.IsMouseCaptured) return;
                Point currentPos = e.GetPosition(contexte.pv.Canvas);
                // A move of more than 2 pixels on either axis starts a drag. Once started, the
                // drag lasts until the release. Example: 3 pixels to the right starts a drag,
                // while 1 pixel each way does not.
                if (Math.Abs(currentPos.X - contexte.clickStartPos.X) > 2 || Math.Abs(currentPos.Y - contexte.clickStartPos.Y) > 2)
                    contexte.isDragging = true;

                if (contexte.isDragging)
                {
                    // The element snaps to the closest point on the surface polyline. Its top is
                    // offset by probeVerticalOffset.
                    Point target = contexte.pv.GetClosestPointOnPolyline(currentPos, contexte.pv._currentSurfacePoints);
                    Canvas.SetLeft(targetProbe, target.X);
                    Canvas.SetTop(targetProbe, target.Y + contexte.probeVerticalOffset);
                    contexte.UpdateTransform();
                }
            }

            /// <summary>
            /// A press and release without a drag counts as a click and toggles IsFlipped.
            /// isDragging is reset after any release.
            /// </summary>
            internal void Sonde_MouseLeftButtonUp(object s, MouseButtonEventArgs e)
            {
                if (targetProbe.IsMouseCaptured)
                {
                    targetProbe.ReleaseMouseCapture();
                    if (!contexte.isDragging)
                    {
                        contexte.nouveauTrad.IsFlipped = !contexte.nouveauTrad.IsFlipped;
                        contexte.UpdateTransform();
                    }
                }
                // L'infobulle PS, visible pendant le drag, se masque à sa fin.
                if (contexte.isDragging) contexte.nouveauTrad.PSTooltip.Visibility = Visibility.Collapsed;
                contexte.isDragging = false;
            }
        }
        #endregion
    }
}
