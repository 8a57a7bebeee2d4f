/*
 * Builds and refreshes a dimension annotation held in one Canvas: six child shapes at fixed
 * positions (two extension lines, the dimension line or arc, two arrowheads and a value label).
 * EnsureDimensionStructure creates them once, and UpdateLinear or UpdateAngular then reads them
 * back by index, recomputing geometry, arrow rotation and label text from the measured points and
 * the cursor. Both update methods can be called on every mouse move, so they overwrite every
 * coordinate. Visibility flags come from a DimensionTag stored in the canvas Tag, and the unit
 * mode comes from Constants.CalculAngulaire.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public static class DimensionHelper
    {
        // Conversion millimètres -> pixels (96 dpi)
        private const double MmToPixels = Constants.PxPerMm;

        // Méthode utilitaire pour extraire les 6 derniers caractères du nom
        private static string ExtractGuidPart(string generatedName)
        {
            // Names shorter than 6 characters yield an empty suffix; for example, "abcdefgh" gives
            // "_cdefgh", and a name of exactly 6 characters gives "_" plus the whole name.
            if (string.IsNullOrEmpty(generatedName) || generatedName.Length < 6)
                return string.Empty;
            return "_" + generatedName.Substring(generatedName.Length - 6);
        }

        // --- 1. ASSURER LA STRUCTURE DU CALQUE ---
        public static void EnsureDimensionStructure(Canvas canvas, bool isAngular)
        {
            // Si déjà 6 enfants (7 avec texte en édition), structure ok
            if (canvas.Children.Count >= 6) return;

            // Nettoyage préventif
            canvas.Children.Clear();

            // The suffix from the canvas name is appended to every child name, so the children of
            // separate dimension groups get separate names.
            string suffix = ExtractGuidPart(canvas.Name);
            // The child order created below (0 start line, 1 end line, 2 body, 3 start arrow, 4
            // end arrow, 5 text) is the index contract both update methods rely on.
            string prefix = isAngular ? "CotationAng" : "CotationLin";

            // Enfant 0 : Ligne Start
            Line lStart = new Line
            {
                Name = prefix + "Start" + suffix,
                Stroke = Brushes.Gray,
                StrokeThickness = 0.5
            };
            // Extension lines are thin and grey so that they stay visually below the black
            // dimension body.
            canvas.Children.Add(lStart);

            // Enfant 1 : Ligne End
            Line lEnd = new Line
            {
                Name = prefix + "End" + suffix,
                Stroke = Brushes.Gray,
                StrokeThickness = 0.5
            };
            canvas.Children.Add(lEnd);

            // Enfant 2 : Corps de Cote (Line ou Arc)
            if (isAngular)
            {
                // Angular dimensions use a Path so that UpdateAngular can assign an arc geometry
                // to child 2.
                Path pArc = new Path
                {
                    Name = prefix + "Cote" + suffix,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1.0
                };
                canvas.Children.Add(pArc);
            }
            else
            {
                // Linear dimensions use a Line whose endpoints UpdateLinear sets directly.
                Line lCote = new Line
                {
                    Name = prefix + "Cote" + suffix,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1.0
                };
                canvas.Children.Add(lCote);
            }

            // Flèches (Enfants 3 & 4)
            PointCollection arrowPoints = new PointCollection
            {
                new Point(0, 0), new Point(-10, -3), new Point(-10, 3)
            };

            // The arrowhead tip is at the local origin and its body extends towards negative X, so
            // a RotateTransform of angle a makes it point along direction a before it is
            // translated onto the tip point; both arrows share the same PointCollection instance.
            Polygon arrowStart = new Polygon
            {
                Name = prefix + "CoteArrowStart" + suffix,
                Points = arrowPoints,
                Fill = Brushes.Black,
                Stroke = Brushes.Black,
                StrokeThickness = 1
            };
            canvas.Children.Add(arrowStart);

            // The end arrow starts identical to the start arrow; only its RenderTransform makes
            // them differ.
            Polygon arrowEnd = new Polygon
            {
                Name = prefix + "CoteArrowEnd" + suffix,
                Points = arrowPoints,
                Fill = Brushes.Black,
                Stroke = Brushes.Black,
                StrokeThickness = 1
            };
            // Arrows get no position here; they stay at the canvas origin until an update method
            // sets their transforms.
            canvas.Children.Add(arrowEnd);

            // Texte (Enfant 5)
            var txt = new TextBlock
            {
                Name = prefix + "Valeur" + suffix,
                Foreground = Brushes.Black,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Background = Brushes.White,
                Padding = new Thickness(2),
                IsHitTestVisible = false
            };
            // The label starts empty and non hit-testable; UpdateAngular later turns hit testing
            // on.
            canvas.Children.Add(txt);
        }

        // --- 2. MISE À JOUR LINÉAIRE ---
        public static void UpdateLinear(Canvas group, Point p1, Point p2, Point mousePos, bool isProjected, double currentscaleFactor = 1.0, string overrideText = "", bool forceInside = true)
        {
            // Creates the six children when they are absent, so the casts below can rely on
            // indices 0 to 5.
            EnsureDimensionStructure(group, false);

            // The body at index 2 is cast to Line here, which matches the structure created with
            // isAngular false.
            Line lineStart = group.Children[0] as Line;
            Line lineEnd = group.Children[1] as Line;
            Line lineCote = group.Children[2] as Line;
            Polygon arrowS = group.Children[3] as Polygon;
            Polygon arrowE = group.Children[4] as Polygon;
            TextBlock txt = group.Children[5] as TextBlock;

            // Visibilité
            if (group.Tag is DimensionTag tags)
            {
                // Hidden, not Collapsed, is used, and geometry is still computed for hidden parts;
                // when the Tag is not a DimensionTag, visibility stays as it was.
                lineStart.Visibility = tags.ShowStartLine ? Visibility.Visible : Visibility.Hidden;
                lineEnd.Visibility = tags.ShowEndLine ? Visibility.Visible : Visibility.Hidden;
                arrowS.Visibility = tags.ShowStartArrow ? Visibility.Visible : Visibility.Hidden;
                arrowE.Visibility = tags.ShowEndArrow ? Visibility.Visible : Visibility.Hidden;
            }

            Point drawP1, drawP2;
            double distPx, rotationAngle;
            Vector testVector;

            if (isProjected)
            {
                // Logique Projetée
                Point center = new Point((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0);
                // The dimension follows the axis the cursor leans away from: p1=(0,0),
                // p2=(100,40), mouse=(200,10) gives a centre of (50,20), and 150 > 10 selects a
                // vertical dimension at x=200 measuring 40 px.
                bool isVertical = Math.Abs(mousePos.X - center.X) > Math.Abs(mousePos.Y - center.Y);

                if (isVertical)
                {
                    // Both ends are moved to the cursor X, so the dimension line runs vertically
                    // while keeping the feature Y values.
                    drawP1 = new Point(mousePos.X, p1.Y);
                    drawP2 = new Point(mousePos.X, p2.Y);
                    distPx = Math.Abs(p1.Y - p2.Y);
                    rotationAngle = p2.Y >= p1.Y ? 90 : -90;
                    // The sign picks which side the extension lines are offset towards; a cursor
                    // exactly at p1.X counts as the positive side.
                    double sign = Math.Sign(mousePos.X - p1.X);
                    if (sign == 0) sign = 1;
                    testVector = new Vector(sign, 0);
                }
                else
                {
                    // Horizontal case: the dimension line sits at the cursor height and measures
                    // only the X difference.
                    drawP1 = new Point(p1.X, mousePos.Y);
                    drawP2 = new Point(p2.X, mousePos.Y);
                    distPx = Math.Abs(p1.X - p2.X);
                    rotationAngle = p2.X >= p1.X ? 0 : 180;
                    // Same side rule as above, taken on Y.
                    double sign = Math.Sign(mousePos.Y - p1.Y);
                    if (sign == 0) sign = 1;
                    testVector = new Vector(0, sign);
                }
            }
            else
            {
                // Logique Libre
                Vector v = p2 - p1;
                // Points closer than 0.1 px have no usable direction, so the method returns and
                // leaves the previous geometry in place.
                double len = v.Length;
                if (len < 0.1) return;

                // normN is the unit direction turned 90 degrees; its dot product with the cursor
                // offset gives the signed distance of the dimension line from the measured
                // segment.
                Vector normU = v / len;
                Vector normN = new Vector(-normU.Y, normU.X);
                Vector vMouse = mousePos - p1;
                // Example: p1=(0,0), p2=(100,0), mouse=(50,-20) gives normN=(0,1) and
                // offsetDist=-20, so the line is drawn 20 px on the negative Y side.
                double offsetDist = Vector.Multiply(vMouse, normN);

                if (Math.Abs(offsetDist) < 0.1)
                {
                     // A near-zero offset, negative ones included, is forced to +0.1 so that the
                     // side vector never becomes zero.
                     offsetDist = 0.1;
                     testVector = normN;
                }
                else
                {
                     // The side vector keeps the unit length of normN and only takes the sign of
                     // the offset.
                     testVector = normN * Math.Sign(offsetDist);
                }

                distPx = len;
                Vector shift = normN * offsetDist;
                drawP1 = p1 + shift;
                drawP2 = p2 + shift;
                // The angle of p1 to p2 in degrees, with Y pointing down on screen, is what
                // rotates the arrows.
                rotationAngle = Math.Atan2(v.Y, v.X) * 180 / Math.PI;
            }

            // Appliquer à la Ligne Cote
            lineCote.X1 = drawP1.X;
            // Child 2 is drawn between the two offset ends.
            lineCote.Y1 = drawP1.Y;
            lineCote.X2 = drawP2.X;
            lineCote.Y2 = drawP2.Y;

            // Lignes Auxiliaires
            double gap = 5, overshoot = 5;
            // Each extension line starts 5 px from the measured point, leaving a visible gap, and
            // ends 5 px beyond the dimension line on the same side.
            lineStart.X1 = p1.X + testVector.X * gap;
            lineStart.Y1 = p1.Y + testVector.Y * gap;
            lineStart.X2 = drawP1.X + testVector.X * overshoot;
            lineStart.Y2 = drawP1.Y + testVector.Y * overshoot;

            lineEnd.X1 = p2.X + testVector.X * gap;
            lineEnd.Y1 = p2.Y + testVector.Y * gap;
            lineEnd.X2 = drawP2.X + testVector.X * overshoot;
            lineEnd.Y2 = drawP2.Y + testVector.Y * overshoot;

            // Calcul Flèches et Texte Outside
            double dimLength = Math.Sqrt(Math.Pow(drawP2.X - drawP1.X, 2) + Math.Pow(drawP2.Y - drawP1.Y, 2));
            // Below 30 px there is too little room between the arrows, so unless forceInside is
            // set the arrows are turned around and the label moves out.
            double minDist = 30.0;
            bool flip = !forceInside && dimLength < minDist;
            double flipAngle = flip ? 180 : 0;

            // Rotation Flèches
            var transGroupS = new TransformGroup();
            // At the start the arrow gets an extra 180 degrees so that it points back towards p1's
            // side; the flip adds another 180 to each arrow and reverses both.
            transGroupS.Children.Add(new RotateTransform(rotationAngle + 180 + flipAngle));
            transGroupS.Children.Add(new TranslateTransform(drawP1.X, drawP1.Y));
            arrowS.RenderTransform = transGroupS;

            var transGroupE = new TransformGroup();
            transGroupE.Children.Add(new RotateTransform(rotationAngle + flipAngle));
            transGroupE.Children.Add(new TranslateTransform(drawP2.X, drawP2.Y));
            arrowE.RenderTransform = transGroupE;

            // Texte
            if (Constants.CalculAngulaire != "No")
            {
                // Pixels are turned into millimetres and then scaled; for example, 100 px at scale
                // 1 gives 26.5 mm. "Dg" only changes angular labels, so lengths stay in mm.
                double realDist = distPx / MmToPixels * currentscaleFactor;
                txt.Text = $"{realDist:F1} mm";
            }
            else if (Constants.CalculAngulaire == "No")
            {
                // Mode mesure désactivé : saisie manuelle
                txt.Text = "Saisie";
            }

            // A non-blank override always replaces the computed text.
            if (!string.IsNullOrWhiteSpace(overrideText)) txt.Text = overrideText;

            // The transform is cleared before measuring so that DesiredSize is the plain text size
            // used for centring.
            txt.RenderTransform = null;
            txt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The label is centred on the middle of the dimension line.
            Point basePos = new Point((drawP1.X + drawP2.X) / 2, (drawP1.Y + drawP2.Y) / 2);

            if (flip)
            {
                // When flipped, the label is moved 20 px further out along the side vector.
                Vector textOffsetVec = testVector * 20.0;
                basePos.X += textOffsetVec.X;
                basePos.Y += textOffsetVec.Y;
            }

            // The top-left corner is offset by half the measured size so that the label's centre
            // lands on basePos.
            Canvas.SetLeft(txt, basePos.X - txt.DesiredSize.Width / 2);
            Canvas.SetTop(txt, basePos.Y - txt.DesiredSize.Height / 2);
        }

        // --- 3. MISE À JOUR ANGULAIRE ---
        public static void UpdateAngular(Canvas group, Point center, Point startRef, Point mousePos, double currentscaleFactor = 1.0, string overrideText = "", string unitMode = "Dg", bool forceInside = false)
        {
            // Creates the structure with a Path as child 2, which the cast below requires.
            EnsureDimensionStructure(group, true);

            Line lineStart = group.Children[0] as Line;
            Line lineEnd = group.Children[1] as Line;
            Path arcPath = group.Children[2] as Path;
            Polygon arrowS = group.Children[3] as Polygon;
            Polygon arrowE = group.Children[4] as Polygon;
            TextBlock txt = group.Children[5] as TextBlock;

            // Visibilité
            if (group.Tag is DimensionTag tags)
            {
                lineStart.Visibility = tags.ShowStartLine ? Visibility.Visible : Visibility.Hidden;
                lineEnd.Visibility = tags.ShowEndLine ? Visibility.Visible : Visibility.Hidden;
                arrowS.Visibility = tags.ShowStartArrow ? Visibility.Visible : Visibility.Hidden;
                arrowE.Visibility = tags.ShowEndArrow ? Visibility.Visible : Visibility.Hidden;
            }

            // The cursor distance sets the radius, with a floor of 10 px; the arc is drawn 5 px
            // inside it and the extension lines reach 5 px beyond it.
            double radius = Maths.GetDistance(center, mousePos);
            if (radius < 10) radius = 10;
            double arcRadius = radius - 5;

            // Calculs angles
            double startAngle = Math.Atan2(startRef.Y - center.Y, startRef.X - center.X) * 180 / Math.PI;
            // Both angles come from Atan2 in screen coordinates with Y downwards, so increasing
            // angles turn clockwise on screen, which matches the Clockwise sweep below.
            double endAngle = Math.Atan2(mousePos.Y - center.Y, mousePos.X - center.X) * 180 / Math.PI;
            double phi = endAngle - startAngle;
            // phi is normalised to [0, 360); for example, a start at 0 and a cursor at -90 give
            // 270.
            if (phi < 0) phi += 360;

            // Arc length in pixels decides the flip: a radius of 45 and a phi of 30 give about
            // 23.6 px, which is under 50, so the arrows are flipped unless forceInside is set.
            double currentArcLength = arcRadius * (phi * (Math.PI / 180));

            // --- LOGIQUE "OUTSIDE" ---
            // Si l'arc est trop petit (< 50px) et qu'on ne force pas l'intérieur
            double minArcLength = 50.0; // Seuil pour basculer (ajustable)
            bool flip = !forceInside && (currentArcLength < minArcLength);
            double flipAngle = flip ? 180 : 0;

            // Dessin Arc
            double gapAngle = 2; // Petit gap pour les points
            double startGapAngle = Maths.GetAngleOffsetForDistance(arcRadius, gapAngle);
            // The gap at each end is clamped so that the two gaps never consume the whole sweep,
            // which would reverse the arc.
            if (startGapAngle * 2 >= phi) startGapAngle = Math.Max(0, phi / 2 - 0.1);

            var pStart = Maths.GetPointOnCircle(center, arcRadius, startAngle + startGapAngle);
            // The drawn arc runs from startAngle plus the gap to endAngle minus the gap.
            var pEnd = Maths.GetPointOnCircle(center, arcRadius, endAngle - startGapAngle);

            // IsLargeArc must reflect the sweep that remains after the gaps, otherwise WPF would
            // draw the complementary arc.
            var arcSeg = new ArcSegment
            {
                Point = pEnd,
                Size = new Size(arcRadius, arcRadius),
                IsLargeArc = (phi - 2 * startGapAngle) > 180,
                SweepDirection = SweepDirection.Clockwise,
                RotationAngle = 0
            };
            var figure = new PathFigure { StartPoint = pStart, IsClosed = false };
            // Note: "Outside" ne change pas la géométrie de l'arc (trait de cote) en lui-même,
            // seulement l'orientation des flèches.
            figure.Segments.Add(arcSeg);
            var geom = new PathGeometry();
            geom.Figures.Add(figure);
            arcPath.Data = geom;

            // Flèches (avec Flip)
            var p_ArrowStart = Maths.GetPointOnCircle(center, arcRadius, startAngle);
            var transGroupS = new TransformGroup();
            // The start arrow is turned 270 degrees past its radial angle and the end arrow 90
            // degrees, so both lie tangent to the circle; the flip adds 180 at the start and
            // subtracts 180 at the end.
            transGroupS.Children.Add(new RotateTransform(startAngle + 270 + flipAngle));
            transGroupS.Children.Add(new TranslateTransform(p_ArrowStart.X, p_ArrowStart.Y));
            arrowS.RenderTransform = transGroupS;

            var p_ArrowEnd = Maths.GetPointOnCircle(center, arcRadius, endAngle);
            var transGroupE = new TransformGroup();
            transGroupE.Children.Add(new RotateTransform(endAngle + 90 - flipAngle)); // Note: sens inversé pour la fin
            transGroupE.Children.Add(new TranslateTransform(p_ArrowEnd.X, p_ArrowEnd.Y));
            arrowE.RenderTransform = transGroupE;

            // Lignes de Rappel
            double extRadius = radius + 5;
            var pExt1 = Maths.GetPointOnCircle(center, extRadius, startAngle);
            var pExt2 = Maths.GetPointOnCircle(center, extRadius, endAngle);

            // Extension lines run from the centre out to radius + 5 along each bounding angle.
            lineStart.X1 = center.X; lineStart.Y1 = center.Y; lineStart.X2 = pExt1.X; lineStart.Y2 = pExt1.Y;
            lineEnd.X1 = center.X; lineEnd.Y1 = center.Y; lineEnd.X2 = pExt2.X; lineEnd.Y2 = pExt2.Y;

            // An override wins; otherwise the text is recomputed only if it is empty, ends in "°"
            // or "mm", or starts with a digit, so other text is kept across updates.
            if (!string.IsNullOrWhiteSpace(overrideText))
                txt.Text = overrideText;
            else if (string.IsNullOrEmpty(txt.Text) || txt.Text.EndsWith("°") || txt.Text.EndsWith("mm") || char.IsDigit(txt.Text[0]))
            {
                // TEXTE : DEGRÉS
                double angleDiffRad = phi * (Math.PI / 180.0);

                if (Constants.CalculAngulaire == "Dg")
                {
                    // Degrees are rounded to whole numbers; for example, 270.4 shows as "270°".
                    txt.Text = $"{phi:F0}°";
                }
                else if (Constants.CalculAngulaire == "No")
                {
                    // Mode mesure désactivé : saisie manuelle
                    txt.Text = "Saisie";
                }
                else // Mm
                {
                    // Any mode other than "Dg" or "No" shows the arc length; for example, a radius
                    // of 100 and a phi of 90 give 157.08 px, which is 41.6 mm at scale 1.
                    double arcLenPx = arcRadius * angleDiffRad;
                    double realArcLen = (arcLenPx / MmToPixels) * currentscaleFactor;
                    txt.Text = $"{realArcLen:F1} mm";
                }
            }

            // GESTION DE LA VISIBILITÉ DU FOND
            txt.Background = Brushes.White;

            // Unlike the linear case, the angular label is made hit-testable on every update.
            txt.IsHitTestVisible = true;

            // Position texte
            txt.RenderTransform = null; // Reset pour Measure
            txt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The label sits at the bisector of the sweep; since startAngle is at most 180 and phi
            // is under 360, one subtraction of 360 is enough to bring midAngle back into range.
            double midAngle = startAngle + phi / 2.0;
            if (midAngle > 360) midAngle -= 360;

            // Petit angle : on décale le texte vers l'extérieur
            double textOffsetRadiusAdd = phi < 20 ? 20.0 : 0;

            Point posRadius = Maths.GetPointOnCircle(center, arcRadius + textOffsetRadiusAdd, midAngle);

            // The label is centred on the computed point using its measured size.
            Canvas.SetLeft(txt, posRadius.X - txt.DesiredSize.Width / 2);
            Canvas.SetTop(txt, posRadius.Y - txt.DesiredSize.Height / 2);
        }
    }
}
