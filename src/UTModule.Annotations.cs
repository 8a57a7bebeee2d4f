/*
 * Builds the annotation layer of the inspection drawing: legend rows, a millimetre scale, a scale
 * caption, fluid-direction symbols and the recorded defects, all placed as WPF elements on the
 * main window's drawing canvas. Sizes in millimetres become canvas units through the factor
 * 3.7795275590551185, which is 96 units per inch divided by 25.4 mm. Captions open an input box on
 * double-click and keep the old text if the answer is blank. ChargerDefauts and
 * PlacerIndicationDepuisPhysique share the _defautsActifs list, and each call removes the visuals
 * the list holds before rebuilding it. Defects traced from the beam path also rely on the active
 * handles and the current surface point collection.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw;

public partial class UTModule
{
    /// <summary>
    /// Adds one legend line to parent: a half-transparent 12 px dot of the given colour in an Auto
    /// column, then the text in the Star column. The text can be renamed later by double-clicking
    /// the row.
    /// </summary>
    public static void AddLegendRow(StackPanel parent, string texte, Color couleur, MainWindow context)
    {
        Grid grid = new Grid
        {
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 2, 0, 2)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Ellipse spot = new Ellipse
        {
            Width = 12,
            Height = 12,
            Fill = new SolidColorBrush(couleur) { Opacity = 0.5 },
            Stroke = Brushes.Black,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(spot, 0);

        TextBlock tb = new TextBlock
        {
            Text = texte,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(tb, 1);

        grid.Children.Add(spot);
        grid.Children.Add(tb);

        grid.MouseLeftButtonDown += (s, e) =>
        {
            // A single click is not handled here and keeps routing. Only a double-click edits, and
            // setting Handled stops it from reaching parent elements.
            if (e.ClickCount == 2)
            {
                InputBoxWindow input = new InputBoxWindow("Modifier la légende :", "Édition", tb.Text);
                if (input.ShowDialog() == true && !string.IsNullOrWhiteSpace(input.ResponseText))
                {
                    tb.Text = input.ResponseText;
                }
                e.Handled = true;
            }
        };

        parent.Children.Add(grid);
    }

    /// <summary>
    /// Draws an L-shaped millimetre ruler with its axis origin at position. With the default 30 mm,
    /// pixelLength is about 113.39 and the group is about 133.39 units square, the extra 20 units
    /// leaving room for the Y labels left of the vertical axis.
    /// </summary>
    public void AddScaleIndicator(Point position, double sizeMm = 30)
    {
        double pixelLength = sizeMm * Constants.PxPerMm;
        double mmThickness = 20;

        // On nomme le groupe dans le constructeur
        Canvas scaleCanvas = new Canvas
        {
            Name = "ScaleIndicator",
            Tag = "MANUAL_DRAW",
            Width = pixelLength + mmThickness,
            Height = pixelLength + mmThickness
        };

        // A Canvas with no Background is not hit-testable, so this nearly invisible rectangle
        // gives clicks between the lines something to land on and lets the whole group be picked.
        Rectangle bg = new Rectangle
        {
            Width = scaleCanvas.Width,
            Height = scaleCanvas.Height,
            Fill = Brushes.White,
            Opacity = 0.05,
            IsHitTestVisible = true
        };
        scaleCanvas.Children.Add(bg);

        // The origin sits 20 units in from the left and at the bottom of the canvas, so the X axis
        // runs right and the Y axis runs up from (x0, y0).
        double x0 = mmThickness;
        double y0 = pixelLength;

        scaleCanvas.Children.Add(new Line { X1 = x0, Y1 = y0, X2 = x0 + pixelLength, Y2 = y0, Stroke = Brushes.Black, StrokeThickness = 1.5 });
        scaleCanvas.Children.Add(new Line { X1 = x0, Y1 = y0, X2 = x0, Y2 = 0, Stroke = Brushes.Black, StrokeThickness = 1.5 });

        // Ticks fall every 10 mm up to sizeMm. With sizeMm = 35 the last tick is at 30, because 40
        // exceeds the limit.
        for (int mm = 0; mm <= sizeMm; mm += 10)
        {
            double px = x0 + (mm * Constants.PxPerMm);
            scaleCanvas.Children.Add(new Line { X1 = px, Y1 = y0, X2 = px, Y2 = y0 + 5, Stroke = Brushes.Black });
            // The 0 label is skipped on X because the Y loop already prints a 0 at the shared
            // corner.
            if (mm > 0)
            {
                TextBlock xLabel = new TextBlock { Text = mm.ToString(), FontSize = 9 };
                Canvas.SetLeft(xLabel, px - 5);
                Canvas.SetTop(xLabel, y0 + 7);
                scaleCanvas.Children.Add(xLabel);
            }
        }

        for (int mm = 0; mm <= sizeMm; mm += 10)
        {
            // Y grows downward in WPF, so subtracting moves each tick up from the origin.
            double py = y0 - (mm * Constants.PxPerMm);
            scaleCanvas.Children.Add(new Line { X1 = x0, Y1 = py, X2 = x0 - 5, Y2 = py, Stroke = Brushes.Black });
            TextBlock yLabel = new TextBlock { Text = mm.ToString(), FontSize = 9 };
            Canvas.SetLeft(yLabel, x0 - 18);
            Canvas.SetTop(yLabel, py - 6);
            scaleCanvas.Children.Add(yLabel);
        }

        TextBlock unit = new TextBlock
        {
            Text = "mm",
            FontSize = 10,
            FontWeight = FontWeights.Bold
        };
        Canvas.SetLeft(unit, x0 + 5);
        Canvas.SetTop(unit, y0 - 15);
        scaleCanvas.Children.Add(unit);

        // Offsetting by (x0, y0) puts the axis corner, not the canvas corner, exactly at position.
        Canvas.SetLeft(scaleCanvas, position.X - x0);
        Canvas.SetTop(scaleCanvas, position.Y - y0);

        _context.DrawingCanvas.Children.Add(scaleCanvas);
        _context.AttachEventsToElement(scaleCanvas);
    }

    /// <summary>
    /// Places a two-line caption: the drawing scale, then a note that dimensions are in mm. Without
    /// avecCalcul or with a circumference of zero or less, it shows the unscaled text.
    /// </summary>
    public static void CreateTextValeurEchelle(MainWindow context, Point position, double circonferenceMm, double rayonPixels, bool avecCalcul = false)
    {
        string textValeurEchelle = "SANS ÉCHELLE";

        if (avecCalcul && circonferenceMm > 0)
        {
            // facteur is canvas units per real millimetre along the drawn circle, and echelle is
            // its inverse. Example: radius 100 px and circumference 1257 mm give facteur ≈ 0.5 and
            // echelle ≈ 2.0, shown as "Échelle 1:2".
            double facteur = (2 * Math.PI * rayonPixels) / circonferenceMm;
            double echelle = 1.0 / facteur;

            double decimaleArrondie;
            // The ratio snaps to 1, 2 or 5 below 7.5, and above that to the nearest ten. For
            // example, 12 gives 10 and 16 gives 20; Math.Round rounds a midpoint to even, so 25
            // gives 20.
            if (echelle <= 1.5)
                decimaleArrondie = 1.0;
            else if (echelle <= 3.0)
                decimaleArrondie = 2.0;
            else if (echelle <= 7.5)
                decimaleArrondie = 5.0;
            else
                decimaleArrondie = Math.Round(echelle / 10.0) * 10.0;

            textValeurEchelle = decimaleArrondie == 1.0 ? "Échelle 1:1" : $"Échelle 1:{decimaleArrondie}";
        }

        StackPanel stack = new StackPanel();

        TextBlock textTitre = new TextBlock
        {
            Text = textValeurEchelle,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44))
        };

        stack.Children.Add(textTitre);
        stack.Children.Add(new TextBlock
        {
            Text = "Toutes les cotes sont en mm",
            FontSize = 10,
            FontStyle = FontStyles.Italic,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 2, 0, 0)
        });

        Border groupEchelle = new Border
        {
            Child = stack,
            Padding = new Thickness(5),
            Background = Brushes.Transparent
        };

        // Double-clicking edits only the scale line; the mm note stays fixed.
        groupEchelle.MouseLeftButtonDown += (s, e) =>
        {
            if (e.ClickCount == 2)
            {
                InputBoxWindow input = new InputBoxWindow("Modifier la légende :", "Édition", textTitre.Text);
                if (input.ShowDialog() == true && !string.IsNullOrWhiteSpace(input.ResponseText))
                {
                    textTitre.Text = input.ResponseText;
                }
                e.Handled = true;
            }
        };

        Canvas.SetLeft(groupEchelle, position.X);
        Canvas.SetTop(groupEchelle, position.Y);

        context.DrawingCanvas.Children.Add(groupEchelle);
        context.AttachEventsToElement(groupEchelle);
    }

    /// <summary>
    /// Draws a 40×40 fluid-direction marker centred on centre, above ordinary elements through Z
    /// index 10. The clockwise case draws a cross across the 30 px circle (tooltip "Eloignement");
    /// otherwise it draws a centred 8 px dot (tooltip "Rapprochement").
    /// </summary>
    public static void CreateFluidSymbol(MainWindow context, Point centre, bool isSensHoraire)
    {
        Canvas unit = new Canvas
        {
            Width = 40,
            Height = 40,
            Background = Brushes.Transparent,
            Name = "SensFluide_" + Guid.NewGuid().ToString("N").Substring(0, 4),
            ToolTip = isSensHoraire ? "Fluide : Eloignement" : "Fluide : Rapprochement"
        };
        Canvas.SetLeft(unit, centre.X - 20);
        Canvas.SetTop(unit, centre.Y - 20);
        Canvas.SetZIndex(unit, 10);

        Ellipse bg = new Ellipse { Width = 30, Height = 30, Stroke = Brushes.Black, StrokeThickness = 2, Fill = Brushes.White };
        Canvas.SetLeft(bg, 5);
        Canvas.SetTop(bg, 5);
        unit.Children.Add(bg);

        if (isSensHoraire)
        {
            Line l1 = new Line { X1 = 8, Y1 = 8, X2 = 32, Y2 = 32, Stroke = Brushes.Black, StrokeThickness = 2 };
            Line l2 = new Line { X1 = 32, Y1 = 8, X2 = 8, Y2 = 32, Stroke = Brushes.Black, StrokeThickness = 2 };
            unit.Children.Add(l1);
            unit.Children.Add(l2);
        }
        else
        {
            Ellipse dot = new Ellipse { Width = 8, Height = 8, Fill = Brushes.Black };
            Canvas.SetLeft(dot, 16);
            Canvas.SetTop(dot, 16);
            unit.Children.Add(dot);
        }

        context.DrawingCanvas.Children.Add(unit);
        context.AttachEventsToElement(unit);
    }

    /// <summary>
    /// Keeps only ASCII letters, digits and underscores. For example, "Défaut 1" becomes "Dfaut1",
    /// and null or empty input gives "Element".
    /// </summary>
    private static string SanitizeName(string input)
    {
        if (string.IsNullOrEmpty(input))
            return "Element";
        return Regex.Replace(input, @"[^a-zA-Z0-9_]", "");
    }

    private string GenerateName(string prefix)
    {
        // Appends the first 6 hex digits of a new Guid, for example "Label_3f9a1c".
        return prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
    }

    /// <summary>
    /// Centres using the element's Width and Height, so it needs them set explicitly; an auto-sized
    /// element reports NaN there.
    /// </summary>
    private void PositionnerCentré(FrameworkElement el, Point p)
    {
        Canvas.SetLeft(el, p.X - el.Width / 2);
        Canvas.SetTop(el, p.Y - el.Height / 2);
    }

    /// <summary>
    /// Builds an open, unfilled curve through every point, with one cubic Bezier segment per pair
    /// of neighbours. Control points follow the line from the previous to the next point, scaled by
    /// tension/3 (1/6 at the default 0.5). At each end the missing neighbour is replaced by the end
    /// point itself. Fewer than two points yield null.
    /// </summary>
    private PathGeometry GetSmoothGeometry(PointCollection points, double tension = 0.5)
    {
        if (points.Count < 2)
            return null;
        PathGeometry geometry = new PathGeometry();
        PathFigure figure = new PathFigure { StartPoint = points[0], IsClosed = false, IsFilled = false };

        for (int i = 0; i < points.Count - 1; i++)
        {
            Point p0 = i == 0 ? points[0] : points[i - 1];
            Point p1 = points[i];
            Point p2 = points[i + 1];
            Point p3 = i == points.Count - 2 ? points[i + 1] : points[i + 2];
            Point cp1 = new Point(p1.X + (p2.X - p0.X) * (tension / 3), p1.Y + (p2.Y - p0.Y) * (tension / 3));
            Point cp2 = new Point(p2.X - (p3.X - p1.X) * (tension / 3), p2.Y - (p3.Y - p1.Y) * (tension / 3));
            figure.Segments.Add(new BezierSegment(cp1, cp2, p2, true));
        }
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// Stacks a small grey label above a bold right-aligned value on black, shown as "--.--" until
    /// the caller writes to the TextBlock returned through valueTb.
    /// </summary>
    private Border CreateValueBox(string label, out TextBlock valueTb, Brush color)
    {
        StackPanel stack = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
        stack.Children.Add(new TextBlock { Text = label, Foreground = Brushes.LightGray, FontSize = 9 });
        valueTb = new TextBlock
        {
            Text = "--.--",
            Foreground = color,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Background = Brushes.Black,
            TextAlignment = TextAlignment.Right
        };
        stack.Children.Add(valueTb);
        return new Border { Child = stack };
    }

    /// <summary>
    /// Single-row variant: label on the left in the Star column, coloured value on the right in the
    /// Auto column, framed in a dim grey border on black; it starts at "0.0".
    /// </summary>
    private Border CreateValueBox1(string label, out TextBlock valueTb, Brush color)
    {
        Border border = new Border
        {
            BorderBrush = Brushes.DimGray,
            BorderThickness = new Thickness(1),
            Background = Brushes.Black,
            Margin = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(2)
        };

        Grid panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        TextBlock textBlock = new TextBlock
        {
            Text = label,
            Foreground = Brushes.White,
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };

        valueTb = new TextBlock
        {
            Text = "0.0",
            Foreground = color,
            FontWeight = FontWeights.Bold,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 0, 0, 0)
        };

        Grid.SetColumn(valueTb, 1);

        panel.Children.Add(textBlock);
        panel.Children.Add(valueTb);

        border.Child = panel;

        return border;
    }

    /// <summary>
    /// Copies the live surface and bottom point collections into list snapshots. A null collection
    /// leaves its previous snapshot unchanged.
    /// </summary>
    private void RefreshCurrentSurfaceCaches()
    {
        if (_currentSurfacePointCollection != null)
        {
            _currentSurfacePoints = _currentSurfacePointCollection.ToList();
        }
        if (_currentBottomPointCollection != null)
        {
            _currentBottomPoints = _currentBottomPointCollection.ToList();
        }
    }

    /// <summary>
    /// Plots defects as simple red markers from table coordinates, with no beam path. X = startX +
    /// XRef×scaleX and Y = startY + Z×scaleY; for example startX 100, XRef 25 and scaleX 3.78 give
    /// X = 194.5.
    /// </summary>
    public void ChargerDefauts(IEnumerable<IndicationData> indications, double startX, double startY, double scaleX, double scaleY)
    {
        // 1. Nettoyage des anciens défauts
        foreach (DefautPhysique d in _defautsActifs)
        {
            // Both Visuel and any beam line stored in FaisceauVisuel are removed from the canvas.
            if (d.Visuel != null)
                _context.DrawingCanvas.Children.Remove(d.Visuel);
            if (d.FaisceauVisuel != null)
                _context.DrawingCanvas.Children.Remove(d.FaisceauVisuel);
        }
        _defautsActifs.Clear();

        if (indications == null)
            return;

        foreach (IndicationData item in indications)
        {
            // Rows whose XRef cannot be read as a number (either decimal mark) are skipped.
            if (!double.TryParse(item.XRef?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double xEspece))
                continue;

            // Z defaults to 10 when CoteZ is empty. If CoteZ is present but unreadable, the failed
            // TryParse sets z to 0.
            double z = 10.0;
            if (!string.IsNullOrEmpty(item.CoteZ))
                double.TryParse(item.CoteZ.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out z);

            double finalX = startX + (xEspece * scaleX);
            double finalY = startY + (z * scaleY);

            DefautPhysique defaut = new DefautPhysique
            {
                Position = new Point(finalX, finalY),
                ID = item.NomIndic ?? "?",
                Rayon = 4.0
            };

            // The marker group ignores the mouse, so clicks pass to the drawing beneath. Offsets
            // of -4 centre the 8 px circle on the group origin, and the ID sits just above it.
            Canvas groupeDefaut = new Canvas { IsHitTestVisible = false };

            Ellipse cercle = new Ellipse
            {
                Width = 8,
                Height = 8,
                Stroke = Brushes.Red,
                StrokeThickness = 1.5,
                Fill = new SolidColorBrush(Color.FromArgb(100, 255, 0, 0))
            };
            Canvas.SetLeft(cercle, -4);
            Canvas.SetTop(cercle, -4);

            TextBlock texteID = new TextBlock
            {
                Text = defaut.ID,
                FontSize = 9,
                Foreground = Brushes.Red,
                FontWeight = FontWeights.Bold
            };
            Canvas.SetLeft(texteID, -10);
            Canvas.SetTop(texteID, -18);

            groupeDefaut.Children.Add(cercle);
            groupeDefaut.Children.Add(texteID);

            Canvas.SetLeft(groupeDefaut, finalX);
            Canvas.SetTop(groupeDefaut, finalY);
            Canvas.SetZIndex(groupeDefaut, 50);
            _context.DrawingCanvas.Children.Add(groupeDefaut);

            defaut.Visuel = groupeDefaut;

            _defautsActifs.Add(defaut);
        }
    }

    /// <summary>
    /// Rebuilds every defect from its probe data. The contact point is a skip offset from the
    /// reference handle, the beam is traced at the signed probe angle, and the last point of the
    /// trace becomes the defect centre. In calibration or exam mode the beam line is added but
    /// fully transparent, and in calibration the probe annotation is hidden.
    /// </summary>
    public void PlacerIndicationDepuisPhysique(IEnumerable<IndicationData> indications, bool isEtalon = true)
    {
        bool isExam = (_context.CurrentSettings != null) && (_context.CurrentSettings.IsExamMode);

        // --- 1. NETTOYAGE DES ANCIENS DÉFAUTS ---
        foreach (DefautPhysique defaut in _defautsActifs)
        {
            if (defaut.Visuel != null)
                _context.DrawingCanvas.Children.Remove(defaut.Visuel);
            if (defaut.FaisceauVisuel != null)
                _context.DrawingCanvas.Children.Remove(defaut.FaisceauVisuel);
        }
        _defautsActifs.Clear();

        // Without indications or active handles, the defects are cleared and nothing new is drawn.
        if (indications == null || _activeHandles == null)
            return;

        // --- 2. SÉCURITÉ ET RÉCUPÉRATION DES ÉCHELONS EXACTS (Sans "Guessing") ---
        HandleDef handleLigne = _activeHandles.FirstOrDefault(h => h.Petita_Line != null);
        HandleDef handleSysCalage = _activeHandles.FirstOrDefault(h => h.IsWeldAxis);
        // If only one of the line handle and the weld-axis handle exists, it serves as both, so
        // both anchors then read the same X.
        if (handleLigne == null && handleSysCalage == null)
            return;

        // SÉCURITÉ : Si un des deux manque, on utilise l'autre comme substitut
        if (handleLigne == null)
            handleLigne = handleSysCalage;
        if (handleSysCalage == null)
            handleSysCalage = handleLigne;

        // On lit exactement l'échelon sur lequel a fini la réglette grise !
        double ancreReference = handleLigne.ContextPoints[handleLigne.Index].X;
        double ancreCalage = handleSysCalage.ContextPoints[handleSysCalage.Index].X;

        foreach (IndicationData item in indications)
        {
            // Only rows whose ATracer contains an "x" in either case are traced.
            if (string.IsNullOrWhiteSpace(item.ATracer) || !item.ATracer.ToLower().Contains("x"))
                continue;

            if (!double.TryParse(item.Angle?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double xMm))
                continue;
            if (!double.TryParse(item.PS?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double yMm))
                continue;

            // Angle, PS and petita are read with either decimal mark. A missing or unreadable
            // petita leaves maxSkip at 0, so the contact falls on the reference anchor.
            double.TryParse(item.petita?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double maxSkip);

            // dB, Delta and Longueur accept a decimal comma by swapping it for a point, and
            // default to 0, 90 and 2 when blank.
            double dBDefaut = 0.0;
            if (!string.IsNullOrWhiteSpace(item.dB))
                double.TryParse(item.dB.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out dBDefaut);

            double deltaDefaut = 90.0;
            if (!string.IsNullOrWhiteSpace(item.Delta))
                double.TryParse(item.Delta.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out deltaDefaut);

            double longueurDefaut = 2.0;
            if (!string.IsNullOrWhiteSpace(item.Longueur))
                double.TryParse(item.Longueur.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out longueurDefaut);

            // --- 4. LA DISTANCE PHYSIQUE ABSOLUE ---
            double ancreAbsolue = ancreReference + (maxSkip * Constants.PxPerMm);

            // On ancre le faisceau exactement sur la surface extérieure de la tôle (Contact)
            Point impactPoint = GetSurfacePointAtX(_currentSurfacePointCollection, ancreAbsolue);

            // Probes contacting left of the weld-axis anchor fire with a negative angle. Example:
            // reference 200, skip 10 mm gives 237.8; with the axis at 300, a 60° probe becomes
            // -60°.
            double directionAngle = ancreAbsolue < ancreCalage ? -1.0 : 1.0;
            double angleSigned = Math.Abs(xMm) * directionAngle;

            // PS in mm is converted to canvas units before tracing; for example 15 mm gives about
            // 56.7.
            PointCollection trajet = CalculerTrajetFaisceau(impactPoint, angleSigned, yMm * Constants.PxPerMm, false);

            // A trace with fewer than two points cannot supply both a probe point and a defect
            // point, so the row is dropped.
            if (trajet != null && trajet.Count >= 2)
            {
                Point trueDefautCenter = trajet.Last();
                double angleVal;
                if (!double.TryParse(item.Angle?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out angleVal))
                {
                    angleVal = 0;
                }

                // --- 6. RENDU VISUEL (Ligne Noire en Pointillés) ---
                Polyline lignePointillee = new Polyline
                {
                    Points = trajet,
                    Stroke = Brushes.Black,
                    StrokeThickness = 0.5,
                    StrokeDashArray = new DoubleCollection { 3, 3 },
                    Opacity = isExam || isEtalon ? 0.0 : 1.0
                };
                // The beam line sits at Z index 1000, below the defect group at 2000.
                Canvas.SetZIndex(lignePointillee, 1000);
                _context.DrawingCanvas.Children.Add(lignePointillee);

                FrameworkElement groupeSondeDefaut = CreerAnnotationSonde(trajet.First(), $"{xMm:F0}°");
                if (isEtalon)
                    groupeSondeDefaut.Visibility = Visibility.Hidden;

                FrameworkElement visuelDefaut = CreerVisuelDefaut(trueDefautCenter, item.NomIndic, item.Classification, angleVal, longueurDefaut, dBDefaut, deltaDefaut);
                // The wrapper canvas sits at 0,0, so child elements keep the absolute canvas
                // coordinates they were built with.
                Canvas groupeComplet = new Canvas { IsHitTestVisible = true };
                Canvas.SetLeft(groupeComplet, 0);
                Canvas.SetTop(groupeComplet, 0);
                Canvas.SetZIndex(groupeComplet, 2000);
                groupeComplet.Children.Add(visuelDefaut);
                groupeComplet.Children.Add(groupeSondeDefaut);
                _context.DrawingCanvas.Children.Add(groupeComplet);

                var defaut = new DefautPhysique
                {
                    Position = trueDefautCenter,
                    ID = item.NomIndic ?? "?",
                    Visuel = groupeComplet,
                    FaisceauVisuel = lignePointillee,
                    Angle = angleVal,
                    Classification = item.Classification,
                    dB = dBDefaut,
                    Delta = deltaDefaut,
                    AmplitudeRef = Math.Pow(10.0, (dBDefaut / 20.0))
                };

                _defautsActifs.Add(defaut);
            }
        }
    }
}
