/*
 * Draws ultrasonic indications in two layouts on the working canvas: a polar view where each
 * position along the weld becomes an angle around a circle, and a flat view where positions run
 * along a horizontal axis. Both views take the same IndicationData list and keep only rows whose
 * ATracer contains "x". Each distinct Angle value gets a row index, which sets both its palette
 * colour and how far out its dimensions and arrows are stacked. Each view first records an undo
 * step and clears the working layer. It then draws and adds a legend row for every kept
 * indication, and ends with NormalizeAllCurrentDrawings. The private helpers wrap
 * DimensionHelper.UpdateLinear for the flat view's length, Y and Xhm dimensions, pick a standard
 * drawing scale, and add plain text blocks.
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
        #region === NOUVEAU MODULE CIRC (ANALYSE) ===

        /// <summary>
        /// Gère l'affichage complet pour le mode CIRC (Analyse) :
        /// - Cercle central et flèche directionnelle X à l'EXTÉRIEUR du tube
        /// - Défauts, cotes de longueur et flèches empilées par angle
        /// - Points de défauts (Ponct) marqués directement sur le cercle
        /// - Légende des cotes, échelle, profil et axes
        /// </summary>
        public void DrawCircAnalysis(IEnumerable<IndicationData> mesures, double cx, double cy, double rayonBase, double circonference, double rotationOrigine, bool isFlippedH, double profil, bool isEnPlein)
        {
            // The undo step is recorded before the working layer is cleared, so it comes ahead of
            // every change this method makes.
            _context.RegisterChangeForUndo();
            if (Canvas != null) _context.ClearWorkingLayer();

            double r = rayonBase;
            // Turns the flip flag into a sign (+1 or -1) that multiplies every angular offset, so
            // the drawing is mirrored around rotationOrigine.
            double flipH = isFlippedH ? -1.0 : 1.0;

            // 0. Pour chaque groupe de défauts ponctuels, retenir l'indication au dB le plus élevé (flèche Pct)
            var jumpLabelIndications = new HashSet<IndicationData>();
            if (mesures != null)
            {
                // Only punctual rows (Longueur "p") that are traced in X are grouped, by
                // indication name; a group exists per NomIndic, not per angle.
                var groupsX = mesures
                    .Where(m => !string.IsNullOrWhiteSpace(m.Longueur) && m.Longueur.Trim().ToLower() == "p"
                                && !string.IsNullOrWhiteSpace(m.ATracer) && m.ATracer.ToLower().Contains("x"))
                    .GroupBy(m => m.NomIndic);

                foreach (var g in groupsX)
                {
                    // Rows whose dB does not parse rank at -9999, so they are picked only when no
                    // row in the group parses. OrderByDescending is a stable sort, so on equal dB
                    // the earliest row in input order wins.
                    IndicationData bestXForGroup = g.OrderByDescending(m => double.TryParse(m.dB?.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double db) ? db : -9999).FirstOrDefault();
                    if (bestXForGroup != null) jumpLabelIndications.Add(bestXForGroup);
                }
            }

            // 1. CERCLE CENTRAL TRANSPARENT (SANS MARQUE POLAIRE)
            TracerCercleBase(new Point(cx, cy), r, isEnPlein, false);

            // =======================================================
            // 2. FLÈCHE DIRECTIONNELLE AUTONOME POUR X
            // Placée à l'EXTÉRIEUR du tube
            // =======================================================
            double arrowStartX = -0.5;
            // The X pointer spans 12 degrees from half a degree before the origin, on a circle 90
            // units outside the tube; with flipH = -1 both ends are mirrored to the other side of
            // rotationOrigine.
            double arrowLength = 12.0;
            double arrowR = r + 90.0;

            double stA_Pointer = rotationOrigine + (arrowStartX * flipH);
            double enA_Pointer = rotationOrigine + ((arrowStartX + arrowLength) * flipH);

            var ptsA_Pointer = Maths.GetPointOnEllipse(cx, cy, arrowR, arrowR, stA_Pointer);
            var ptsB_Pointer = Maths.GetPointOnEllipse(cx, cy, arrowR, arrowR, enA_Pointer);

            CreateAngularArrow(new Point(cx, cy), new Point(ptsA_Pointer.X, ptsA_Pointer.Y), new Point(ptsB_Pointer.X, ptsB_Pointer.Y), "X", isFlippedH, false, false, false, true);

            // 🎯 TEXTE "0°" À L'ORIGINE
            CreateSmartText(_context, new Point(cx, cy), r + 135.0, rotationOrigine, "0°", true);

            // =======================================================
            // 3. PARCOURS DES INDICATIONS 'X' : MARQUEURS SUR LE TUBE
            // + COTES + FLÈCHES EMPILÉES
            // =======================================================
            double offsetRadial = 35.0;
            // Six colours; with a seventh distinct angle the index wraps back to red through the
            // modulo below.
            var palette = new List<Brush> { Brushes.Red, Brushes.Blue, Brushes.Green, Brushes.Orange, Brushes.Purple, Brushes.Teal };
            // Angles are collected and sorted before any drawing, so a given angle always maps to
            // the same colour and stacking ring no matter where its rows sit in the list.
            List<double> uniqueXAngles = new List<double>();

            if (mesures != null)
            {
                foreach (var m in mesures)
                {
                    if (!string.IsNullOrWhiteSpace(m.ATracer) && m.ATracer.ToLower().Contains("x"))
                    {
                        // The degree sign is removed and a decimal comma becomes a point before
                        // parsing with the invariant culture, so "45°" and "22,5" parse as 45 and
                        // 22.5.
                        string cleanAngleX = m.Angle?.Replace("°", "").Replace(",", ".").Trim();
                        if (double.TryParse(cleanAngleX, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double angX))
                        {
                            if (!uniqueXAngles.Contains(angX)) uniqueXAngles.Add(angX);
                        }
                    }
                }
                uniqueXAngles.Sort();
            }

            // 3.1 Construction de la légende pour les cotes
            StackPanel legendCirStack = new StackPanel();
            legendCirStack.Children.Add(new TextBlock { Text = "Côtes en mm", FontSize = 11, FontStyle = FontStyles.Italic, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 15) });

            // The legend frame is added to the canvas and wired for events before any rows exist;
            // AddLegendRow fills legendCirStack later, inside the measurement loop.
            Border circLegendFrame = new Border
            {
                Name = "LegendFrame",
                Background = new SolidColorBrush(Color.FromArgb(40, 245, 245, 245)),
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(10),
                Child = legendCirStack,
                Tag = "LEGEND_BLOCK"
            };
            // Placed 50 units right of the circle's edge and 120 units above its top.
            Canvas.SetLeft(circLegendFrame, cx + r + 50);
            Canvas.SetTop(circLegendFrame, cy - r - 120);
            Panel.SetZIndex(circLegendFrame, 100);
            _context.DrawingCanvas.Children.Add(circLegendFrame);
            _context.AttachEventsToElement(circLegendFrame);

            if (mesures != null)
            {
                foreach (var m in mesures)
                {
                    if (!string.IsNullOrWhiteSpace(m.ATracer) && m.ATracer.ToLower().Contains("x"))
                    {
                        // Rows with an unparsable XRef are skipped, and so is every row when the
                        // circumference is zero, because the angle formulas below divide by it.
                        if (!double.TryParse(m.XRef?.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double posX)) continue;
                        if (circonference == 0) continue;

                        // 🎯 Longueur "p" : défaut ponctuel (Ponct)
                        bool isPontual = (m.Longueur?.Trim().ToLower() == "p");
                        double lgVal = 0;

                        if (isPontual)
                        {
                            // A punctual defect has no length, so a fixed 3 mm span is used to
                            // give it an angular width on the circle.
                            lgVal = 3.0; // Epaisseur visuelle symbolique de 3mm pour les points
                        }
                        else
                        {
                            // A non-punctual row whose Longueur does not parse is skipped
                            // entirely: no marker, arrow or legend row.
                            if (!double.TryParse(m.Longueur?.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out lgVal)) continue;
                        }

                        string cleanAngleXStr = m.Angle?.Replace("°", "").Replace(",", ".").Trim();
                        // If the angle does not parse, angXVal stays 0, and the IndexOf below
                        // falls back to row 0 when 0 is not one of the collected angles.
                        double.TryParse(cleanAngleXStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double angXVal);

                        int lineIdx = uniqueXAngles.IndexOf(angXVal);
                        if (lineIdx == -1) lineIdx = 0;

                        Brush brush = palette[lineIdx % palette.Count];
                        Color col = ((SolidColorBrush)brush).Color;

                        // Converts a distance along the circumference into degrees. Example: XRef
                        // 100 on a 400 mm circumference gives 90°, and a length of 20 mm gives an
                        // 18° span. With a flip both become negative, so with rotationOrigine 0
                        // the marker runs from -90° to -108°.
                        double angleStartDeg = (posX * 360.0) / circonference * flipH;
                        double angleAbsStart = rotationOrigine + angleStartDeg;
                        double spanAngleDeg = (lgVal * 360.0) / circonference * flipH;

                        double angleAbsEnd = angleAbsStart + spanAngleDeg;

                        // Points tube pour les sélections HMI
                        Point centre = new Point(cx, cy);
                        var ptHMI_Start = Maths.GetPointOnEllipse(cx, cy, r, r, angleAbsStart);
                        var ptHMI_End = Maths.GetPointOnEllipse(cx, cy, r, r, angleAbsEnd);

                        // Points de cotes autour du cercle
                        double dimRayon = r + 30.0 + (lineIdx * offsetRadial);
                        var ptCote_Start = Maths.GetPointOnEllipse(cx, cy, dimRayon, dimRayon, angleAbsStart);
                        var ptCote_End = Maths.GetPointOnEllipse(cx, cy, dimRayon, dimRayon, angleAbsEnd);

                        // Spaces are stripped from the name, and the angle value is appended so
                        // the same indication seen at several angles gets distinct element names.
                        string safeNameX = m.NomIndic?.Replace(" ", "") ?? "Defaut";
                        string nameX = safeNameX + "_" + angXVal;

                        if (isPontual)
                        {
                            // 0. Dessiner le défaut ponctuel directement sur le cercle
                            string safeNameP = m.NomIndic?.Replace(" ", "") ?? "Defaut";
                            string nameP = safeNameP + "_" + angXVal;
                            // When flipped, the end point is passed first. For a positive length
                            // the first point then always lies at the smaller absolute angle,
                            // whichever way the view is mirrored.
                            CreateDefect(centre, new Point(flipH > 0 ? ptHMI_Start.X : ptHMI_End.X, flipH > 0 ? ptHMI_Start.Y : ptHMI_End.Y), new Point(flipH > 0 ? ptHMI_End.X : ptHMI_Start.X, flipH > 0 ? ptHMI_End.Y : ptHMI_Start.Y), nameP, 8, brush, true);

                            // Flèche empilée pour le point (Pct)
                            if (jumpLabelIndications.Contains(m))
                            {
                                double halfAngleDeg = spanAngleDeg / 2.0;
                                double centerAngleAbs = angleAbsStart + halfAngleDeg;

                                // The Pct arrows use their own band, starting 130 units outside
                                // the tube, stacked 35 units per angle row. Example: lineIdx 1 on
                                // r = 200 gives 365.
                                double dimPctRadius = 130.0 + (lineIdx * offsetRadial);
                                double absoluteEmpiledRadiusPct = r + dimPctRadius;

                                // 1. Le point d'ancrage physique au CENTRE EXACT du défaut
                                var ptCenter = Maths.GetPointOnEllipse(cx, cy, absoluteEmpiledRadiusPct, absoluteEmpiledRadiusPct, centerAngleAbs);
                                Point ptStart = new Point(ptCenter.X, ptCenter.Y);

                                // 2. Le point d'ouverture, décalé de 10°
                                double desiredTrigonExtentDeg = 10.0;
                                double flipSign = (isFlippedH ? -1.0 : 1.0);
                                // The tail is placed 10° back towards the origin side, and the
                                // sign follows the flip, so the arrow always points forward in the
                                // drawn direction.
                                double targetBaseAngleAbs = centerAngleAbs - (desiredTrigonExtentDeg * flipSign);

                                var ptTrigonBase = Maths.GetPointOnEllipse(cx, cy, absoluteEmpiledRadiusPct, absoluteEmpiledRadiusPct, targetBaseAngleAbs);
                                Point ptMousePos = new Point(ptTrigonBase.X, ptTrigonBase.Y);

                                // The arrow runs from the offset tail to the head at the middle of
                                // the 3 mm span, so it lands on the centre of the punctual mark.
                                CreateAngularArrow(centre, ptMousePos, ptStart, m.NomIndic + " (Pct)", isFlippedH, false, false, true, true);
                            }

                            // 3. Ligne dans la légende
                            string lineLgTextCir = $"{m.NomIndic} {m.Angle} : X: {m.XRef} Lg: Ponctuelle";
                            AddLegendRow(legendCirStack, lineLgTextCir, col, _context);
                        }
                        else
                        {
                            // 1. Dessiner le défaut sur le cercle
                            CreateDefect(centre, new Point(flipH > 0 ? ptHMI_Start.X : ptHMI_End.X, flipH > 0 ? ptHMI_Start.Y : ptHMI_End.Y), new Point(flipH > 0 ? ptHMI_End.X : ptHMI_Start.X, flipH > 0 ? ptHMI_End.Y : ptHMI_Start.Y), nameX, 8, brush, false);

                            // 2. Côte de longueur circulaire
                            CreateAngularDimensionDefect(centre, new Point(flipH > 0 ? ptCote_Start.X : ptCote_End.X, flipH > 0 ? ptCote_Start.Y : ptCote_End.Y), new Point(flipH > 0 ? ptCote_End.X : ptCote_Start.X, flipH > 0 ? ptCote_End.Y : ptCote_Start.Y), nameX, "Lg:" + lgVal.ToString("F0"));

                            // 3. FLÈCHE AUTONOME A L'EXTÉRIEUR DU TUBE
                            double arrowR_X = r + 30.0 + (lineIdx * offsetRadial);

                            var ptHeadSide = Maths.GetPointOnEllipse(cx, cy, arrowR_X, arrowR_X, angleAbsStart);
                            // The open end lies 10° before the defect start in the drawing
                            // direction, so the arrow meets the defect's start point from the
                            // origin side.
                            double pointOpenAngle = angleAbsStart - (10.0 * flipH);
                            var ptOpenSide = Maths.GetPointOnEllipse(cx, cy, arrowR_X, arrowR_X, pointOpenAngle);

                            Point pArrowHead = new Point(ptHeadSide.X, ptHeadSide.Y);
                            Point pArrowOpen = new Point(ptOpenSide.X, ptOpenSide.Y);

                            CreateAngularArrow(centre, pArrowOpen, pArrowHead, m.NomIndic + " " + m.Angle + "°\nX:" + m.XRef, isFlippedH, false, false, false, true);

                            // 4. Flèche Xhm empilée
                            if (!string.IsNullOrWhiteSpace(m.Xhm) && double.TryParse(m.Xhm.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double xhmPos))
                            {
                                // Xhm arrows start 120 units outside the tube, between the length
                                // dimensions and the Pct band, and are stacked 35 units per angle
                                // row.
                                double xhmDimRayon = 120.0 + (lineIdx * offsetRadial);
                                double absoluteXhmRadius = r + xhmDimRayon;

                                // Xhm is turned into an angle from rotationOrigine the same way as
                                // XRef, so it marks an absolute position around the tube and not
                                // an offset from the defect.
                                double xhmAngleStartDeg = (xhmPos * 360.0) / circonference * flipH;
                                double xhmAngleAbs = rotationOrigine + xhmAngleStartDeg;

                                var ptXhm = Maths.GetPointOnEllipse(cx, cy, absoluteXhmRadius, absoluteXhmRadius, xhmAngleAbs);
                                Point pXhmHead = new Point(ptXhm.X, ptXhm.Y);

                                double xhmOpenExtentDeg = 10.0;
                                double xhmOpenAngleAbs = xhmAngleAbs - (xhmOpenExtentDeg * flipH);

                                var ptXhmOpen = Maths.GetPointOnEllipse(cx, cy, absoluteXhmRadius, absoluteXhmRadius, xhmOpenAngleAbs);
                                Point pXhmOpen = new Point(ptXhmOpen.X, ptXhmOpen.Y);

                                CreateAngularArrow(centre, pXhmOpen, pXhmHead, "Xhm " + m.NomIndic + "\n" + m.Angle + "°", isFlippedH, false, false, true, true);
                            }

                            string lineLgText = $"{m.NomIndic} {m.Angle} : X: {m.XRef} Lg: {m.Longueur} Xhm: {m.Xhm}";
                            AddLegendRow(legendCirStack, lineLgText, col, _context);
                        }
                    }
                }

                // =======================================
                // 4. ECHELLE CIRCONFÉRENCE (BAS GAUCHE)
                // =======================================
                var ptEchelleBase = new Point(cx - r - 100, cy + r + 50);

                // 5. ECHELLE CIRCUMFERENCE
                var ptPrineEchelle = new Point(ptEchelleBase.X - 100, ptEchelleBase.Y + 50);
                // The scale text is anchored 200 units left of and 100 units below the circle's
                // lower-left corner.
                CreateTextValeurEchelle(_context, ptPrineEchelle, circonference, r, false);

                // 6. MASQUE BLANC BLOQUANT (Masque le centre pour ne pas voir le dessous)
                TracerCercleMasque(new Point(cx, cy), r);

                // 7. PROFIL OVALISÉ
                AddProfilPresente(_context, new Point(cx, cy), profil, circonference, r, rotationOrigine, flipH);

                // 8. AXES POLAIRES ET SYMBOLE FLUIDE
                TracerAxes(new Point(cx, cy), r - 40, rotationOrigine);
                // The fluid symbol gets the opposite of the flip flag.
                CreateFluidSymbol(_context, new Point(cx, cy), !isFlippedH);

                _context.NormalizeAllCurrentDrawings();
            }
        }
        #endregion

        #region === NOUVEAU MODULE FLAT (ANALYSE) ===

        /// <summary>
        /// Gère l'affichage à plat (mode unfolded) :
        /// - Axe principal avec graduations et valeurs de référence
        /// - Cotes de longueur, cotes Y et cotes Xhm empilées par angle
        /// - Représentations géométriques (Rectangle pour les défauts, Ellipse creuse pour la classification V)
        /// </summary>

        public void DrawFlatAnalysis(IEnumerable<IndicationData> mesures, double longueurTotaleSoudure, double cx, double cy)
        {
            // The undo step is recorded before the working layer is cleared, the same order as in
            // the circumferential view.
            _context.RegisterChangeForUndo();
            if (Canvas != null) _context.ClearWorkingLayer();

            // --- 1. CONFIGURATION DES ÉCHELLES GRAPHIQUES ---
            double mmPerPixelA = 400.0;
            // The target drawn width that the raw X ratio is measured against.
            double maxCanvasWidth = 280.0;
            var palette = new List<Brush> { Brushes.Red, Brushes.Blue, Brushes.Green, Brushes.Orange, Brushes.Purple, Brushes.Teal, Brushes.Magenta, Brushes.Brown };

            // --- 2. ALLOCATION DES NIVEAUX DE RANGÉES STACKING ---
            var uniqueAngles = new List<double>();
            // Start at the opposite extremes so the first parsed Reference sets both the minimum
            // and the maximum.
            double rawMinZ = double.MaxValue;
            double rawMaxZ = double.MinValue;
            double maxCoteAbs = 0;
            bool hasValidXhm = false;

            if (mesures != null)
            {
                foreach (var m in mesures)
                {
                    if (!string.IsNullOrWhiteSpace(m.ATracer) && m.ATracer.ToLower().Contains("x"))
                    {
                        if (double.TryParse(m.Angle?.Replace("°", "").Replace(",", ".").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double angle))
                        {
                            if (!uniqueAngles.Contains(angle)) uniqueAngles.Add(angle);
                        }

                        // The axis range comes from Reference, not from Xhm; the flag records that
                        // at least one Reference parsed.
                        if (double.TryParse(m.Reference?.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double zVal))
                        {
                            if (zVal < rawMinZ) { rawMinZ = zVal; }
                            if (zVal > rawMaxZ) { rawMaxZ = zVal; }
                            hasValidXhm = true;
                        }

                        if (double.TryParse(m.CoteY?.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double cyVal))
                        {
                            // Only the largest absolute CoteY is kept; it sets how far from the
                            // axis the first stacked dimension row must start.
                            if (Math.Abs(cyVal) > maxCoteAbs) maxCoteAbs = Math.Abs(cyVal);
                        }
                    }
                }
                uniqueAngles.Sort();
            }

            if (!hasValidXhm)
            {
                // With no parsable Reference, the range collapses to zero, so the axis still gets
                // a width of one unit below.
                rawMinZ = 0;
                rawMaxZ = 0;
            }
            // The +1 gives the last Reference its own full unit. Example: References 2 to 4 give a
            // width of 3, so the axis length is 1200.
            double widthMM = (rawMaxZ - rawMinZ) + 1.0;
            if (widthMM < 1) widthMM = 1;
            double currentXAxisLength = widthMM * mmPerPixelA;

            // Example: 1200 / 280 is about 4.29, which is rounded up to the standard ratio 5.
            double scaleRatioX_Raw = currentXAxisLength / maxCanvasWidth;
            double scaleRatioX = GetStandardScaleRatio(scaleRatioX_Raw);
            // 3.7795275590551185 equals 96 / 25.4. Dividing it by the chosen ratio gives the drawn
            // length per axis unit, about 0.756 for ratio 5.
            double scaleFactorX = Constants.PxPerMm / scaleRatioX;

            // The vertical ratio is a fifth of the raw horizontal one, clamped to at least 1. Y
            // offsets are therefore drawn up to five times larger than X at the same ratio; with
            // raw 4.29 it becomes 0.86, then 1.
            double scaleRatioY_Raw = scaleRatioX_Raw / 5.0;
            if (scaleRatioY_Raw < 1) scaleRatioY_Raw = 1;
            double scaleRatioY = GetStandardScaleRatio(scaleRatioY_Raw);
            double scaleFactorY = Constants.PxPerMm / scaleRatioY;

            // Never zero, so the Xhm band is always placed at least one row below the length
            // dimensions.
            int lineCount = uniqueAngles.Count > 0 ? uniqueAngles.Count : 1;

            // --- CALCUL DYNAMIQUE DE LA COORDONNÉE MAX POUR L'ESPACEMENT VERTICAL ZONE 1 ---
            if (maxCoteAbs < 10) maxCoteAbs = 30;

            // The length dimensions start beyond the farthest drawn CoteY plus a 45-unit margin.
            // Example: 30 at a Y factor of 3.78 gives about 158.4.
            double zone1Y_OffsetMM = maxCoteAbs * scaleFactorY + 25.0 + 20.0;
            double stepXMM = 25.0;
            // The Xhm band starts below every length-dimension row, 25 units per row plus 15.
            // Example: 3 angles gives 158.4 + 75 + 15 = 248.4.
            double zone2Y_OffsetMM = zone1Y_OffsetMM + (lineCount * stepXMM) + 15;
            double zone2StepMM = 20.0;

            // --- 3. TRAÇAGE DE L'AXE PRINCIPAL FLAT ---
            double totalWidthScreenPixels = currentXAxisLength * scaleFactorX;
            // The axis is centred on cx.
            double beginXScreen_Initial = cx - (totalWidthScreenPixels / 2);
            double beginY = cy;

            var uniqueMainAxis = new Line { X1 = beginXScreen_Initial, Y1 = beginY, X2 = beginXScreen_Initial + totalWidthScreenPixels, Y2 = beginY, Stroke = Brushes.Black, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 10, 2, 2, 2 } };
            Canvas.Children.Add(uniqueMainAxis);

            // One tick per whole unit from 0 up to widthMM, inclusive. Example: width 3 gives four
            // ticks at 0, 400, 800 and 1200 before scaling.
            for (int i = 0; i <= widthMM; i++)
            {
                double valueScreen = i * mmPerPixelA;
                double screenX = beginXScreen_Initial + (valueScreen * scaleFactorX);

                var gridLine = new Line { X1 = screenX, Y1 = beginY - 100, X2 = screenX, Y2 = beginY + 100, Stroke = Brushes.Gray, StrokeThickness = 0.5, StrokeDashArray = new DoubleCollection { 2, 2 } };
                Canvas.Children.Add(gridLine);

                // Affichage des valeurs de référence réelles et des positions graphiques
                double realValue = rawMinZ + i;
                // The top label shows the real Reference value (minimum plus the tick index); the
                // grey label below shows the unscaled axis position.
                CreateText(screenX, beginY - 115, realValue.ToString(), true, true, Brushes.Black);
                CreateText(screenX, beginY + 5, (valueScreen).ToString("F0"), false, true, Brushes.Gray);
            }

            // CADRE DE LÉGENDE DES COTES
            StackPanel flatLegendStack = new StackPanel();
            flatLegendStack.Children.Add(new TextBlock { Text = "Légende (mm)", FontSize = 11, FontStyle = FontStyles.Italic, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 10) });

            Border flatLegendFrame = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(10),
                Child = flatLegendStack
            };

            // AFFICHER CADRE (COTES)
            Canvas.SetLeft(flatLegendFrame, beginXScreen_Initial + (totalWidthScreenPixels) + 30);
            Canvas.SetTop(flatLegendFrame, beginY - 100);
            Canvas.Children.Add(flatLegendFrame);
            _context.AttachEventsToElement(flatLegendFrame);

            if (mesures != null)
            {
                foreach (var m in mesures)
                {
                    if (!string.IsNullOrWhiteSpace(m.ATracer) && m.ATracer.ToLower().Contains("x"))
                    {
                        double startMM = gs(m.Reference, 0.0);
                        double xRefMM = gs(m.XRef, 0.0);
                        double lengthMM = gs(m.Longueur, 0.0);
                        double coteYMM = gs(m.CoteY, 0.0);
                        // NaN is the default for Xhm, and the later steps draw the Xhm dimension
                        // and legend suffix only when the value is not NaN, so a missing Xhm is
                        // kept apart from zero.
                        double xhmValue = gs(m.Xhm, double.NaN);
                        double.TryParse(m.Angle?.Replace("°", "").Replace(",", ".").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double angXVal);

                        bool isPunctual = m.Longueur?.Trim().ToLower() == "p";
                        bool isVictaulic = m.Classification?.Trim().ToUpper() == "V";
                        bool isCoteA = m.CoteAB?.Trim().ToUpper() == "A";
                        string angleXStr = m.Angle?.Trim() ?? "";
                        // A degree sign is appended only when the trimmed angle text parses as a
                        // number under the current culture; text that already ends with "°" is
                        // left as is.
                        if (!angleXStr.EndsWith("°") && double.TryParse(angleXStr, out _))
                        {
                            angleXStr += "°";
                        }

                        // Same row lookup as in the circumferential view: an unknown or unparsable
                        // angle falls back to row 0.
                        int lineIdx = uniqueAngles.IndexOf(angXVal);
                        if (lineIdx == -1) lineIdx = 0;

                        Brush brush = palette[lineIdx % palette.Count];
                        Color col = ((SolidColorBrush)brush).Color;

                        // The position is relative to the smallest Reference, so the left-most
                        // Reference falls on the start of the axis.
                        double relStartMM = startMM - rawMinZ;
                        double startPixelsToApply = relStartMM * mmPerPixelA + xRefMM;
                        double screenX = beginXScreen_Initial + startPixelsToApply * scaleFactorX;

                        // Punctual and V rows get a fixed width of 11.338582677165356, which is
                        // three times the constant used for the scale factors. Other rows use
                        // their scaled length with a 2-unit minimum so very short defects stay
                        // visible.
                        double finalBarLengthInPixels = (isPunctual || isVictaulic) ? 11.338582677165356 : Math.Max(2, lengthMM * scaleFactorX);

                        double coteYPixels = coteYMM * scaleFactorY;
                        // Side A is drawn above the axis, because canvas Y grows downwards; a
                        // negative CoteY moves the symbol to the other side.
                        double cotaABSCIRTICurrent = isCoteA ? beginY - coteYPixels : beginY + coteYPixels;

                        // Dimension rows move away from the axis on the indication's own side, 25
                        // units per angle row.
                        double lengthDimOffset = zone1Y_OffsetMM + lineIdx * stepXMM;
                        double lengthDimY = isCoteA ? beginY - lengthDimOffset : beginY + lengthDimOffset;

                        double xhmDimOffset = zone2Y_OffsetMM + lineIdx * zone2StepMM;
                        double xhmDimY = isCoteA ? beginY - xhmDimOffset : beginY + xhmDimOffset;

                        Shape visual;
                        double symbolSize = 0;

                        if (isVictaulic)
                        {
                            // The hollow circle is at least 5 units wide and is centred on the
                            // position, unlike the bar, whose left edge starts there.
                            double circleSize = Math.Max(5, 3 * scaleFactorX);
                            symbolSize = circleSize;
                            visual = new Ellipse
                            {
                                Width = circleSize,
                                Height = circleSize,
                                Stroke = brush,
                                StrokeThickness = 2,
                                Fill = Brushes.Transparent,
                                ToolTip = m.NomIndic + " " + angleXStr
                            };
                            Canvas.SetLeft(visual, screenX - circleSize / 2);
                            Canvas.SetTop(visual, cotaABSCIRTICurrent - circleSize / 2);
                        }
                        else
                        {
                            // The bar height is at least 4 units and is centred vertically on the
                            // CoteY level.
                            double barHeight = Math.Max(4, 2 * scaleFactorX);
                            symbolSize = barHeight;

                            visual = new Rectangle
                            {
                                Width = finalBarLengthInPixels,
                                Height = barHeight,
                                Fill = brush,
                                Stroke = Brushes.Transparent,
                                ToolTip = m.NomIndic + " " + angleXStr
                            };
                            Canvas.SetLeft(visual, screenX);
                            Canvas.SetTop(visual, cotaABSCIRTICurrent - barHeight / 2);

                            // 🎯 DIMENSION DE LONGUEUR EN PIXELS POUR CORRESPONDRE AU RECTANGLE
                            if (!isPunctual)
                            {
                                Point pStartCote = new Point(screenX, cotaABSCIRTICurrent);
                                Point pEndCote = new Point(screenX + finalBarLengthInPixels, cotaABSCIRTICurrent);
                                // The label sits at the middle of the bar, at the stacked Y of
                                // this angle's row.
                                Point offsetCote = new Point((pStartCote.X + pEndCote.X) / 2, lengthDimY);
                                CreateLinearDimensionDefect(pStartCote, pEndCote, offsetCote, lengthMM.ToString("F0"));
                            }
                        }
                        // The symbol is added after its length dimension, so it is stacked above
                        // it in child order.
                        Canvas.Children.Add(visual);
                        _context.AttachEventsToElement(visual);

                        // COTE Y EN LIGNE DROITE (SANS ARC)
                        if (coteYMM > 0)
                        {
                            Point pRefOriginX = new Point(screenX, beginY);
                            Point pCoteYBase = new Point(screenX, cotaABSCIRTICurrent);
                            // The label is placed 15 units left of the dimension, halfway between
                            // the axis and the symbol.
                            Point pCoteLabelOffset = new Point(screenX - 15, (beginY + cotaABSCIRTICurrent) / 2);

                            CreateVerticalDimensionDefect(pRefOriginX, pCoteYBase, pCoteLabelOffset, coteYMM.ToString("F0"));
                        }

                        // 🎯 POSITION TEXTE Y DYNAMIQUE POUR ÉVITER LE RECOUVREMENT
                        double textY = isCoteA
                            ? cotaABSCIRTICurrent - symbolSize - 12
                            : cotaABSCIRTICurrent + symbolSize + 2;

                        CreateText(screenX, textY, m.NomIndic + " " + angleXStr, true, true, brush);

                        // EMPILEMENT DE LA COTE XHM (SANS ARC)
                        if (!double.IsNaN(xhmValue))
                        {
                            // Xhm is measured from the Reference position without XRef, so the
                            // dimension spans from the Reference tick to Reference plus Xhm.
                            double xhmMM = relStartMM * mmPerPixelA + xhmValue;
                            double screenXhmX = beginXScreen_Initial + xhmMM * scaleFactorX;
                            double refMM = relStartMM * mmPerPixelA;
                            double screenRefX = beginXScreen_Initial + refMM * scaleFactorX;
                            // The dimension starts at the symbol edge that faces away from the
                            // axis, on the indication's own side.
                            double absoluteXhmY = isCoteA ? cotaABSCIRTICurrent - symbolSize / 2 : cotaABSCIRTICurrent + symbolSize / 2;

                            Point pRefZStart = new Point(screenRefX, absoluteXhmY);
                            Point pRefZEnd = new Point(screenXhmX, absoluteXhmY);
                            Point pRefZOffset = new Point((screenRefX + screenXhmX) / 2, xhmDimY);

                            CreateXhmDimension(pRefZStart, pRefZEnd, pRefZOffset, $"Xhm {xhmValue:F0}");
                        }

                        // CoteAB and CoteY are joined without a separator, giving text such as
                        // "Y:A15".
                        string lineLgText = $"{m.NomIndic} {angleXStr} : Ref:{m.Reference} X:{m.XRef} Y:{m.CoteAB}{m.CoteY} Lg:{m.Longueur}";
                        if (!double.IsNaN(xhmValue))
                        {
                            lineLgText = lineLgText + " Xhm:" + m.Xhm;
                        }
                        AddLegendRow(flatLegendStack, lineLgText, col, _context);
                    }
                }
            }

            // AFFICHER ECHELLE
            string scaleText = $"Echelle X: 1:{scaleRatioX:F0}   Y: 1:{scaleRatioY:F0}";
            var stackEchelle = new StackPanel();
            stackEchelle.Children.Add(new TextBlock { Text = scaleText, FontWeight = FontWeights.Bold, Foreground = Brushes.Black, FontSize = 12 });
            stackEchelle.Children.Add(new TextBlock { Text = "Cotes en mm (Réel)", FontStyle = FontStyles.Italic, Foreground = Brushes.Gray, FontSize = 10 });

            Border scaleFrame = new Border
            {
                Child = stackEchelle,
                Padding = new Thickness(5),
                Background = Brushes.Transparent
            };

            // The scale block sits 150 units below the axis, aligned with its start; its text is
            // shifted 60 units right of the indicator.
            var ptEchelleOrigin = new Point(beginXScreen_Initial, beginY + 150);
            Canvas.SetLeft(scaleFrame, ptEchelleOrigin.X + 60);
            Canvas.SetTop(scaleFrame, ptEchelleOrigin.Y);
            Canvas.Children.Add(scaleFrame);
            _context.AttachEventsToElement(scaleFrame);

            AddScaleIndicator(ptEchelleOrigin, 30);

            _context.NormalizeAllCurrentDrawings();
        }

        /// <summary>
        /// Trace une côte linéaire horizontale pour le défaut en mode plat.
        /// Flèches bidirectionnelles classiques pointant vers les extrémités.
        /// </summary>
        private void CreateLinearDimensionDefect(Point ptStart, Point ptEnd, Point mousePosLevel, string texteValeur)
        {
            // A separate canvas holds the dimension, so it can be named, hit-tested and wired for
            // events as one element.
            var dimCanvas = new Canvas();
            // Both extension lines and both arrows are shown, so the dimension is closed at both
            // ends of the bar.
            var dim = new DimensionTag
            {
                Type = "Linear",
                Point1 = ptStart,
                Point2 = ptEnd,
                OffsetPoint = mousePosLevel,
                IsProjected = true,
                ShowStartLine = true,
                ShowEndLine = true,
                ShowStartArrow = true,
                ShowEndArrow = true
            };

            // The tag is set before UpdateLinear runs, so the canvas already carries its
            // DimensionTag when the helper builds its content.
            dimCanvas.Tag = dim;

            DimensionHelper.UpdateLinear(dimCanvas, ptStart, ptEnd, mousePosLevel, true, 1.0, texteValeur, true);
            dimCanvas.Name = GenerateName("CoteFlat_" + SanitizeName(texteValeur));

            dimCanvas.IsHitTestVisible = true;
            // Z-index 10 puts length and Y dimensions above the Xhm dimensions, which use 8.
            Panel.SetZIndex(dimCanvas, 10);

            Canvas.Children.Add(dimCanvas);
            _context.AttachEventsToElement(dimCanvas);
        }

        /// <summary>
        /// Trace la cote verticale Y entre l'axe et le défaut.
        /// </summary>
        private void CreateVerticalDimensionDefect(Point ptAxis, Point ptDefect, Point mousePosLabel, string texteValeur)
        {
            var dimCanvas = new Canvas();
            // There is no start extension line because Point1 lies on the main axis; the end line
            // marks the defect level.
            var dim = new DimensionTag
            {
                Type = "Linear",
                Point1 = ptAxis,
                Point2 = ptDefect,
                OffsetPoint = mousePosLabel,
                IsProjected = true,
                ShowStartLine = false,
                ShowEndLine = true,
                ShowStartArrow = true,
                ShowEndArrow = true
            };

            dimCanvas.Tag = dim;

            DimensionHelper.UpdateLinear(dimCanvas, ptAxis, ptDefect, mousePosLabel, true, 1.0, texteValeur, true);
            dimCanvas.Name = GenerateName("CoteY_" + texteValeur);

            dimCanvas.IsHitTestVisible = true;
            Panel.SetZIndex(dimCanvas, 10);

            Canvas.Children.Add(dimCanvas);
            _context.AttachEventsToElement(dimCanvas);
        }

        /// <summary>
        /// Trace la cote horizontale Xhm empilée sur l'axe longitudinal.
        /// </summary>
        private void CreateXhmDimension(Point ptRef, Point ptXhm, Point mousePosLevel, string texteValeur)
        {
            var dimCanvas = new Canvas();
            // Only the end carries a line and an arrow, so the dimension reads as an offset
            // running from the Reference point to the Xhm point.
            var dim = new DimensionTag
            {
                Type = "Linear",
                Point1 = ptRef,
                Point2 = ptXhm,
                OffsetPoint = mousePosLevel,
                IsProjected = true,
                ShowStartLine = false,
                ShowStartArrow = false,
                ShowEndLine = true,
                ShowEndArrow = true
            };

            dimCanvas.Tag = dim;

            DimensionHelper.UpdateLinear(dimCanvas, ptRef, ptXhm, mousePosLevel, true, 1.0, texteValeur, true);
            // The label, such as "Xhm -12", goes through SanitizeName, so the element name keeps
            // only letters, digits and underscores.
            string safeName = SanitizeName(texteValeur);
            dimCanvas.Name = GenerateName("CoteXhm_" + safeName);

            dimCanvas.IsHitTestVisible = true;
            Panel.SetZIndex(dimCanvas, 8);

            Canvas.Children.Add(dimCanvas);
            _context.AttachEventsToElement(dimCanvas);
        }

        /// <summary>
        /// Retourne la première valeur d'échelle standard juste au-dessus du ratio brut.
        /// </summary>
        private double GetStandardScaleRatio(double rawRatio)
        {
            // Ratios of 1 or less, including zero and negative values, map to 1, so the view is
            // never drawn larger than the base scale.
            if (rawRatio <= 1) return 1.0;
            double[] standards = { 1.0, 2.0, 5.0, 10.0, 20.0, 25.0, 50.0, 100.0, 200.0, 500.0, 1000.0 };
            foreach (var s in standards)
            {
                // Returns the first standard value at or above the raw ratio. Example: 4.29 gives
                // 5, and 21 gives 25.
                if (s >= rawRatio) return s;
            }
            // Above 1000 the ratio rounds up to the next hundred. Example: 1200 stays 1200, and
            // 1000.5 becomes 1100.
            return Math.Ceiling(rawRatio / 100.0) * 100.0;
        }

        /// <summary>
        /// Crée un TextBlock isolé calibré.
        /// </summary>
        private void CreateText(double x, double y, string text, bool isBold, bool isSmall, Brush color = null)
        {
            // Small text is 10 points and normal text is 12; a null brush falls back to black.
            var textBlock = new TextBlock
            {
                Text = text,
                Foreground = color ?? Brushes.Black,
                FontSize = isSmall ? 10 : 12,
                FontWeight = isBold ? FontWeights.Bold : FontWeights.Normal,
                FontFamily = new FontFamily("Segoe UI")
            };

            // The x and y values set the block's top-left corner, not its centre.
            Canvas.SetLeft(textBlock, x);
            Canvas.SetTop(textBlock, y);

            Canvas.Children.Add(textBlock);
        }

        #endregion
    }
}
