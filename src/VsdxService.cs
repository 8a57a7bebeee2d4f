/*
 * Reads one page of a diagram package (a zip archive) and turns each top-level shape into a WPF
 * element placed in 96-DPI pixels on a canvas. Load opens the archive and passes each root shape
 * to ParseShapeRecursive. That method recurses into nested shapes to build group canvases, builds
 * lines through CreateLine, and builds rectangles, with centred text where present, for everything
 * else. Sizes and positions are read from named cells through GetCellVal and multiplied by 96, as
 * inches would be. The Y axis is flipped against the page height because page Y grows upward while
 * canvas Y grows downward.
 */
using System;
using System.Collections.Generic;
using System.Globalization; // Indispensable pour NumberStyles
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiniVectorDraw
{
    public static class VsdxService
    {
        /// <summary>
        /// Every element lookup in this class is qualified with this namespace, so elements in any
        /// other namespace are not found.
        /// </summary>
        private static readonly System.Xml.Linq.XNamespace V = "http://schemas.microsoft.com/office/visio/2012/main";

        /// <summary>
        /// A missing file returns an empty list without any message. If an exception is thrown
        /// part-way, the elements added so far are still returned after the message box closes.
        /// </summary>
        public static List<FrameworkElement> Load(string filePath)
        {
            var items = new List<FrameworkElement>();
            if (!File.Exists(filePath)) return items;

            try
            {
                using (var archive = ZipFile.OpenRead(filePath))
                {
                    // page1.xml is preferred. Otherwise the first entry, in archive order, whose
                    // path starts with the pages folder prefix and ends in .xml is used. Only one
                    // page is ever imported.
                    var pageEntry = archive.GetEntry("visio/pages/page1.xml") 
                                  ?? archive.Entries.FirstOrDefault(e => e.FullName.StartsWith("visio/pages/page") && e.Name.EndsWith(".xml"));
                    if (pageEntry == null) return items;

                    using (var stream = pageEntry.Open())
                    {
                        var doc = System.Xml.Linq.XDocument.Load(stream);
                        // Read once and passed down, so every top-level shape flips its Y
                        // coordinate against the same height.
                        double pageHeight = GetPageHeight(doc, archive, pageEntry);

                        var shapesNode = doc.Root?.Element(V + "Shapes");
                        if (shapesNode != null)
                        {
                            // Only direct children of the root Shapes element are iterated here;
                            // nested shapes are reached through the recursion.
                            foreach (var shapeXml in shapesNode.Elements(V + "Shape"))
                            {
                                var element = ParseShapeRecursive(shapeXml, pageHeight);
                                if (element != null) items.Add(element);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur import Visio : " + ex.Message);
            }
            return items;
        }

        /// <summary>
        /// parentHeight is the height of the space the pin is measured in: the page for top-level
        /// shapes, the enclosing group's Height for sub-shapes. Missing cells read as 0, so a shape
        /// with no size cells becomes a 0 × 0 element.
        /// </summary>
        private static FrameworkElement? ParseShapeRecursive(System.Xml.Linq.XElement shapeXml, double parentHeight)
        {
            double pinX = GetCellVal(shapeXml, "PinX");
            double pinY = GetCellVal(shapeXml, "PinY");
            double width = GetCellVal(shapeXml, "Width");
            double height = GetCellVal(shapeXml, "Height");

            // Value joins every text node under the first Text element, so inner markup does not
            // split the string; no Text element gives an empty string.
            string text = shapeXml.Descendants(V + "Text").FirstOrDefault()?.Value ?? "";

            const double dpi = 96.0;
            double pxW = width * dpi;
            double pxH = height * dpi;
            double pxPinX = pinX * dpi;
            // The pin is the shape's centre. Example: parentHeight 11, PinX 3, PinY 2, Width 2,
            // Height 1 give pxW 192 and pxH 96. The centre is (288, 1056 − 192 = 864), so the
            // top-left is (192, 816).
            double pxPinY = parentHeight * dpi - (pinY * dpi);

            double pxLeft = pxPinX - (pxW / 2);
            double pxTop = pxPinY - (pxH / 2);

            FrameworkElement? result = null;

            // A non-empty nested Shapes element makes the shape a group; an empty one falls
            // through to the line or rectangle cases.
            var subShapes = shapeXml.Element(V + "Shapes")?.Elements(V + "Shape").ToList();

            // CAS 1 : C'est un groupe (contient des enfants)
            if (subShapes != null && subShapes.Any())
            {
                // Création d'un CONTENEUR (Canvas parent)
                var container = new Canvas
                {
                    Width = pxW,
                    Height = pxH,
                    Tag = "Group", // IMPORTANT : C'est le Tag "Group" qui permet la sélection unique
                    Background = Brushes.Transparent // Fond transparent pour capter les clics partout
                };

                // These bounds accumulate the union of the children's boxes. minX/minY is then
                // subtracted from every child, so the top-left-most child box touches (0, 0)
                // inside the container.
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;

                foreach (var subShape in subShapes)
                {
                    // Children are parsed against the group's own Height, so their positions come
                    // out in the group's coordinate space rather than the page's.
                    var childEl = ParseShapeRecursive(subShape, height);
                    if (childEl != null)
                    {
                        // A Line has no Left/Top/Width/Height (NaN); its end points give its box.
                        var ln = childEl as System.Windows.Shapes.Line;
                        double childX = ln != null ? Math.Min(ln.X1, ln.X2) : Canvas.GetLeft(childEl);
                        double childY = ln != null ? Math.Min(ln.Y1, ln.Y2) : Canvas.GetTop(childEl);
                        // A shape at the group's own corner (0, 0) keeps Left/Top unset (NaN) as well.
                        if (double.IsNaN(childX)) childX = 0; if (double.IsNaN(childY)) childY = 0;

                        // Calcul bounds pour recentrer
                        double right = ln != null ? Math.Max(ln.X1, ln.X2) : childX + childEl.Width;
                        double bottom = ln != null ? Math.Max(ln.Y1, ln.Y2) : childY + childEl.Height;

                        minX = Math.Min(minX, childX);
                        minY = Math.Min(minY, childY);
                        maxX = Math.Max(maxX, right);
                        maxY = Math.Max(maxY, bottom);

                        // On ajoute l'enfant SANS modifier son Tag (il garde son type propre)
                        container.Children.Add(childEl);
                    }
                }

                // Recentrage des enfants dans le conteneur
                foreach (UIElement child in container.Children)
                {
                    if (child is FrameworkElement fe)
                    {
                        double curX = Canvas.GetLeft(fe); if (double.IsNaN(curX)) curX = 0;
                        double curY = Canvas.GetTop(fe); if (double.IsNaN(curY)) curY = 0;
                        // Example: children at left 40 and 100 with minX 40 move to 0 and 60; a
                        // line (no Left/Top) is shifted by −minX through its Left/Top.
                        Canvas.SetLeft(fe, curX - minX);
                        Canvas.SetTop(fe, curY - minY);
                    }
                }

                // Positionnement du conteneur
                pxLeft += minX;
                // minX/minY are in the group's own frame, so the container goes to the group's
                // pin-derived left/top plus that minimum corner.
                pxTop += minY;
                
                result = container;
            }
            // CAS 2 : C'est une ligne
            else if (HasCell(shapeXml, "BeginX"))
            {
                // A BeginX cell, whatever its value, marks a line. Its end points become the
                // Line's X1/Y1/X2/Y2, so the element itself is not moved. Zeroing pxLeft/pxTop
                // here is what suppresses positioning below.
                result = CreateLine(shapeXml, dpi, parentHeight);
                // Pour les lignes, CreateLine gère les coords absolues
                // On garde donc tel quel
                pxLeft = 0; pxTop = 0; 
            }
            // CAS 3 : Texte simple ou Forme
            else
            {
                // Whitespace-only text counts as none. Text shapes become a canvas holding a white
                // rectangle with a 1.0 stroke, with the text block drawn over it.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    result = new Canvas
                    {
                        Width = pxW, Height = pxH,
                        Children = {
                            new System.Windows.Shapes.Rectangle { Width = pxW, Height = pxH, Stroke = Brushes.Black, StrokeThickness = 1.0, Fill = Brushes.White },
                            CreateTextBlock(text, pxW, pxH)
                        }
                    };
                }
                else
                {
                    // Shapes without text get a transparent fill, so only their 1.5 outline shows.
                    result = new System.Windows.Shapes.Rectangle { Width = pxW, Height = pxH, Stroke = Brushes.Black, StrokeThickness = 1.5, Fill = Brushes.Transparent };
                }
            }

            // APPLICATION DE LA ROTATION ET POSITION
            if (result != null)
            {
                // Positionnement (sauf lignes pures qui gèrent leurs coords dans CreateLine)
                if (pxLeft != 0 || pxTop != 0) 
                {
                    // Exactly zero on both axes is read as the line marker. A non-line shape whose
                    // top-left falls exactly on (0, 0) therefore also keeps Left/Top unset (NaN),
                    // which a Canvas lays out at 0 anyway.
                    Canvas.SetLeft(result, pxLeft);
                    Canvas.SetTop(result, pxTop);
                }

                // Rotation
                double angleRad = GetCellVal(shapeXml, "Angle");
                // Angle is in radians; anything within 0.001 of zero is treated as no rotation. A
                // line's Angle is its own direction, already drawn by its absolute end points.
                if (Math.Abs(angleRad) > 0.001 && !(result is System.Windows.Shapes.Line))
                {
                    // The sign flips because page Y points up and screen Y points down, so a
                    // counter-clockwise page angle is a negative screen angle. Example: 0.5236 rad
                    // gives about −30°.
                    double angleDeg = -(angleRad * (180.0 / Math.PI));
                    // Rotation is about the element's centre, which matches the pin being the
                    // shape's centre.
                    result.RenderTransformOrigin = new Point(0.5, 0.5);
                    result.RenderTransform = new RotateTransform(angleDeg);
                }

                // Tag générique pour les éléments importés. On ne touche pas au Tag s'il existe déjà (pour les groupes).
                if (string.IsNullOrEmpty(result.Tag?.ToString()))
                {
                     result.Tag = "ImportedVisio"; 
                }
            }

            return result;
        }

        /// <summary>
        /// A height below 10 px, or NaN, is left as NaN so the block sizes to its text instead of
        /// being forced to a tiny box. Hit testing is off so clicks reach the shape behind the
        /// text.
        /// </summary>
        private static TextBlock CreateTextBlock(string text, double w, double h)
        {
            var tb = new TextBlock
            {
                Text = text.Trim(), Width = w,
                Height = double.IsNaN(h) || h < 10 ? double.NaN : h,
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Segoe UI"), FontSize = 11,
                IsHitTestVisible = false
            };
            return tb;
        }

        private static FrameworkElement CreateLine(System.Xml.Linq.XElement shapeXml, double dpi, double parentHeight)
        {
            // Begin/End cells are absolute coordinates in parentHeight's space, so no pin or
            // Canvas offset is needed. Example: parentHeight 11 and BeginY 1 give y1 = 1056 − 96 =
            // 960.
            double bx = GetCellVal(shapeXml, "BeginX") * dpi;
            double by = GetCellVal(shapeXml, "BeginY") * dpi;
            double ex = GetCellVal(shapeXml, "EndX") * dpi;
            double ey = GetCellVal(shapeXml, "EndY") * dpi;

            double pxPageH = parentHeight * dpi;
            double x1 = bx, y1 = pxPageH - by;
            double x2 = ex, y2 = pxPageH - ey;

            return new System.Windows.Shapes.Line
            {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                Stroke = Brushes.Black, StrokeThickness = 1.5
            };
        }

        // --- UTILITAIRES ---

        private static double GetPageHeight(System.Xml.Linq.XDocument doc, ZipArchive archive, ZipArchiveEntry pageEntry)
        {
            // Only the first PageProps element anywhere in the document is examined.
            var pageProps = doc.Descendants(V + "PageProps").FirstOrDefault();
            if (pageProps != null)
            {
                var hStr = pageProps.Attribute("PageHeight")?.Value;
                if (double.TryParse(hStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double h)) return h;
            }
            // A package keeps the size in the PageSheet of the page's entry in pages.xml; that
            // entry's Rel id is the one pages.xml.rels gives to the page part.
            var pagesEntry = archive.GetEntry("visio/pages/pages.xml");
            var relsEntry = archive.GetEntry("visio/pages/_rels/pages.xml.rels");
            if (pagesEntry != null && relsEntry != null)
            {
                System.Xml.Linq.XDocument pages, rels;
                using (var s = pagesEntry.Open()) pages = System.Xml.Linq.XDocument.Load(s);
                using (var s = relsEntry.Open()) rels = System.Xml.Linq.XDocument.Load(s);
                string relId = rels.Root?.Elements().FirstOrDefault(r => r.Attribute("Target")?.Value == pageEntry.Name)?.Attribute("Id")?.Value;
                var sheet = pages.Root?.Elements(V + "Page")
                    .FirstOrDefault(pg => pg.Element(V + "Rel")?.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value == relId)
                    ?.Element(V + "PageSheet");
                double sheetHeight = sheet != null ? GetCellVal(sheet, "PageHeight") : 0;
                if (sheetHeight > 0) return sheetHeight;
            }
            // This is the fallback when no page height can be read; every top-level Y flip then
            // uses 11.
            return 11.0;
        }

        /// <summary>
        /// Only direct Cell children are searched, and the first one with a matching N wins. The
        /// invariant culture means a '.' decimal separator parses under any UI language. A missing
        /// cell, missing V or unparsable value gives 0.
        /// </summary>
        private static double GetCellVal(System.Xml.Linq.XElement shape, string cellName)
        {
            var cell = shape.Elements(V + "Cell").FirstOrDefault(x => x.Attribute("N")?.Value == cellName);
            if (cell != null)
            {
                var vStr = cell.Attribute("V")?.Value;
                if (double.TryParse(vStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double val)) return val;
            }
            return 0.0;
        }

        private static bool HasCell(System.Xml.Linq.XElement shape, string cellName)
        {
            // True whenever the cell exists, even if its value is empty or unparsable.
            return shape.Elements(V + "Cell").Any(x => x.Attribute("N")?.Value == cellName);
        }
    }
}
