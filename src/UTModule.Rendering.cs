/*
 * Builds the WPF visuals for the ultrasonic module: two angle-probe symbols whose front faces are
 * coloured by frequency, animated diffraction markers, a skip-count label and a polar
 * wall-thickness plot. The probe builders return a Canvas whose local origin is the probe's bottom
 * centre, so callers place the symbol by setting that origin. GererDiffraction tests the beam's
 * straight chord against "NV" defects, keeps any markers in a separate overlay layer and stores
 * that layer in the probe visual's Tag so the next call can remove it. DrawFTUAnalysis registers
 * an undo step, clears the working layer, draws directly onto Canvas and normalizes the drawings
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public partial class UTModule
    {
        private System.Windows.FrameworkElement DessinerMWB(string angleText, double frequency)
        {
             // MWB : Dimensions originales (60x40)
             var g = new Canvas { IsHitTestVisible = true, Background = Brushes.Transparent };
             // Everything is drawn at negative Y, from -h up to 0, so Y = 0 is the contact face at
             // the symbol's origin.
             double w = 60, h = 40; 

             // Corps
             var bodyGrad = new LinearGradientBrush(Color.FromRgb(220,220,220), Color.FromRgb(150,150,150), 90);
             // Five-point outline with the lower right corner cut from (30,-12) to (24,0).
             var bodyPoly = new Polygon {
                 Fill = bodyGrad,
                 Stroke = Brushes.Gray, StrokeThickness = 1,
                 Points = new PointCollection {
                     new Point(-w/2, -h), new Point(w/2, -h),
                     new Point(w/2, -h*0.3), new Point(w*0.4, 0),
                     new Point(-w/2, 0)
                 }
             };
             g.Children.Add(bodyPoly);

             // Requin (Tiretage)
             var bladeLine = new Line { X1 = w/2, Y1 = -h*0.3, X2 = -w/2, Y2 = -h*0.3, Stroke = Brushes.Gray, StrokeThickness = 1 };
             g.Children.Add(bladeLine);

             // Connecteur LEMO
             var connOuter = new Ellipse { Width = 10, Height = 10, Fill = Brushes.Silver, Stroke = Brushes.Gray, StrokeThickness = 1 };
             // Both connector circles share the centre (-w/15, -0.3h) = (-4,-12), so the inner dot
             // stays concentric whatever their sizes.
             Canvas.SetLeft(connOuter, -w/15 - connOuter.Width/2); 
             Canvas.SetTop(connOuter, -h*0.3 - connOuter.Height/2);
             g.Children.Add(connOuter);

             var connInner = new Ellipse { Width = 3, Height = 3, Fill = Brushes.Silver, Stroke = Brushes.Gray, StrokeThickness = 1 };
             Canvas.SetLeft(connInner, -w/15 - connInner.Width/2); 
             Canvas.SetTop(connInner, -h*0.3 - connInner.Height/2);
             g.Children.Add(connInner);

             // Face Avant
             var colors = GetFrequencyColors(frequency); 
             // m is the inset of the coloured face inside the body: it is 52 wide and 16 high,
             // with its top left corner at (-26,-36).
             double m = 4;
             double faceHeight = h * 0.4; 
             
             var rect = new Rectangle { 
                 Width = w - 2*m, Height = faceHeight, 
                 Fill = colors.Body, 
                 Stroke = Brushes.Silver, StrokeThickness = 1.5, RadiusX = 2, RadiusY = 2
             };
             Canvas.SetLeft(rect, -w/2 + m);
             Canvas.SetTop(rect, -h + m); 
             g.Children.Add(rect);

             // Texte Angle
             var txt = new TextBlock { 
                 Text = angleText, 
                 Foreground = colors.Text, 
                 FontWeight = FontWeights.Bold, 
                 FontSize = faceHeight * 0.6, 
                 FontFamily = new FontFamily("Arial")
             };
             // The text must be measured before DesiredSize can be read. The font is 0.6 × 16 =
             // 9.6, and the text is centred on x = 0 and inside the face's height.
             txt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
             Canvas.SetLeft(txt, -txt.DesiredSize.Width/2);
             Canvas.SetTop(txt, -h + m + (faceHeight - txt.DesiredSize.Height)/2);
             g.Children.Add(txt);

             // Sabot
             double saboW = w * 0.2;
             double saboH = h * 0.25;
             var sabotRect = new Rectangle {
                 Width = saboW, Height = saboH,
                 Fill = new LinearGradientBrush(Colors.Goldenrod, Colors.LightYellow, 45),
                 Stroke = Brushes.DarkGoldenrod, StrokeThickness = 1
             };
             // Left = -12 + 25 = 13 and Top = -40 - 10 + 1 = -49, so the shoe sits above the body
             // and overlaps it by one pixel. Inserting it at index 0 draws it behind every other
             // child.
             Canvas.SetLeft(sabotRect, -saboW + 25); Canvas.SetTop(sabotRect, -h - saboH + 1);
             g.Children.Insert(0, sabotRect); 

             // Ligne Zéro
             var line = new Line {
                 X1 = -w/2 + 2, Y1 = -2, X2 = w*0.2 - 2, Y2 = -2, 
                 Stroke = Brushes.Black, StrokeThickness = 2, 
                 StrokeDashArray = new DoubleCollection { 1, 1 }
             };
             g.Children.Add(line);
             
             // Axe Émission
             var beamAxis = new Line {
                 X1 = 0, Y1 = -5, X2 = 0, Y2 = 0,
                 Stroke = Brushes.Brown, StrokeThickness = 2,
             };
             g.Children.Add(beamAxis);

             return g; 
        }

        private FrameworkElement DessinerMSWQC5(double frequency)
        {
             var g = new Canvas { IsHitTestVisible = true, Background = Brushes.Transparent };
             
             // Smaller 24×34 body with the same bottom-centre origin as the MWB symbol.
             double w = 24, h = 34; 
             var body = new Rectangle {
                 Width = w, Height = h,
                 Fill = new LinearGradientBrush(Color.FromRgb(200,200,200), Color.FromRgb(100,100,100), 0),
                 Stroke = Brushes.DarkGray, StrokeThickness = 1, RadiusX=2, RadiusY=2
             };
             Canvas.SetLeft(body, -w/2); 
             Canvas.SetTop(body, -h);
             g.Children.Add(body);

             var colors = GetFrequencyColors(frequency);
             var faceBand = new Rectangle {
                 Width = w, Height = 4, // Réduit la hauteur
                 Fill = colors.Body,
                 Stroke = Brushes.Transparent,
             };
             Canvas.SetLeft(faceBand, -w/2); 
             // The colour band runs from y = -24 to y = -20. It is added before the three grille
             // lines, which are drawn at y = -28, -24 and -20 and therefore cover its edges.
             Canvas.SetTop(faceBand, -h + 10);
             g.Children.Add(faceBand);
             
             for(int i=0; i<3; i++)
             {
                 var dot = new Line {
                     X1 = -w/2 + 3, Y1 = -h + 6 + (i*4), X2 = w/2 - 3, Y2 = -h + 6 + (i*4),
                     Stroke = Brushes.DimGray, StrokeThickness = 1
                 };
                 g.Children.Add(dot);
             }
             
             // Sabot
             var sabot = new Rectangle {
                 Width = 10, Height = 6,
                 Fill = Brushes.Goldenrod, Stroke = Brushes.DarkGoldenrod
             };
             Canvas.SetLeft(sabot, -5); 
             Canvas.SetTop(sabot, -h - 6);
             g.Children.Add(sabot);

             // Ligne Zéro
             var zeroLine = new Line {
                 X1 = -w/2, Y1 = 0, X2 = w/2, Y2 = 0,
                 Stroke = Brushes.Black, StrokeThickness = 2
             };
             g.Children.Add(zeroLine);

             // The label is always "0°". Only the band colour depends on the frequency passed in.
             var txt = new TextBlock { 
                 Text = "0°", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.Black
             };
             Canvas.SetLeft(txt, -5); 
             Canvas.SetTop(txt, -h/2 - 6);
             g.Children.Add(txt);

             return g;
        }

        // Helper pour les couleurs
        private (Brush Body, Brush Text) GetFrequencyColors(double mhz)
        {
            // Each test checks a window around a nominal frequency, and the tests run in order.
            // For example, 2.25 MHz is 0.25 from 2.0, under 0.3, so it gives yellow, while 2.3 is
            // exactly 0.3 away, fails the strict test and falls through to gray. The windows do
            // not overlap, so the order only matters for speed.
            if (Math.Abs(mhz - 1.0) < 0.2) return (Brushes.White, Brushes.Black);
            if (Math.Abs(mhz - 2.0) < 0.3) return (Brushes.Yellow, Brushes.Black);
            if (Math.Abs(mhz - 4.0) < 0.2) return (new SolidColorBrush(Color.FromRgb(30, 60, 180)), Brushes.White);
            if (Math.Abs(mhz - 5.0) < 0.2) return (Brushes.Green, Brushes.White);
            if (Math.Abs(mhz - 10.0) < 0.2) return (Brushes.Black, Brushes.White);
            return (Brushes.Gray, Brushes.White);
        }

        #region Logique de Diffraction
        
        private void GererDiffraction(TraducteurInfo trad, Point probePos)
        {
            // The layer from the previous call is kept in the probe visual's Tag. It is removed
            // before anything else so that calls replace the markers instead of stacking them,
            // including calls that then return early.
            RetirerCoucheDiffraction(trad);

            if (!trad.BeamVisuSettings.ShowDiffraction) return;

            if (!(trad.Visuel.Parent is Canvas parentCanvas)) return;

            var diffLayer = new Canvas { IsHitTestVisible = false }; 

            // Only the first and last points are used, so detection works on the straight chord
            // between the beam's ends and ignores any intermediate points.
            if (trad.Faisceau.Points.Count < 2) return;
            Point pStart = trad.Faisceau.Points[0];
            Point pEnd = trad.Faisceau.Points.Last(); 

            bool diffDetected = DetecterPointesDiffractionNV(trad, pStart, pEnd, diffLayer);

            // The new layer is attached and remembered only when at least one marker was drawn.
            // Otherwise it is dropped, and the Tag stays null.
            if (diffDetected)
            {
                Canvas.SetZIndex(diffLayer, 90); 
                parentCanvas.Children.Add(diffLayer);
                trad.Visuel.Tag = diffLayer;
            }
        }

        /// <summary>
        /// Takes the diffraction layer kept in the probe visual's Tag off the canvas and stops the
        /// endless ripple animations, so a removed layer leaves no animation clock running.
        /// </summary>
        private void RetirerCoucheDiffraction(TraducteurInfo trad)
        {
            if (!(trad.Visuel.Tag is Canvas diffLayer)) return;
            Canvas.Children.Remove(diffLayer);
            foreach (var el in diffLayer.Children.OfType<Ellipse>())
            {
                el.BeginAnimation(UIElement.OpacityProperty, null);
                if (el.RenderTransform is ScaleTransform rt)
                {
                    rt.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    rt.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                }
            }
            trad.Visuel.Tag = null;
        }

        private bool DetecterPointesDiffractionNV(TraducteurInfo trad, Point pStart, Point pEnd, Canvas diffLayer)
        {
            // A local helper so that every distance test below uses the same beam chord.
            double DistToBeam(Point target) => DistancePointSegment(target, pStart, pEnd);

            bool detected = false;
            // Both distances are in canvas units: a tip counts when it comes strictly closer than
            // 6 to the beam, and each flaw is modelled as a segment 14 long.
            double triggerThreshold = 6.0; 
            double defautRadius = 14; 

            foreach (var d in _defautsActifs)
            {
                if (string.IsNullOrEmpty(d.Classification)) continue;
                // The comparison ignores case, so "nv" also matches. Defects without a
                // classification are skipped.
                if (d.Classification.ToUpper() != "NV") continue;

                double cx = d.Position.X;
                double cy = d.Position.Y;

                // The flaw's edge points lie 7 either side of its centre, along Angle + 180 +
                // Delta. For Angle 0 and Delta 0 this gives 180°, so the edges are at (cx-7, cy)
                // and (cx+7, cy).
                double rBeam = d.Angle + 180.0 + d.Delta;
                double radRBeam = rBeam * (Math.PI / 180.0);
                double dx = (defautRadius / 2.0) * Math.Cos(radRBeam);
                double dy = (defautRadius / 2.0) * Math.Sin(radRBeam);
                
                Point pBord1 = new Point(cx + dx, cy + dy);
                Point pBord2 = new Point(cx - dx, cy - dy);
                
                // The test points are turned a further 90° from the edge direction: in the same
                // example they are at (cx, cy-7) and (cx, cy+7). The marker for test point 1 is
                // then drawn at edge 1, and the marker for test point 2 at edge 2.
                double rPerp = rBeam + 90.0;
                double radRPerp = rPerp * (Math.PI / 180.0);
                double pdx = (defautRadius / 2.0) * Math.Cos(radRPerp);
                double pdy = (defautRadius / 2.0) * Math.Sin(radRPerp);
                
                Point pEnd1 = new Point(cx + pdx, cy + pdy);
                Point pEnd2 = new Point(cx - pdx, cy - pdy);

                double dist1 = DistToBeam(pEnd1);
                double dist2 = DistToBeam(pEnd2);

                if (dist1 < triggerThreshold)
                {
                    var ripple = CreateRippleEffect(pBord1, Brushes.Magenta);
                    diffLayer.Children.Add(ripple);
                    
                    var txt = new TextBlock { 
                        Text = (pBord1.Y < pBord2.Y) ? "Diff. Haut" : "Diff. Bas", 
                        FontSize = 6, Foreground = Brushes.Magenta, Background=Brushes.LightGray, Opacity=0.8 
                    };
                    Canvas.SetLeft(txt, pBord1.X + 5);
                    Canvas.SetTop(txt, pBord1.Y - 15);
                    diffLayer.Children.Add(txt);
                    
                    detected = true;
                }
                
                // This test is independent of the first one, so both tips of a single flaw can be
                // marked.
                if (dist2 < triggerThreshold)
                {
                    var ripple = CreateRippleEffect(pBord2, Brushes.Magenta);
                    diffLayer.Children.Add(ripple);

                    var txt = new TextBlock { 
                        Text = (pBord2.Y < pBord1.Y) ? "Diff. Haut" : "Diff. Bas", 
                        FontSize = 6, Foreground = Brushes.Magenta, Background=Brushes.LightGray, Opacity=0.8 
                    };
                    Canvas.SetLeft(txt, pBord2.X + 5);
                    Canvas.SetTop(txt, pBord2.Y - 15);
                    diffLayer.Children.Add(txt);

                    detected = true;
                }
            }
            return detected;
        }

        private Ellipse CreateRippleEffect(Point center, Brush color)
        {
            double size = 5;
            var e = new Ellipse {
                Width = size, Height = size,
                Stroke = color, StrokeThickness = 2,
            };
            // Scaling about the centre keeps the ring centred on the tip as it grows.
            e.RenderTransformOrigin = new Point(0.5, 0.5);
            e.IsHitTestVisible = false; 

            var st = new ScaleTransform(1, 1);
            e.RenderTransform = st;
            
            Canvas.SetLeft(e, center.X - size/2);
            Canvas.SetTop(e, center.Y - size/2);

            var duration = TimeSpan.FromSeconds(1.5);
            
            // Both animations share the 1.5 s duration and repeat forever, so the ring grows from
            // 5 to 30 wide while it fades to nothing, then starts again. The same scale animation
            // drives X and Y, which keeps the ring circular.
            var scaleAnim = new System.Windows.Media.Animation.DoubleAnimation { From = 1, To = 6, Duration = duration, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
            var fadeAnim = new System.Windows.Media.Animation.DoubleAnimation { From = 1.0, To = 0.0, Duration = duration, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };

            st.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
            e.BeginAnimation(UIElement.OpacityProperty, fadeAnim);

            return e;
        }

        #endregion

        private string CalculerBond(TraducteurInfo trad, double soundPathMm, double epaisseurLocaleMm)
        {
            // Thicknesses of 0.1 mm or less return "---" before any division can take place.
            if (epaisseurLocaleMm <= 0.1) return "---";
            double angle = 0;
            // If parsing fails, TryParse leaves angle at 0, so the cosine is 1 and the raw sound
            // path is used.
            double.TryParse(trad.Angle.Replace("°",""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out angle);
            double angleRad = angle * (Math.PI / 180.0);
            // The ratio is the depth covered by the beam, measured in wall thicknesses. For
            // example, a 50 mm path at 60° gives 50 × 0.5 / 20 mm = 1.25, which returns "1 Bond".
            double ratio = (soundPathMm * Math.Cos(angleRad)) / epaisseurLocaleMm;
            // Any ratio up to 1.05 is reported as a half bond. The 0.05 margins let a value just
            // past a whole thickness stay in the lower class.
            if (ratio <= 0.55) return "1/2 Bond";
            if (ratio <= 1.05) return "1/2 Bond"; 
            if (ratio <= 2.05) return "1 Bond";
            if (ratio <= 3.05) return "1.5 Bond";
            if (ratio <= 4.05) return "2 Bonds";
            // Above 4.05 the count is the whole number of double thicknesses. For example, a ratio
            // of 5.0 gives floor(2.5) = 2 Bonds.
            int n = (int)Math.Floor(ratio / 2.0);
            return $"{n} Bonds"; 
        }
        
        // FTU
        public void DrawFTUAnalysis(IEnumerable<MesureFTU> mesures, double cx, double cy, double diametre, 
                                   double scaleFactor, double rotationDeg, bool isFlippedH, 
                                   double epNominale, double epSeuil, bool tracerSeuil)
        {
            // The undo step is recorded before the working layer is cleared. An empty measurement
            // list therefore still leaves an undo entry and a cleared layer.
            _context.RegisterChangeForUndo();
            if (Canvas != null) _context.ClearWorkingLayer(); 

            double rayon = diametre / 2.0;
            List<Point> polyPoints = new List<Point>();
            
            var mesuresList = mesures.ToList();
            if (mesuresList.Count == 0) return;

            double direction = isFlippedH ? -1 : 1;
            // Measurements are spaced evenly around the circle, so 8 readings are 45° apart. When
            // flipped, they run the other way from rotationDeg.
            double angleStep = 360.0 / mesuresList.Count;
            double startAngle = rotationDeg;

            TracerCercleBase(new Point(cx, cy), rayon, true, true);
            TracerAxes(new Point(cx, cy), rayon - 20, rotationDeg);

            if (tracerSeuil && epSeuil > 0)
            {
                // Wall thickness is turned into an inward offset: it is divided by scaleFactor and
                // multiplied by the same constant used for each reading below. The threshold
                // circle is drawn only when the resulting radius stays positive.
                double radiusSeuil = rayon - (epSeuil * (1.0 / scaleFactor) * Constants.PxPerMm); 
                if (radiusSeuil > 0)
                    TracerCercleCarac(new Point(cx, cy), radiusSeuil);
            }

            double locAngle = rotationDeg; 
            double startOffset = -0.5;
            double endOffset = 12.0;
            double dirLoc = isFlippedH ? -1 : 1;
            // The locating arrow runs from 0.5° before the zero angle to 11.5° after it, in the
            // drawing direction, at a radius of rayon + 60. The "0°" text sits 55 further out.
            double startArc = locAngle + (startOffset * dirLoc);
            double endArc = locAngle + ((startOffset + endOffset) * dirLoc);
            double textRadius = rayon + 60;
            
            var labelPos = Maths.GetPointOnEllipse(cx, cy, textRadius, textRadius, startArc);
            var endArrow = Maths.GetPointOnEllipse(cx, cy, textRadius, textRadius, endArc);
            
            CreateAngularArrow(new Point(cx,cy), new Point(labelPos.Item1, labelPos.Item2), new Point(endArrow.Item1, endArrow.Item2), "X", isFlippedH, false, false, false, true);
            CreateSmartText(_context, new Point(cx, cy), textRadius + 55, locAngle, "0°", true);

            // The minimum is taken once, on the raw Epaisseur values, for the highlight below.
            double minMeas = mesuresList.Min(m => m.Epaisseur);

            for (int i = 0; i < mesuresList.Count; i++)
            {
                var m = mesuresList[i];
                double currentAngle = startAngle + (i * angleStep * direction);
                // Each reading gets a tick from the circle out to rayon + 10, and its Id is
                // written at rayon + 20.
                double tickLen = rayon;
                double labelGap = rayon + 10;
                double labelLen = rayon + 20;
                
                var pTickStart = Maths.GetPointOnEllipse(cx, cy, tickLen, tickLen, currentAngle);
                var pTickEnd = Maths.GetPointOnEllipse(cx, cy, labelGap, labelGap, currentAngle);
                var pLabelPos = Maths.GetPointOnEllipse(cx, cy, labelLen, labelLen, currentAngle);
                
                Line tick = new Line { X1 = pTickStart.Item1, Y1 = pTickStart.Item2, X2 = pTickEnd.Item1, Y2 = pTickEnd.Item2, Stroke = Brushes.Black, StrokeThickness = 1.5, Opacity = 0.8 };
                Canvas.Children.Add(tick);
                
                CreateSmartText(_context, new Point(pLabelPos.Item1, pLabelPos.Item2), 0, 0, m.Id.ToString(), false);

                // A thicker wall is plotted further inside the circle, so the dashed profile
                // traces the inner surface.
                double currentRadius = rayon - (m.Epaisseur * (1.0 / scaleFactor) * Constants.PxPerMm);
                var pCur = Maths.GetPointOnEllipse(cx, cy, currentRadius, currentRadius, currentAngle);
                Point p = new Point(pCur.Item1, pCur.Item2);
                polyPoints.Add(p);

                Brush pointColor = Brushes.Black;
                // Red is based on the corrected thickness and takes priority over the brown
                // minimum marker. Brown marks every reading within 0.001 mm of the minimum, so
                // ties are all highlighted.
                if (epSeuil > 0 && m.EpCorrigee <= epSeuil) pointColor = Brushes.Red;
                else if (Math.Abs(m.Epaisseur - minMeas) < 0.001) pointColor = Brushes.Brown;

                var dot = new Ellipse { Width = 4, Height = 4, Fill = pointColor, ToolTip = $"Pt {m.Id} : {m.Epaisseur}mm" };
                Canvas.SetLeft(dot, p.X - 2); Canvas.SetTop(dot, p.Y - 2);
                Canvas.Children.Add(dot);
            }

            if (polyPoints.Count > 1)
            {
                // Adding the first point again closes the profile. At least two readings are
                // needed before a line is drawn.
                polyPoints.Add(polyPoints[0]); 
                var poly = new Polyline { Stroke = Brushes.Black, StrokeThickness = 0.8, Points = new PointCollection(polyPoints), StrokeDashArray = new DoubleCollection { 4, 2 } };
                Canvas.Children.Add(poly);
                // Of everything drawn here, only the profile polyline gets the context's element
                // events attached.
                _context.AttachEventsToElement(poly);
            }

            CreateFluidSymbol(_context, new Point(cx, cy), !isFlippedH);

            // The Border's Left is cx - rayon and its Top is cy + rayon + 40, so the legend sits
            // below the circle, in line with its left edge.
            double legendX = cy + rayon + 40; 
            double legendY = cx - rayon;
            
            var infoPanel = new StackPanel();
            infoPanel.Children.Add(new TextBlock { Text = $"Epaisseurs: Echelle 1:{scaleFactor}", FontWeight = FontWeights.Bold, Foreground = Brushes.Black });
            // The threshold line appears whenever tracerSeuil is set, even if epSeuil is 0 and no
            // threshold circle was drawn.
            if(tracerSeuil) infoPanel.Children.Add(new TextBlock { Text = $"Seuil: {epSeuil}mm", FontSize = 10, Foreground = Brushes.Red });
            infoPanel.Children.Add(new TextBlock { Text = "(Côtes en mm)", FontSize = 10, FontStyle = FontStyles.Italic, Foreground = Brushes.Gray });
            
            // The Tag lets other code find this legend block by its string.
            var legendBorder = new Border { Child = infoPanel, Background = Brushes.Transparent, Padding = new Thickness(5), Tag = "FTU_Scale_Info" };
            Canvas.SetLeft(legendBorder, legendY); Canvas.SetTop(legendBorder, legendX);
            Canvas.Children.Add(legendBorder);

            _context.NormalizeAllCurrentDrawings();
        }
    }
}
