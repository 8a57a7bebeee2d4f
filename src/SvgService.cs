/*
 * Converts the shapes on a WPF Canvas to SVG text and rebuilds WPF elements from SVG, and also
 * offers a separate text pass that moves raw SVG coordinates toward the origin. Export runs
 * SaveToSvg, then GetSvgString, CalculateBoundsInternal, GenerateSvgString, then ProcessElement.
 * ProcessElement hands each element to an AppendSvgFor writer; all writers append to one shared
 * StringBuilder and carry an offset that moves the content's bounding box to a 10-unit margin.
 * Import runs LoadFromSvg and then LoadElements, which walks the XML recursively, turns each g
 * into a Canvas group or a TextBlock and every other tag into a shape, and then restores lock,
 * rotation and position. The custom attributes that export writes (custom-tag, data-locked,
 * data-dimension, raw-smooth, smooth-tolerance) are the ones import reads back, so both sides must change
 * together, and every number crosses the file boundary in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization; // ✅ AJOUT IMPORTANT POUR LA VIRGULE
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using Path = System.Windows.Shapes.Path;

namespace MiniVectorDraw
{
    /// <summary>
    /// Stateless: every method works only on its arguments, and the shared Culture field makes
    /// numbers always use a dot as the decimal separator, whatever the machine's regional settings.
    /// </summary>
    public static class SvgService
    {
        // Format anglais obligatoire (Point décimal)
        private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

        #region --- EXPORT ---

        /// <summary>
        /// Builds the whole SVG in memory before touching the disk, so nothing is written when the
        /// canvas has nothing to export; all errors are reported through a message box and never
        /// thrown to the caller.
        /// </summary>
        public static void SaveToSvg(Canvas canvas, string filePath)
        {
            string? svgContent = GetSvgString(canvas);
            // Nothing exportable: a message, and no file is created.
            if (svgContent == null)
            {
                MessageBox.Show("Rien à exporter (Canvas vide ou éléments filtrés).");
                return;
            }

            // Encoding.UTF8 writes a byte-order mark before the XML, and any IO failure such as a
            // locked file or a missing folder only shows the exception message.
            try
            {
                File.WriteAllText(filePath, svgContent, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors de l'enregistrement SVG : {ex.Message}");
            }
        }

        /// <summary>
        /// SVG text of the canvas as SaveToSvg writes it (also sent by BDDWindow), or null when
        /// nothing is exportable.
        /// </summary>
        public static string? GetSvgString(Canvas canvas)
        {
            // 1. On filtre les éléments valides
            var children = canvas.Children.OfType<FrameworkElement>().ToList();
            // Only direct children of the canvas are collected here; children of nested groups are
            // reached later by the recursive ProcessElement walk.
            var exportableElements = new List<FrameworkElement>();

            foreach (var child in children)
            {
                // Collapsed and Hidden elements are dropped at this top level only; a hidden child
                // inside a group is still exported by the group writer.
                if (child.Visibility != Visibility.Visible) continue;

                var tag = child.Tag?.ToString();
                // BACKGROUND is filtered only at this level, while the other three interface tags
                // are filtered again in GenerateSvgString and ProcessElement so that nested
                // interface elements are also skipped.
                if (tag == "ProfilHandle" || tag == "UI" || tag == "ProfilHitZone" || tag == "BACKGROUND") continue;

                exportableElements.Add(child);
            }

            // An empty list would make the bounds fall back to a 100 by 100 box, so it is rejected
            // here and the caller gets null.
            if (exportableElements.Count == 0) return null;

            // 2. On calcule les bornes
            Rect bounds = CalculateBoundsInternal(exportableElements);

            // 3. On génère le XML
            return GenerateSvgString(exportableElements, bounds);
        }

        #endregion

        #region --- IMPORT (CORRIGÉ POUR LES VALEURS TURQUES/MONETAIRES) ---

        /// <summary>
        /// Returns the rebuilt elements without adding them to any canvas; the caller owns them.
        /// Every failure, including a number that fails to parse anywhere in the tree, discards the
        /// whole load and yields an empty list after a message box.
        /// </summary>
        public static List<FrameworkElement> LoadFromSvg(string filePath)
        {
            try
            {
                XDocument doc = XDocument.Load(filePath);
                // Starts from the root svg element, so only its direct children become top-level
                // elements; nested g elements are handled by the recursion inside LoadElements.
                return LoadElements(doc.Root, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur chargement SVG : " + ex.Message);
                return new List<FrameworkElement>();
            }
        }

        /// <summary>
        /// Outil de nettoyage : centre le dessin et recalcule le viewBox.
        /// Gère les SVG bruts contenant des rect (x,y) ou des paths (d).
        /// </summary>
        public static string CleanSvg(string svgContent, double margin = 10)
        {
            // XDocument.Parse throws on malformed XML and this method does not catch it, so
            // callers must handle invalid input themselves.
            XDocument doc = XDocument.Parse(svgContent);
            XElement root = doc.Root;

            // 1. Trouver les bornes actuelles (Min X/Y)
            double minX = double.MaxValue;
            // The minimums start at MaxValue so the first accepted coordinate always replaces
            // them; the maximums are reset again before the second pass, which is the only place
            // they are used.
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            // Seuil pour ignorer les coordonnées aberrantes (ex: handles cachés à -8500)
            // Si vos paths commencent à -50, remettez cette valeur à 0
            double COORDINATE_THRESHOLD = 100;

            // --- Fonction locale 1 : Trouver les bornes ---
            Action<XElement, double, double> findBounds = null;
            // First recursive pass, read-only: it collects the smallest x-like and y-like values
            // from positional attributes, path data and group translations, counting only values
            // whose absolute size exceeds COORDINATE_THRESHOLD. gx and gy hold the translations of
            // the enclosing groups, which the children's coordinates are relative to.
            findBounds = (el, gx, gy) =>
            {
                foreach (var attr in new[] { "x", "y", "x1", "y1", "x2", "y2" })
                {
                    if (el.Attribute(attr) != null)
                    {
                        // Missing or unreadable values parse to 0 through ParseDouble, and such a
                        // value never passes the threshold, so it never becomes the minimum.
                        double val = ParseDouble(el.Attribute(attr).Value);
                        // Example with the threshold at 100: x="250" counts toward minX while
                        // x="40" and x="-60" are ignored, so small coordinates do not pull the
                        // minimum toward zero.
                        if (Math.Abs(val) > COORDINATE_THRESHOLD)
                        {
                            // The attribute name decides the axis: x, x1 and x2 feed minX, while
                            // y, y1 and y2 feed minY.
                            if (attr.StartsWith("x") && gx + val < minX) minX = gx + val;
                            if (attr.StartsWith("y") && gy + val < minY) minY = gy + val;
                        }
                    }
                }
                if (el.Attribute("d") != null)
                {
                    // Only absolute coordinates are read, each on the axis its command gives it, so
                    // "M 150 200 l 300 400 V 250" yields x 150, y 200 and y 250.
                    var points = ExtractPointsFromPath(el.Attribute("d").Value);
                    foreach (var p in points)
                    {
                        if (Math.Abs(p.Item1) > COORDINATE_THRESHOLD && gx + p.Item1 < minX) minX = gx + p.Item1;
                        if (Math.Abs(p.Item2) > COORDINATE_THRESHOLD && gy + p.Item2 < minY) minY = gy + p.Item2;
                    }
                }
                // A group's translate is treated as a coordinate of its own, because the group's
                // children are drawn relative to it and the group position therefore adds to the
                // drawing's extent.
                double tx = 0, ty = 0;
                if (el.Name.LocalName == "g" && el.Attribute("transform") != null)
                {
                    var t = ParseTranslate(el.Attribute("transform").Value);
                    if (t != null)
                    {
                        tx = t.Item1; ty = t.Item2;
                        if (Math.Abs(t.Item1) > COORDINATE_THRESHOLD && gx + t.Item1 < minX) minX = gx + t.Item1;
                        if (Math.Abs(t.Item2) > COORDINATE_THRESHOLD && gy + t.Item2 < minY) minY = gy + t.Item2;
                    }
                }
                // Recursion is depth-first over element children only; text nodes and attributes
                // of other names do not affect the bounds.
                foreach (var child in el.Elements()) findBounds(child, gx + tx, gy + ty);
            };

            // When no coordinate passes the threshold, minX stays at MaxValue and the original
            // string is returned unchanged, with no viewBox rewrite.
            findBounds(root, 0, 0);

            // Si rien trouvé, sortie
            if (minX == double.MaxValue) return svgContent;

            // 2. Appliquer le décalage
            double offsetX = -minX + margin;
            // Example: minX = 150 with the default margin of 10 gives offsetX = -140, so the
            // leftmost coordinate moves from 150 to 10.
            double offsetY = -minY + margin;
            // The maximums are measured after shifting, so the new width and height describe the
            // moved drawing, not the original one.
            maxX = double.MinValue;
            maxY = double.MinValue;

            // --- Fonction locale 2 : Décaler et calculer le nouveau Max ---
            Action<XElement, double, double, double, double> applyTransform = null;
            // Second recursive pass, which changes the document: it rewrites every coordinate it
            // recognises and tracks the largest shifted x and y to size the final viewBox.
            // offX and offY are the offsets for this element: 0 on an axis where an enclosing
            // group's translate was shifted, since its children, drawn relative to it, already
            // follow. gx and gy (the shifted translations of the enclosing groups) turn their
            // coordinates into drawing ones for the maximums.
            applyTransform = (el, offX, offY, gx, gy) =>
            {
                // Fonction interne pour appliquer offset si c'est une vraie coordonnée
                double Shift(double val, double off)
                {
                    // Uses the same threshold as the first pass, so a value left out of the
                    // minimum is also left unshifted. For example, with offsetX = -140, the value
                    // 250 becomes 110 and the value 40 stays 40.
                    if (Math.Abs(val) > COORDINATE_THRESHOLD) return val + off;
                    return val;
                }

                foreach (var attr in new[] { "x", "y", "x1", "y1", "x2", "y2" })
                {
                    if (el.Attribute(attr) != null)
                    {
                        double val = ParseDouble(el.Attribute(attr).Value);
                        // The axis offset is chosen from the first letter of the attribute name,
                        // matching the rule used in findBounds.
                        double off = attr.StartsWith("x") ? offX : offY;
                        double newVal = Shift(val, off);

                        // Values are written back rounded to at most two decimals through
                        // FormatDouble, so repeated cleaning can lose precision beyond the
                        // hundredths.
                        el.SetAttributeValue(attr, FormatDouble(newVal));

                        if (attr.StartsWith("x") && gx + newVal > maxX) maxX = gx + newVal;
                        if (attr.StartsWith("y") && gy + newVal > maxY) maxY = gy + newVal;
                    }
                }

                // Cas spécifique RECT : on prend x + width comme max
                if (el.Name.LocalName == "rect" && el.Attribute("x") != null)
                {
                    // By this point x and y have already been rewritten by the loop above, so the
                    // right edge uses the shifted x. For example, a shifted x of 10 with width 80
                    // pushes maxX to at least 90.
                    double x = ParseDouble(el.Attribute("x").Value);
                    double w = ParseDouble(el.Attribute("width")?.Value ?? "0");
                    double h = ParseDouble(el.Attribute("height")?.Value ?? "0");
                    if (gx + x + w > maxX) maxX = gx + x + w;

                    // A rect without a y is read as y = 0, which makes its height alone the bottom
                    // edge.
                    double y = ParseDouble(el.Attribute("y")?.Value ?? "0");
                    if (gy + y + h > maxY) maxY = gy + y + h;
                }

                // Cas spécifique PATH : on update le string 'd'
                if (el.Attribute("d") != null)
                {
                    string d = el.Attribute("d").Value;
                    // Only absolute coordinates are shifted, each on the axis its command gives
                    // it, so "M150,200 l300-50" becomes "M10,60 l300-50" when the offsets are
                    // -140 and -140.
                    el.Attribute("d").Value = MapPathCoordinates(d, (val, axis) =>
                    {
                        double shifted = Shift(val, axis == 'x' ? offX : offY);
                        if (axis == 'x' && gx + shifted > maxX) maxX = gx + shifted;
                        if (axis == 'y' && gy + shifted > maxY) maxY = gy + shifted;
                        return shifted;
                    });
                }

                // Cas spécifique GROUPE transform
                double groupX = 0, groupY = 0, childOffX = offX, childOffY = offY;
                if (el.Name.LocalName == "g" && el.Attribute("transform") != null)
                {
                    string t = el.Attribute("transform").Value;
                    if (t.Contains("translate"))
                    {
                        // The replacement always writes both arguments, so translate(300) becomes
                        // translate(x, 0). A y value of 0 stays 0 because it is below the
                        // threshold.
                        el.Attribute("transform").Value = Regex.Replace(t, @"translate\s*\(\s*([\d\.-]+)(?:[\s,]+([\d\.-]+))?\s*\)", m =>
                        {
                            double tx = ParseDouble(m.Groups[1].Value);
                            double ty = m.Groups[2].Success ? ParseDouble(m.Groups[2].Value) : 0;

                            double newTx = Shift(tx, offX);
                            double newTy = Shift(ty, offY);
                            groupX = newTx; groupY = newTy;
                            if (newTx != tx) childOffX = 0;
                            if (newTy != ty) childOffY = 0;
                            return $"translate({FormatDouble(newTx)}, {FormatDouble(newTy)})";
                        });
                    }
                }

                // Children are processed after their parent's own attributes; once a group's
                // translate is shifted, its children are left where they are relative to it.
                foreach (var child in el.Elements()) applyTransform(child, childOffX, childOffY, gx + groupX, gy + groupY);
            };

            applyTransform(root, offsetX, offsetY, 0, 0);

            // 3. Mise à jour du ViewBox et Width/Height
            double finalWidth = maxX + margin;
            // The new size is the largest shifted coordinate plus the margin. Example: maxX = 310
            // with margin 10 gives a width of 320.
            double finalHeight = maxY + margin;

            // A negative size means nothing raised the maximum above its MinValue start, so a
            // 100-unit default is used.
            if (finalWidth < 0) finalWidth = 100;
            if (finalHeight < 0) finalHeight = 100;

            // The viewBox always starts at 0 0, which matches the content having been moved to
            // begin near the margin.
            root.SetAttributeValue("viewBox", $"0 0 {FormatDouble(finalWidth)} {FormatDouble(finalHeight)}");
            root.SetAttributeValue("width", FormatDouble(finalWidth));
            root.SetAttributeValue("height", FormatDouble(finalHeight));

            // 4. Nettoyage final du texte pour le rendre plus lisible
            string rawResult = doc.ToString();
            // Puts a line break after each closing tag of the listed elements so the output reads
            // one shape per line.
            string lines = Regex.Replace(rawResult, @"(<\/(g|rect|line|path|text)>)", "$1\r\n");
            // Puts a line break and two spaces of indentation before each opening tag of those
            // elements.
            lines = Regex.Replace(lines, @"(<(g|rect|line|path|text)\s)", "\r\n  $1");
            // Collapses the blank lines that the two passes above create when a closing tag is
            // directly followed by an opening tag.
            lines = Regex.Replace(lines, @"\r\n\s*\r\n", "\r\n");

            return lines;
        }

        /// <summary>
        /// Turns each direct child of the container into one FrameworkElement and recurses into g
        /// elements. GetD uses double.Parse, so any unreadable number throws out of the whole load
        /// to LoadFromSvg.
        /// </summary>
        private static List<FrameworkElement> LoadElements(XContainer container, CultureInfo culture)
        {
            var list = new List<FrameworkElement>();
            // A single converter is shared by all the GetB calls in this call; each recursive call
            // creates its own.
            var converter = new BrushConverter();

            // Helper pour lire un attribut texte (vide si absent)
            string GetS(XElement e, string name) => e.Attribute(name)?.Value ?? "";

            // Helper pour parser double en forçant la culture
            double GetD(XElement e, string name) => e.Attribute(name) != null ? double.Parse(e.Attribute(name).Value, culture) : 0;
            // A missing attribute, an empty one or "none" gives null, which means no brush. A
            // colour the converter rejects falls back to black instead of failing the load.
            Brush GetB(XElement e, string name)
            {
                string val = e.Attribute(name)?.Value ?? "none";
                if (val == "none" || val.Length == 0) return null;
                // The cast assumes the converter returns a solid brush; any exception from
                // converting or casting lands in the black fallback.
                try { return (SolidColorBrush)converter.ConvertFromString(val); }
                catch { return Brushes.Black; }
            }

            // Only element nodes are visited, so comments and text directly inside the container
            // are ignored.
            foreach (var el in container.Elements())
            {
                FrameworkElement newElem = null;
                // Tag names are compared in lower case, so rect and RECT are handled the same way.
                string tagName = el.Name.LocalName.ToLower();

                // --- GROUPE ---
                if (tagName == "g")
                {
                    // 1. On vérifie d'abord si c'est un tag personnalisé connu pour forcer le type
                    string customTag = GetS(el, "custom-tag");

                    // 2. DÉTECTION TEXTBLOCK (Legacy / Compatibilité)
                    // Si ce n'est PAS explicitement un groupe, on applique les vieilles règles
                    if (customTag != "Group")
                    {
                        // A g that holds exactly a rect followed by a text, and has no custom-tag
                        // of Group, is the layout that text with a background, a rotation or a
                        // Border exports to, so it is rebuilt as one TextBlock instead of a group.
                        var children = el.Elements().ToList();
                        // Only the element order and count are checked; other g elements with
                        // those two children are also turned into a TextBlock.
                        if (children.Count == 2 && children[0].Name.LocalName.ToLower() == "rect" && children[1].Name.LocalName.ToLower() == "text")
                        {
                            var rectEl = children[0];
                            var txtEl = children[1];

                            // recréation du textblock classique
                            var tb = new TextBlock
                            {
                                Text = txtEl.Value,
                                // on met Black par défaut si null pour éviter l'invisible
                                Foreground = GetB(txtEl, "fill") ?? Brushes.Black,
                                Background = GetB(rectEl, "fill"),
                                FontSize = GetD(txtEl, "font-size") > 0 ? GetD(txtEl, "font-size") : 12,
                                FontFamily = new FontFamily("Segoe UI")
                            };

                            // gestion police
                            string fontFam = GetS(txtEl, "font-family");
                            // The font family defaults to the one set above and is replaced only
                            // when the text element names its own.
                            if (!string.IsNullOrEmpty(fontFam)) tb.FontFamily = new FontFamily(fontFam);

                            string fontWeight = GetS(txtEl, "font-weight");
                            if (fontWeight == "bold") tb.FontWeight = FontWeights.Bold;

                            string fontStyle = GetS(txtEl, "font-style");
                            if (fontStyle == "italic") tb.FontStyle = FontStyles.Italic;

                            string deco = GetS(txtEl, "text-decoration");
                            if (deco.Contains("underline")) tb.TextDecorations.Add(TextDecorations.Underline);
                            if (deco.Contains("line-through")) tb.TextDecorations.Add(TextDecorations.Strikethrough);

                            // The TextBlock keeps going through the shared code below, where the
                            // g's data-locked, rotate and translate are applied to it. Text typed
                            // with the text tool (custom-tag="Border") comes back as its Border,
                            // which takes the rect's size and background.
                            newElem = tb;
                            if (customTag == "Border") { newElem = new Border { Width = GetD(rectEl, "width"), Height = GetD(rectEl, "height"), Background = tb.Background ?? Brushes.Transparent, Child = tb }; tb.Background = null; }
                            // on ne break pas, on laisse la suite du traitement (locked/transform) s'appliquer
                        }
                        // AppendSvgForImage writes an image inside a g that carries its rotation
                        // and lock, with a border rect after it when it has a stroke; it comes
                        // back as that one image, and the g's rotate and lock apply below.
                        else if (children.Count >= 1 && children.Count <= 2 && children[0].Name.LocalName.ToLower() == "image" && (children.Count == 1 || children[1].Name.LocalName.ToLower() == "rect"))
                        {
                            var parts = LoadElements(el, culture);
                            newElem = parts[0];
                            if (parts.Count == 2 && parts[1] is Rectangle border && newElem is Rectangle img) { img.Stroke = border.Stroke; img.StrokeThickness = border.StrokeThickness; }
                        }
                    }

                    // 3. SI ce n'était pas un TextBlock caché, OU si c'était un groupe explicite
                    if (newElem == null)
                    {
                        // c'est un VRAI GROUPE (ou un groupe qu'on veut forcer)
                        var cvs = new Canvas();

                        // récupération du tag custom
                        string savedTag = el.Attribute("custom-tag")?.Value;

                        // on force le "Group" si le fichier ne dit rien
                        // cela rétablit la logique de déplacement (handles de lignes) lors du chargement
                        cvs.Tag = !string.IsNullOrEmpty(savedTag) ? savedTag : "Group";

                        // récupération ID
                        string svgId = el.Attribute("id")?.Value;
                        // The SVG id becomes the WPF Name, the same value that GetCommonAttributes
                        // writes back as id on export.
                        if (!string.IsNullOrEmpty(svgId)) cvs.Name = svgId;

                        // récupération verrouillage sur le conteneur
                        if (el.Attribute("data-locked")?.Value == "true")
                        {
                            // Locks the group itself; each child keeps its own data-locked flag,
                            // which is read when the recursion builds it.
                            BaseAdorner.SetIsLocked(cvs, true);
                        }

                        // récursion (les enfants seront eux-mêmes verrouillés si leur data-locked="true")
                        foreach (var c in LoadElements(el, culture)) cvs.Children.Add(c);

                        // cotation : data-dimension redevient le DimensionTag, et DimensionHelper refait
                        // les six enfants (lignes, flèches Polygon, texte) qu'attendent les adorners,
                        // avec le texte lu dans le fichier.
                        if (el.Attribute("data-dimension") != null)
                        {
                            var dt = System.Text.Json.JsonSerializer.Deserialize<DimensionTag>(GetS(el, "data-dimension"));
                            string label = cvs.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? "";
                            cvs.Tag = dt; cvs.Children.Clear();
                            if (dt.Type == "Angular") DimensionHelper.UpdateAngular(cvs, dt.Point1, dt.Point2, dt.OffsetPoint, 1.0, label);
                            else DimensionHelper.UpdateLinear(cvs, dt.Point1, dt.Point2, dt.OffsetPoint, dt.IsProjected, 1.0, label);
                        }

                        // on applique ici la position globale du groupe (transform="translate")
                        string transform = GetS(el, "transform");
                        // data-normalized is only read here: when it is true, the group's
                        // translate is not applied, because the children already hold their final
                        // positions.
                        bool isNormalized = (el.Attribute("data-normalized")?.Value == "true");

                        if (transform.Contains("translate"))
                        {
                            // ParseTranslate returns null when the transform has translate in it
                            // but no readable numbers, and the group then stays at its default
                            // position.
                            var offsets = ParseTranslate(transform);
                            // si normalisé, le transform est géré par les enfants (espaces locaux propres)
                            // il ne faut pas réappliquer l'offset sur le parent
                            if (offsets != null && !isNormalized)
                            {
                                Canvas.SetLeft(cvs, offsets.Item1);
                                Canvas.SetTop(cvs, offsets.Item2);
                            }
                        }

                        // A rebuilt group skips the shape code, the lock code and the rotation
                        // code below, so a rotate on a group element is not restored.
                        list.Add(cvs);
                        continue;
                    }
                }

                // --- FORMES STANDARD ---
                var stroke = GetB(el, "stroke");
                var fill = GetB(el, "fill");
                // SVG colours text with fill, so for text elements the colour is read into stroke,
                // and the text branch later uses it as the Foreground.
                if (tagName == "text") stroke = GetB(el, "fill"); // Couleur texte = fill
                DoubleCollection dash = null;
                // A dash list such as "4,2" is rewritten as "4 2" before parsing; if parsing
                // fails, the shape is drawn solid because dash stays null.
                if (GetS(el, "stroke-dasharray").Length > 0)
                {
                    try
                    {
                        string cleanDash = GetS(el, "stroke-dasharray").Replace(',', ' ');
                        dash = DoubleCollection.Parse(cleanDash);
                    }
                    catch { }
                }

                // --- LOGIQUE OPACITÉ (INDÉPENDANTE) ---
                double sOp = 1.0;
                // A missing or unreadable opacity leaves the default of 1, which means fully
                // opaque.
                if (double.TryParse(el.Attribute("stroke-opacity")?.Value, NumberStyles.Any, culture, out double so)) sOp = so;

                double fOp = 1.0;
                // Opacity is applied by rebuilding each brush with a new alpha. Example:
                // fill-opacity 0.5 gives A = (byte)(127.5) = 127, and values outside 0 to 1 wrap
                // when cast to a byte.
                if (double.TryParse(el.Attribute("fill-opacity")?.Value, NumberStyles.Any, culture, out double fo)) fOp = fo;

                // on applique l'opacité sur le trait (Si opacité = 0, le trait devient invisible mais reste cliquable)
                if (stroke is SolidColorBrush s) { var c = s.Color; c.A = (byte)(sOp * 255); stroke = new SolidColorBrush(c); }
                if (fill is SolidColorBrush f) { var c = f.Color; c.A = (byte)(fOp * 255); fill = new SolidColorBrush(c); }

                // newElem is already set only when the g branch produced a TextBlock, so every
                // other tag goes through exactly one of the branches below.
                if (newElem == null)
                {
                    if (tagName == "rect")
                    {
                        // Round joins are always used for rectangles, whatever join the file asks
                        // for.
                        var r = new Rectangle
                        {
                            Width = GetD(el, "width"),
                            Height = GetD(el, "height"),
                            Stroke = stroke,
                            StrokeThickness = GetD(el, "stroke-width"),
                            Fill = fill,
                            StrokeDashArray = dash,
                            StrokeLineJoin = PenLineJoin.Round
                        };
                        // The rect position maps directly to Canvas.Left and Canvas.Top; a
                        // translate on the same element later overwrites them.
                        Canvas.SetLeft(r, GetD(el, "x"));
                        Canvas.SetTop(r, GetD(el, "y"));
                        newElem = r;
                    }
                    else if (tagName == "line")
                    {
                        // Line endpoints stay in the Line's own coordinates and no Canvas.Left or
                        // Canvas.Top is set, which matches AppendSvgForLine writing the endpoints
                        // with the Line's position and the offset already added.
                        newElem = new Line
                        {
                            X1 = GetD(el, "x1"),
                            Y1 = GetD(el, "y1"),
                            X2 = GetD(el, "x2"),
                            Y2 = GetD(el, "y2"),
                            Stroke = stroke,
                            StrokeThickness = GetD(el, "stroke-width"),
                            StrokeStartLineCap = PenLineCap.Round,
                            StrokeEndLineCap = PenLineCap.Round,
                            StrokeDashArray = dash
                        };
                    }
                    else if (tagName == "polyline")
                    {
                        // PointCollection.Parse accepts the "x,y x,y" form that both polyline
                        // writers produce; a malformed list throws and ends the whole load.
                        var pts = PointCollection.Parse(GetS(el, "points"));

                        // on verifie si c'est un lissage
                        if (GetS(el, "raw-smooth") == "1")
                        {
                            // récupération tolérance sauvée
                            double tol = 10.0;
                            // The tolerance comes from the smooth-tolerance attribute written on
                            // export, and defaults to 10 when that attribute is missing.
                            if (double.TryParse(el.Attribute("smooth-tolerance")?.Value, NumberStyles.Any, culture, out double t)) tol = t;

                            // The raw points are smoothed again on load, so the file stores only
                            // the clicked points and never the computed curve. As the drawing tool
                            // does, they are made local to their top-left corner, where the path
                            // is placed.
                            double minX = pts.Select(p => p.X).DefaultIfEmpty().Min(), minY = pts.Select(p => p.Y).DefaultIfEmpty().Min();
                            var localPts = new PointCollection(pts.Select(p => new Point(p.X - minX, p.Y - minY)));
                            var smoothPath = GeometryProvider.ConvertPolylineToSmoothPath(localPts, tol);

                            // Clonage
                            var newPath = new Path
                            {
                                Data = smoothPath.Data,
                                Stroke = stroke,
                                StrokeThickness = GetD(el, "stroke-width"),
                                Fill = fill,
                                StrokeDashArray = dash,
                                StrokeLineJoin = PenLineJoin.Round,
                                StrokeEndLineCap = PenLineCap.Round,
                                Tag = new Tags { Kind = "SmoothPath", Points = localPts, Smoothing = tol }
                            };

                            // Example: raw points starting at (120,80) give Left = 120 and Top = 80.
                            Canvas.SetLeft(newPath, minX);
                            Canvas.SetTop(newPath, minY);

                            // The Tags (Kind SmoothPath, local points, tolerance) are what the
                            // smooth-curve adorner edits and ProcessElement writes back as raw points.
                            newElem = newPath;
                        }
                        else
                        {
                            // ligne brisée standard
                            newElem = new Polyline
                            {
                                Points = pts,
                                Stroke = stroke,
                                StrokeThickness = GetD(el, "stroke-width"),
                                Fill = fill,
                                StrokeLineJoin = PenLineJoin.Miter,
                                StrokeStartLineCap = PenLineCap.Round,
                                StrokeEndLineCap = PenLineCap.Round,
                                StrokeDashArray = dash
                            };
                        }
                    }
                    else if (tagName == "ellipse")
                    {
                        // SVG gives a centre and radii while WPF needs a box. Example: cx = 50 and
                        // rx = 20 give Width = 40 and Left = 30.
                        double rx = GetD(el, "rx");
                        double ry = GetD(el, "ry");
                        var ell = new Ellipse { Width = rx * 2, Height = ry * 2, Stroke = stroke, StrokeThickness = GetD(el, "stroke-width"), Fill = fill, StrokeDashArray = dash };
                        Canvas.SetLeft(ell, GetD(el, "cx") - rx);
                        Canvas.SetTop(ell, GetD(el, "cy") - ry);
                        newElem = ell;
                    }
                    else if (tagName == "text")
                    {
                        // recréation du textblock original
                        var tb = new TextBlock
                        {
                            Text = el.Value,
                            Foreground = stroke ?? Brushes.Black,
                            FontSize = GetD(el, "font-size") > 0 ? GetD(el, "font-size") : 12,
                            FontFamily = new FontFamily("Segoe UI")
                        };
                        // on applique le style (gras, italique, souligné)
                        string fontFam = GetS(el, "font-family");
                        // Text uses the same default size of 12 and the same bold, italic and
                        // decoration rules as the two-child g case above.
                        if (!string.IsNullOrEmpty(fontFam)) tb.FontFamily = new FontFamily(fontFam);

                        string fontWeight = GetS(el, "font-weight");
                        if (fontWeight == "bold") tb.FontWeight = FontWeights.Bold;

                        string fontStyle = GetS(el, "font-style");
                        if (fontStyle == "italic") tb.FontStyle = FontStyles.Italic;

                        string deco = GetS(el, "text-decoration");
                        if (deco.Contains("underline")) tb.TextDecorations.Add(TextDecorations.Underline);
                        if (deco.Contains("line-through")) tb.TextDecorations.Add(TextDecorations.Strikethrough);

                        // The text's x and y become its top-left corner, which matches the
                        // text-before-edge baseline that AppendSvgForText writes when there is no
                        // background and no rotation.
                        Canvas.SetLeft(tb, GetD(el, "x"));
                        Canvas.SetTop(tb, GetD(el, "y"));
                        newElem = tb;
                    }
                    else if (tagName == "path")
                    {
                        string strokeJoin = GetS(el, "stroke-linejoin");
                        string strokeCap = GetS(el, "stroke-linecap");

                        // Any join other than round or bevel becomes Miter, and any cap other than
                        // square or butt becomes Round; SVG's butt corresponds to WPF's Flat.
                        PenLineJoin joinEnum = strokeJoin == "round" ? PenLineJoin.Round : (strokeJoin == "bevel" ? PenLineJoin.Bevel : PenLineJoin.Miter);
                        PenLineCap capEnum = strokeCap == "square" ? PenLineCap.Square : (strokeCap == "butt" ? PenLineCap.Flat : PenLineCap.Round);

                        // If Geometry.Parse rejects the d string, newElem stays null and this path
                        // is silently left out, while the rest of the file still loads.
                        try
                        {
                            newElem = new Path
                            {
                                Data = Geometry.Parse(GetS(el, "d")),
                                Stroke = stroke,
                                StrokeThickness = GetD(el, "stroke-width"),
                                Fill = fill,
                                StrokeDashArray = dash,
                                StrokeEndLineCap = capEnum,
                                StrokeStartLineCap = capEnum,
                                StrokeLineJoin = joinEnum
                            };
                        }
                        catch { }
                    }
                    else if (tagName == "image")
                    {
                        // récupération du lien image (ns xlink)
                        var xlinkNs = XNamespace.Get("http://www.w3.org/1999/xlink");
                        // The image data is read from the href attribute in the XLink namespace,
                        // the same attribute that AppendSvgForImage writes.
                        string dataUri = el.Attribute(xlinkNs + "href")?.Value;

                        // A missing or unreadable data URI gives an empty ImageBrush, so the image
                        // rectangle still loads but shows no picture.
                        var bmpBrush = DataUriToImageBrush(dataUri);

                        // on crée un rectangle qui sert de support à l'image
                        var r = new Rectangle
                        {
                            Width = GetD(el, "width"),
                            Height = GetD(el, "height"),
                            // on met un trait transparent pour attraper la souris plus facilement
                            Stroke = Brushes.Transparent,
                            Fill = bmpBrush
                        };

                        // The image is rebuilt as a Rectangle filled with the image, which is the
                        // shape that ProcessElement exports as an image again.
                        Canvas.SetLeft(r, GetD(el, "x"));
                        Canvas.SetTop(r, GetD(el, "y"));
                        newElem = r;
                    }
                }

                // --- TAGS & ROTATION & LOCK ---
                if (newElem != null)
                {
                    // recupération flag verrouillé
                    if (el.Attribute("data-locked")?.Value == "true")
                    {
                        // Applies to every rebuilt element, including a TextBlock rebuilt from a
                        // g, but not to groups, which set their lock earlier.
                        BaseAdorner.SetIsLocked(newElem, true);
                    }

                    // --- recup rotation ---
                    string transform = GetS(el, "transform");
                    if (transform.Contains("rotate"))
                    {
                        // The angle is applied through GeometryHelper.ApplyRotation; a centre
                        // given in the file, as in rotate(30, 40, 50), replaces its pivot once the
                        // position is known (below).
                        double? angle = ParseSvgRotate(transform);
                        if (angle.HasValue)
                        {
                            // appliquer la rotation sur l'objet (robuste: Transform -> LayoutTransform -> Path.Data.Transform)
                            GeometryHelper.ApplyRotation(newElem, angle.Value);
                        }
                    }

                    // --- geo translate ---
                    if (transform.Contains("translate"))
                    {
                        // A translate overrides any x, y, cx or cy position set above. A rotated
                        // image's rotate sits on its g, read here when the g is rebuilt as the
                        // image.
                        var offsets = ParseTranslate(transform);
                        if (offsets != null)
                        {
                            Canvas.SetLeft(newElem, offsets.Item1);
                            Canvas.SetTop(newElem, offsets.Item2);
                        }
                    }

                    // pivot de rotate(a, cx, cy), en coordonnées du parent, ramené dans le repère de l'élément
                    var pivot = Regex.Match(transform, @"rotate\(\s*[-\d\.]+[\s,]+([-\d\.]+)[\s,]+([-\d\.]+)\s*\)");
                    if (pivot.Success && newElem.RenderTransform is RotateTransform prt)
                    {
                        double pl = Canvas.GetLeft(newElem), ptop = Canvas.GetTop(newElem);
                        prt.CenterX = double.Parse(pivot.Groups[1].Value, culture) - (double.IsNaN(pl) ? 0 : pl);
                        prt.CenterY = double.Parse(pivot.Groups[2].Value, culture) - (double.IsNaN(ptop) ? 0 : ptop);
                    }

                    list.Add(newElem);
                }
            }
            return list;
        }

        /// <summary>
        /// Expects the form written by BitmapSourceToDataUri, a header and a base64 body joined by
        /// one comma. Every failure gives an empty ImageBrush instead of an exception.
        /// </summary>
        private static ImageBrush DataUriToImageBrush(string dataUri)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dataUri)) return new ImageBrush(); // fallback vide

                // extraction base64 après "base64,"
                // format attendu: data:image/png;base64,AAAA...
                var parts = dataUri.Split(',');
                // A URI with no comma, or with more than one, is rejected; the header before the
                // comma is never checked, so any image format the decoder accepts will load.
                if (parts.Length != 2) return new ImageBrush();

                string base64 = parts[1];
                // Convert.FromBase64String throws on invalid characters, which the catch below
                // turns into an empty brush.
                byte[] bytes = Convert.FromBase64String(base64);

                using var ms = new MemoryStream(bytes);

                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes everything during EndInit, so the MemoryStream can be disposed
                // when this method returns without breaking the bitmap.
                bmp.CacheOption = BitmapCacheOption.OnLoad; // on charge tout de suite (évite lock du stream)
                bmp.StreamSource = ms;
                bmp.EndInit();
                // A frozen bitmap cannot be changed and can be used from other threads.
                if (bmp.CanFreeze) bmp.Freeze(); // pour les perfs (et pour éviter des soucis de thread UI)

                var brush = new ImageBrush(bmp)
                {
                    Stretch = Stretch.Fill,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center
                };
                return brush;
            }
            catch
            {
                // si échec, on retourne un brush vide (qui sera dessiné transparent)
                return new ImageBrush();
            }
        }

        /// <summary>
        /// extrait l'angle d'une chaine rotate(a) ou rotate(a, cx, cy)
        /// </summary>
        private static double? ParseSvgRotate(string transform)
        {
            // Returns null for an empty transform and also when no rotate(...) is found, so
            // callers apply no rotation in either case.
            if (string.IsNullOrWhiteSpace(transform)) return null;

            // Matches either one argument or three: an angle with an optional centre. A rotate
            // with exactly two arguments does not match and gives null.
            var match = System.Text.RegularExpressions.Regex.Match(
                transform,
                @"rotate\(\s*(?<a>[-\d\.]+)(?:[\s,]+(?<cx>[-\d\.]+)[\s,]+(?<cy>[-\d\.]+))?\s*\)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );

            // The angle group accepts any run of digits, dots and minus signs, so a malformed
            // value such as "1.2.3" makes double.Parse throw out to the load.
            if (!match.Success) return null;

            // recupération de l'angle (culture invariante)
            return double.Parse(match.Groups["a"].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        #endregion

        #region --- HELPERS EXPORT & IMPORT ---

        // helper racine 
        private static void ProcessElement(UIElement child, StringBuilder sb, double offsetX, double offsetY, Canvas rootCanvas)
        {
            // Only FrameworkElements carry the Tag and size data that the writers need, so other
            // UIElements produce no output.
            if (!(child is FrameworkElement fe)) return;
            if (child is TextBox) return; // ignorer zones d'édition

            var tag = fe.Tag?.ToString();
            // The same interface tags are filtered at every depth, so handles inside groups are
            // left out as well.
            if (tag == "UI" || tag == "ProfilHandle" || tag == "ProfilHitZone") return;

            // gestion groupes imbriqués
            if (fe is System.Windows.Controls.Panel innerPanel)
            {
                // Dimension groups are recognised either by a tag starting with "Cotation" or by a
                // tag object whose type is named DimensionTag. They are checked before plain
                // groups, so a dimension is never written as an ordinary group.
                if (tag != null && tag.StartsWith("Cotation") || (fe.Tag != null && fe.Tag.GetType().Name == "DimensionTag"))
                {
                    // si c'est un groupe de cotation on veut x-rayer les enfants pour éviter
                    // le décalage d'offset (le groupe calcule ses propres coordonnées globales)
                    if (innerPanel is Canvas cv)
                    {
                        // The dimension writer receives the offset itself and writes its own g
                        // translate, so its children are handled relative to that translate.
                        AppendSvgForDimension(cv, sb, offsetX, offsetY);
                        return;
                    }
                }

                // Groups tagged "Group" get custom-tag="Group" in the output, so import always
                // rebuilds them as groups and never as a TextBlock.
                if (tag == "Group" && innerPanel is Canvas g)
                {
                    AppendSvgForGroup(g, sb, offsetX, offsetY, rootCanvas);
                    return;
                }

                // Any other panel with children becomes a plain g with no custom-tag, so a panel
                // holding just a rect and a text would come back as a TextBlock on import.
                if (innerPanel.Children.Count > 0)
                {
                    // Canvas.Left and Canvas.Top read NaN when they were never set, so 0 is used
                    // in that case; the same rule appears in every writer.
                    double l = Canvas.GetLeft(innerPanel); if (double.IsNaN(l)) l = 0;
                    double t = Canvas.GetTop(innerPanel); if (double.IsNaN(t)) t = 0;
                    double nx = l + offsetX; double ny = t + offsetY;
                    // Opacity is written only when it is below 1. Unlike shape opacity, it is a
                    // group-level opacity attribute that import does not read.
                    string opacityAttr = innerPanel.Opacity < 1 ? $"opacity=\"{FormatDouble(innerPanel.Opacity)}\"" : "";
                    sb.AppendLine($"<g transform=\"translate({FormatDouble(nx)}, {FormatDouble(ny)})\" {opacityAttr}>");
                    // Children get a zero offset because the g translate already carries this
                    // panel's position plus the outer offset.
                    foreach (var c in innerPanel.Children) ProcessElement((UIElement)c, sb, 0, 0, rootCanvas);
                    sb.AppendLine("</g>");
                    return;
                }
                // si panel vide on continue vers exports classiques
            }

            // gestion polylignes
            if (fe is Path path && (path.Tag is PointCollection || path.Tag is Tags { Kind: "SmoothPath" }))
            {
                // A smooth curve (Tags of Kind SmoothPath, or a PointCollection Tag) is written as
                // its raw points. This check must stay ahead of the ordinary Path case, which
                // would otherwise catch it.
                AppendSvgForPolylinePath(path, path.Tag as PointCollection ?? ((Tags)path.Tag).Points, sb, offsetX, offsetY);
                return; // ok on a géré le path
            }

            // exports standard
            if (fe is Path p) AppendSvgForStandardPath(p, sb, offsetX, offsetY);
            else if (fe is Polyline poly) AppendSvgForPolyline(poly, sb, offsetX, offsetY);
            else if (fe is Polygon polygon) AppendSvgForPolygon(polygon, sb, offsetX, offsetY);
            else if (fe is Line ln) AppendSvgForLine(ln, sb, offsetX, offsetY);
            else if (fe is Rectangle r)
            {
                // A Rectangle filled with an ImageBrush is how images are stored on the canvas, so
                // it is written as an image and not as a rect.
                if (r.Fill is ImageBrush) AppendSvgForImage(r, sb, offsetX, offsetY);
                else AppendSvgForRectangle(r, sb, offsetX, offsetY);
            }
            else if (fe is Ellipse el) AppendSvgForEllipse(el, sb, offsetX, offsetY);
            else if (fe is TextBlock tb) AppendSvgForText(tb, sb, offsetX, offsetY, rootCanvas);
            // texte de l'outil texte : un Border qui porte position, taille, fond et rotation autour d'un TextBlock
            else if (fe is Border bd && bd.Child is TextBlock btb) AppendSvgForText(btb, sb, offsetX, offsetY, rootCanvas, bd);
        }

        // helper groupes
        private static void AppendSvgForGroup(Canvas group, StringBuilder sb, double offsetX, double offsetY, Canvas rootCanvas)
        {
            // The group's own position plus the outer offset becomes its translate. Example: Left
            // = 30 with offset -40 gives translate(-10, ...).
            double x = Canvas.GetLeft(group); if (double.IsNaN(x)) x = 0;
            double y = Canvas.GetTop(group); if (double.IsNaN(y)) y = 0;
            double absX = x + offsetX; double absY = y + offsetY;

            // The lock is written on the g, where the group branch of LoadElements reads it back
            // onto the rebuilt Canvas.
            string lockAttr = BaseAdorner.GetIsLocked(group) ? " data-locked=\"true\"" : "";
            sb.AppendLine($"  <g transform=\"translate({absX.ToString(Culture)}, {absY.ToString(Culture)})\" custom-tag=\"Group\"{lockAttr}>");

            // Children are written with a zero offset and the root canvas as the reference,
            // relative to the g translate.
            foreach (UIElement child in group.Children) ProcessElement(child, sb, 0, 0, rootCanvas);
            sb.AppendLine("  </g>");
        }

        // l'helper dimension (logique x-ray)
        private static void AppendSvgForDimension(Canvas dimCanvas, StringBuilder sb, double offsetX, double offsetY)
        {
            double x = Canvas.GetLeft(dimCanvas); if (double.IsNaN(x)) x = 0;
            double y = Canvas.GetTop(dimCanvas); if (double.IsNaN(y)) y = 0;

            // position globale du calque
            double gX = x + offsetX; double gY = y + offsetY;
            // The tag text is escaped because it is placed inside an attribute value and may
            // contain characters that XML reserves.
            string tagName = System.Security.SecurityElement.Escape(dimCanvas.Tag as string ?? "Cotation");
            // The dimension's tag is written as custom-tag, so on import it becomes a Canvas with
            // that same tag, not "Group"; a DimensionTag travels as JSON in data-dimension and is
            // read back into a DimensionTag.
            string dimAttr = dimCanvas.Tag is DimensionTag dimTag ? " data-dimension=\"" + System.Security.SecurityElement.Escape(System.Text.Json.JsonSerializer.Serialize(dimTag)) + "\"" : "";
            string lockAttr = BaseAdorner.GetIsLocked(dimCanvas) ? " data-locked=\"true\"" : "";

            // récup rotation cotation
            double parentAngle = GetGlobalRotation(dimCanvas);

            sb.AppendLine($"  <g transform=\"translate({gX.ToString(Culture)}, {gY.ToString(Culture)})\" custom-tag=\"{tagName}\"{dimAttr}{lockAttr}>");

            // trouver la référence mesure (trait le plus épais)
            var referenceLine = dimCanvas.Children.OfType<Line>().OrderByDescending(l => l.StrokeThickness).FirstOrDefault();
            // The midpoint of the thickest line, in the dimension canvas's own coordinates, is
            // used as the anchor for every label in the dimension.
            Point? measureMid = null;
            // With no Line child there is no midpoint, and text children then go through the
            // ordinary ProcessElement text export.
            if (referenceLine != null)
                measureMid = new Point((referenceLine.X1 + referenceLine.X2) / 2, (referenceLine.Y1 + referenceLine.Y2) / 2);

            foreach (UIElement dimChild in dimCanvas.Children)
            {
                if (dimChild is TextBlock childTb && measureMid != null)
                {
                    // measureMid is already in the dimension canvas's frame, the one the g
                    // translate above sets up.
                    AppendSvgForDimensionText(childTb, sb, measureMid.Value, parentAngle);
                }
                else
                {
                    // Non-text children are written with the dimension canvas as the reference for
                    // text transforms, and with a zero offset because the g translate already
                    // holds the position.
                    ProcessElement(dimChild, sb, 0, 0, dimCanvas);
                }
            }
            sb.AppendLine("  </g>");
        }

        // helper texte dans la cotation (X-ray)
        // dessine le texte de la cotation en utilisant l'angle du calque parent
        private static void AppendSvgForDimensionText(TextBlock childTb, StringBuilder sb, Point measureMid, double parentAngle)
        {
            // calcul position centre (repère du calque, que le g parent translate déjà)
            double cx = measureMid.X;
            // The label centre is the measurement midpoint, in the dimension canvas's own frame.
            double cy = measureMid.Y;

            // GetFontAttributes writes the font family, size, bold, italic and decorations in the
            // same form that the import reads back.
            string fs = GetFontAttributes(childTb);
            double op;
            // The text opacity returned here is not written; text colour is always exported as
            // opaque.
            string th = ToRgbHex(childTb.Foreground, out op);

            // fond
            // The rect is always written (fill "none" for a transparent or non-solid background),
            // so that import reads the g back as one TextBlock.
            string bH = ToRgbHex(childTb.Background, out double bOp);
            // An explicit Width or Height wins over the rendered size, and ActualWidth is used
            // only when no explicit size is set.
            double w = double.IsNaN(childTb.Width) ? childTb.ActualWidth : childTb.Width;
            double h = double.IsNaN(childTb.Height) ? childTb.ActualHeight : childTb.Height;
            // Fallback size for unrendered text: 0.6 of the font size per character and 1.5
            // font sizes tall. Example: "12.5" at size 10 gives a 24 by 15 box.
            if (w < 1 || h < 1) { w = childTb.Text.Length * (childTb.FontSize * 0.6); h = childTb.FontSize * 1.5; }
            // rectangle dessiné juste avant le texte pour le recouvrement (coin haut-gauche à l'origine locale)
            string bgRect = $"<rect x=\"0\" y=\"0\" width=\"{w.ToString(Culture)}\" height=\"{h.ToString(Culture)}\" stroke=\"none\" fill=\"{bH}\" fill-opacity=\"{bOp.ToString(Culture)}\" />";

            // précaution: si la cotation a tourné depuis que l'utilisateur l'a finie, on conserve l'angle mémorisé par texte
            double angle = GetRotationAngle(childTb) ?? parentAngle;

            // An angle stored on the label itself is preferred over the dimension's angle, so
            // labels that were turned on their own keep their own rotation. The g is translated
            // to the label's top-left, which import reads back as Left/Top.
            string transform = $"translate({(cx - w / 2).ToString(Culture)}, {(cy - h / 2).ToString(Culture)})";
            // Angles smaller than a ten-thousandth of a degree are treated as zero, so no rotate
            // is written for them; the rotation turns around the label centre.
            if (Math.Abs(angle) > 0.0001)
            {
                transform = $"rotate({angle.ToString(Culture)}, {cx.ToString(Culture)}, {cy.ToString(Culture)}) " + transform;
            }

            // The background rect is written before the text so the text is painted on top of it;
            // the text is centred on the middle of the rect.
            sb.AppendLine($"    <g transform=\"{transform}\">");
            sb.AppendLine($"      {bgRect}");
            // The text is centred horizontally and vertically on the anchor, and its content is
            // escaped so that reserved characters such as < and & stay valid XML.
            sb.AppendLine($"      <text x=\"{(w / 2).ToString(Culture)}\" y=\"{(h / 2).ToString(Culture)}\"{fs} fill=\"{th}\" text-anchor=\"middle\" dominant-baseline=\"middle\">{System.Security.SecurityElement.Escape(childTb.Text)}</text>");
            sb.AppendLine("    </g>");
        }

        // helpers export formes

        // helper spécifique pour l'outil polyline export path
        private static void AppendSvgForPolylinePath(Path path, PointCollection rawPoints, StringBuilder sb, double offsetX, double offsetY)
        {
            // Style, id and lock come from the shared helper, so the smoothed path keeps its
            // stroke, fill, dashes and lock in the file.
            var attrs = GetCommonAttributes(path, offsetX, offsetY);
            double left = Canvas.GetLeft(path); if (double.IsNaN(left)) left = 0;
            double top = Canvas.GetTop(path); if (double.IsNaN(top)) top = 0;

            // construction string points
            var pts = rawPoints.Select(pt => (pt.X + left + offsetX).ToString(Culture) + "," + (pt.Y + top + offsetY).ToString(Culture));
            // The raw points are local to the path, so its Canvas.Left and Canvas.Top are added
            // to them along with the outer offset.
            string ptsStr = string.Join(" ", pts);

            // on recupere la tolérance sauvegardée
            string tolAttr = "";
            // The tolerance comes from the Tags' Smoothing, or from a ToolTip string for a
            // PointCollection Tag.
            if (path.Tag is Tags { Smoothing: double sm }) tolAttr = " smooth-tolerance=\"" + sm.ToString(Culture) + "\"";
            else if (path.ToolTip is string tt) tolAttr = " smooth-tolerance=\"" + tt + "\"";

            // on ecrit le polyline brut avec l'info point-by-point
            sb.AppendLine($"  <polyline{attrs.Id} points=\"{ptsStr}\" raw-smooth=\"1\" {attrs.Style} {attrs.Transform}{attrs.Lock}{tolAttr} />");
        }

        // path standard
        private static void AppendSvgForStandardPath(Path path, StringBuilder sb, double offsetX, double offsetY)
        {
            // A path with no geometry produces no output at all.
            if (path.Data == null) return;
            var attrs = GetCommonAttributes(path, offsetX, offsetY);
            // The d string is written without Data.Transform, whose offset goes into the translate below.
            var data = path.Data.Clone(); data.Transform = Transform.Identity;
            string d = data.ToString(Culture);
            // Path, stream and similar geometries turn into path markup with ToString, while other
            // geometry types return their type name. In that case the geometry is flattened into
            // line segments so a d string can be written.
            if (d.StartsWith("System.Windows.Media")) d = data.GetFlattenedPathGeometry().ToString(Culture);

            // The geometry stays in local coordinates and the element's position travels as a
            // translate, unlike rects and lines, which write absolute coordinates. The offset of
            // Data.Transform, where a select-tool drag puts the move, is added to it.
            double x = Canvas.GetLeft(path); if (double.IsNaN(x)) x = 0;
            double y = Canvas.GetTop(path); if (double.IsNaN(y)) y = 0;
            double absX = x + offsetX + (path.Data.Transform?.Value.OffsetX ?? 0); double absY = y + offsetY + (path.Data.Transform?.Value.OffsetY ?? 0);
            string finalTransform = attrs.Transform;

            // A zero position writes no transform attribute at all.
            if (absX != 0 || absY != 0)
            {
                string t = $"translate({absX.ToString(Culture)}, {absY.ToString(Culture)})";
                // For a rotated path the translate goes inside the rotate attribute, before its
                // closing quote, so the rotate (absolute pivot) applies after the translate.
                finalTransform = string.IsNullOrEmpty(finalTransform) ? " transform=\"" + t + "\"" : finalTransform.Insert(finalTransform.Length - 1, " " + t);
            }
            sb.AppendLine($"  <path{attrs.Id} d=\"{d}\" {attrs.Style} {finalTransform}{attrs.Lock} />");
        }

        // export polyline classique
        private static void AppendSvgForPolyline(Polyline poly, StringBuilder sb, double offsetX, double offsetY)
        {
            // Polyline points are written in absolute form as point plus Canvas position plus
            // offset, so import rebuilds them with no Canvas.Left or Canvas.Top.
            var attrs = GetCommonAttributes(poly, offsetX, offsetY);
            double left = Canvas.GetLeft(poly); if (double.IsNaN(left)) left = 0;
            double top = Canvas.GetTop(poly); if (double.IsNaN(top)) top = 0;
            // Example: point (5,5) with Left = 100 and an offset of -90 is written as "15,...".
            var pts = poly.Points.Select(p => (p.X + left + offsetX).ToString(Culture) + "," + (p.Y + top + offsetY).ToString(Culture));
            string ptsStr = string.Join(" ", pts);
            sb.AppendLine($"  <polyline{attrs.Id} points=\"{ptsStr}\" {attrs.Style} {attrs.Transform}{attrs.Lock} />");
        }

        // export polygon → converti en path avec 'Z' pour assurer la fermeture
        private static void AppendSvgForPolygon(Polygon polygon, StringBuilder sb, double offsetX, double offsetY)
        {
            // Polygons are written as a closed path, so they come back from import as a Path, not
            // as a Polygon.
            var attrs = GetCommonAttributes(polygon);
            double left = Canvas.GetLeft(polygon); if (double.IsNaN(left)) left = 0;
            double top = Canvas.GetTop(polygon); if (double.IsNaN(top)) top = 0;

            var pts = new List<string>();
            foreach (var pt in polygon.Points)
            {
                var tp = pt;
                // The RenderTransform is applied to each point here, so the output needs no
                // transform attribute; if the transform fails, the untransformed point is used.
                try { if (polygon.RenderTransform != null) tp = polygon.RenderTransform.Transform(tp); } catch { }
                double x = tp.X + left + offsetX;
                double y = tp.Y + top + offsetY;
                pts.Add(x.ToString(Culture) + "," + y.ToString(Culture));
            }

            // A polygon with no points produces no output, which also keeps the first-point access
            // below from failing.
            if (pts.Count == 0) return;
            var sbPath = new StringBuilder();
            var first = pts[0].Split(',');
            // The formatted points are split again on their comma; invariant formatting uses a dot
            // for decimals, so each string has exactly one comma.
            sbPath.Append($"M {first[0]} {first[1]}");
            for (int i = 1; i < pts.Count; i++) { var coords = pts[i].Split(','); sbPath.Append($" L {coords[0]} {coords[1]}"); }
            // Z closes the outline back to the first point, which gives the same shape as a WPF
            // Polygon.
            sbPath.Append(" Z");

            // Only style, id and lock are written; the transform slot is left out because the
            // points are already transformed.
            sb.AppendLine($"  <path{attrs.Id} d=\"{sbPath}\" {attrs.Style} {attrs.Lock} />");
        }

        // export line simple
        private static void AppendSvgForLine(Line ln, StringBuilder sb, double offsetX, double offsetY)
        {
            var attrs = GetCommonAttributes(ln, offsetX, offsetY);
            // position absolue
            double left = Canvas.GetLeft(ln); if (double.IsNaN(left)) left = 0;
            double top = Canvas.GetTop(ln); if (double.IsNaN(top)) top = 0;
            string x1 = (ln.X1 + left + offsetX).ToString(Culture);
            // The endpoints include the Line's Canvas.Left and Canvas.Top plus the outer offset,
            // as CalculateBoundsInternal counts them when measuring.
            string y1 = (ln.Y1 + top + offsetY).ToString(Culture);
            string x2 = (ln.X2 + left + offsetX).ToString(Culture);
            string y2 = (ln.Y2 + top + offsetY).ToString(Culture);

            // pas de transform sur la balise ligne mais bien des coords absolues -> dessin local dans groupe ou global
            sb.AppendLine($"  <line{attrs.Id} x1=\"{x1}\" y1=\"{y1}\" x2=\"{x2}\" y2=\"{y2}\" {attrs.Style} stroke-linecap=\"miter\" {attrs.Transform}{attrs.Lock} />");
        }

        // export rectangle simple
        private static void AppendSvgForRectangle(Rectangle r, StringBuilder sb, double offsetX, double offsetY)
        {
            // Rectangles keep SVG's x, y, width and height form directly, matching the rect branch
            // of LoadElements.
            var attrs = GetCommonAttributes(r, offsetX, offsetY);
            double x = Canvas.GetLeft(r); if (double.IsNaN(x)) x = 0;
            double y = Canvas.GetTop(r); if (double.IsNaN(y)) y = 0;
            string absX = (x + offsetX).ToString(Culture);
            string absY = (y + offsetY).ToString(Culture);
            // The cast reads the explicit Width and Height, which are NaN when only a rendered
            // size exists; NaN is then written as the text "NaN".
            string w = ((FrameworkElement)r).Width.ToString(Culture);
            string h = ((FrameworkElement)r).Height.ToString(Culture);

            sb.AppendLine($"  <rect{attrs.Id} x=\"{absX}\" y=\"{absY}\" width=\"{w}\" height=\"{h}\" {attrs.Style} {attrs.Transform}{attrs.Lock} />");
        }

        /// <summary>
        /// Wraps the image in a g so that rotation can be applied around an absolute pivot and an
        /// optional border rect can share it.
        /// </summary>
        private static void AppendSvgForImage(Rectangle r, StringBuilder sb, double offsetX, double offsetY)
        {
            // Images whose source is not a BitmapSource, such as a drawing image, are skipped
            // entirely.
            var ib = r.Fill as ImageBrush;
            // on ne trace rien si on n'a pas de bitmap derrière
            if (ib?.ImageSource is not BitmapSource bmp) return;

            var attrs = GetCommonAttributes(r);

            // The pixels are re-encoded as PNG, so the saved file is self-contained whatever the
            // original image format was.
            string dataUri = BitmapSourceToDataUri(bmp);
            double x = Canvas.GetLeft(r); if (double.IsNaN(x)) x = 0;
            double y = Canvas.GetTop(r); if (double.IsNaN(y)) y = 0;

            // récupération rotation
            double angle = GetGlobalRotation(r);

            // attributs transformation
            var tList = new List<string>();

            // calcul pivot svg (en absolu)
            // px/py sont stockés dans le renderTransform (cf. GeometryHelper)
            if (angle != 0)
            {
                // The pivot is taken from the CenterX and CenterY of a direct RotateTransform; a
                // rotation found another way, for example inside a TransformGroup, writes no
                // rotate.
                if (r.RenderTransform is RotateTransform rt)
                {
                    // Example: Left = 100, CenterX = 50 and offset -90 give a pivot x of 60, which
                    // is the element's centre in the exported coordinates.
                    double cx = x + rt.CenterX + offsetX;
                    double cy = y + rt.CenterY + offsetY;
                    tList.Add($"rotate({angle.ToString(Culture)}, {cx.ToString(Culture)}, {cy.ToString(Culture)})");
                }
            }

            string transformStr = tList.Count > 0 ? " transform=\"" + string.Join(" ", tList) + "\"" : "";

            // Id and lock go on the wrapping g. On import this g, holding an image and perhaps
            // its border rect, becomes that image again.
            sb.AppendLine($"  <g{attrs.Id}{transformStr}{attrs.Lock}>");
            sb.AppendLine($"    <image x=\"{(x + offsetX).ToString(Culture)}\" y=\"{(y + offsetY).ToString(Culture)}\" width=\"{((FrameworkElement)r).Width.ToString(Culture)}\" height=\"{((FrameworkElement)r).Height.ToString(Culture)}\" xlink:href=\"{dataUri}\" preserveAspectRatio=\"none\" />");

            // A border rect is added only for a visible stroke; the transparent stroke that import
            // gives images is not exported.
            if (r.Stroke != null && r.Stroke != Brushes.Transparent && r.StrokeThickness > 0)
            {
                sb.AppendLine($"    <rect x=\"{(x + offsetX).ToString(Culture)}\" y=\"{(y + offsetY).ToString(Culture)}\" width=\"{((FrameworkElement)r).Width.ToString(Culture)}\" height=\"{((FrameworkElement)r).Height.ToString(Culture)}\" {attrs.Style} fill=\"none\" />");
            }
            sb.AppendLine("  </g>");
        }

        // export ellipse
        private static void AppendSvgForEllipse(Ellipse el, StringBuilder sb, double offsetX, double offsetY)
        {
            // The box is converted to SVG's centre and radius form, the reverse of the ellipse
            // branch in LoadElements.
            var attrs = GetCommonAttributes(el, offsetX, offsetY);
            double ex = Canvas.GetLeft(el); if (double.IsNaN(ex)) ex = 0;
            double ey = Canvas.GetTop(el); if (double.IsNaN(ey)) ey = 0;
            // Example: Width = 40 and Left = 30 with a zero offset give rx = 20 and cx = 50.
            double rx = ((FrameworkElement)el).Width / 2;
            double ry = ((FrameworkElement)el).Height / 2;
            double cx = ex + rx + offsetX;
            double cy = ey + ry + offsetY;

            sb.AppendLine($"  <ellipse{attrs.Id} cx=\"{cx.ToString(Culture)}\" cy=\"{cy.ToString(Culture)}\" rx=\"{rx.ToString(Culture)}\" ry=\"{ry.ToString(Culture)}\" {attrs.Style} {attrs.Transform}{attrs.Lock} />");
        }

        // export texte
        private static void AppendSvgForText(TextBlock tb, StringBuilder sb, double offsetX, double offsetY, Canvas rootCanvas, Border box = null)
        {
            // Text typed with the text tool sits in a Border (box), which carries the position,
            // size, background and rotation; the TextBlock gives the text and font.
            FrameworkElement src = box ?? (FrameworkElement)tb;
            // The common attributes give only id and lock here, because a TextBlock is not a Shape
            // and its Style falls back to no stroke and no fill.
            var attrs = GetCommonAttributes(src);
            string fontStyle = GetFontAttributes(tb);
            // The rendered size is preferred; an explicit size is used only before layout has run.
            double w = src.ActualWidth > 0 ? src.ActualWidth : src.Width;
            if (double.IsNaN(w)) w = 0;
            double h = src.ActualHeight > 0 ? src.ActualHeight : src.Height;
            if (double.IsNaN(h)) h = 0;
            // Unrendered text gets the same fallback size as dimension labels: 0.6 font sizes
            // per character and 1.5 font sizes tall.
            if (w < 1) w = tb.Text.Length * (tb.FontSize * 0.6);
            if (h < 1) h = tb.FontSize * 1.5;

            // Déterminer les bornes du TextBlock relativement au canvas racine pour obtenir le vrai centre global
            Rect bounds;
            try
            {
                // The text box is mapped into rootCanvas to find its true centre, including any
                // transform. GenerateSvgString passes null for rootCanvas, and TransformToAncestor
                // throws on null, so top-level text always takes the fallback below.
                bounds = src.TransformToAncestor(rootCanvas).TransformBounds(new Rect(0, 0, w, h));
            }
            catch
            {
                // fallback : utiliser les attached canvas left/top si la transformation échoue
                double left = Canvas.GetLeft(src);
                double top = Canvas.GetTop(src);
                // The fallback uses the Canvas position plus the offset, with NaN positions
                // treated as 0, and ignores any render transform.
                bounds = new Rect((double.IsNaN(left) ? 0 : left) + offsetX, (double.IsNaN(top) ? 0 : top) + offsetY, w, h);
            }

            // The centre of the box is the anchor for the centred text form. Example: a box at
            // (20,10) sized 60 by 20 gives a centre of (50,20).
            double cxGlob = bounds.X + bounds.Width / 2;
            double cyGlob = bounds.Y + bounds.Height / 2;
            double angle = GetGlobalRotation(src);

            // Only a solid, non-transparent background counts, the same rule as for dimension
            // labels.
            Brush bgBrush = box != null ? box.Background : tb.Background;
            bool hasBg = bgBrush is SolidColorBrush bgb && bgb.Color.A > 0;
            string bh = ToRgbHex(bgBrush, out double bop);
            // rect local de l'origine (0,0) à (w,h) : le groupe est translaté vers le coin haut-gauche
            string bg = $"<rect x=\"0\" y=\"0\" width=\"{w.ToString(Culture)}\" height=\"{h.ToString(Culture)}\" stroke=\"none\" fill=\"{bh}\" fill-opacity=\"{bop.ToString(Culture)}\" />";

            // s'il y a un background (ou un Border) on utilise translate+rotate et on fait le rendu à partir de l'origine
            if (box != null || hasBg || Math.Abs(angle) > 0.0001)
            {
                // Text with a background, a rotation or a Border is written in a g translated to
                // its top-left corner (read back as Left/Top), turned around its global centre.
                string transform = $"translate({(cxGlob - w / 2).ToString(Culture)}, {(cyGlob - h / 2).ToString(Culture)})";
                if (Math.Abs(angle) > 0.0001) transform = $"rotate({angle.ToString(Culture)}, {cxGlob.ToString(Culture)}, {cyGlob.ToString(Culture)}) " + transform;

                // This g, holding a rect (fill "none" without background) and then a text, is read
                // back by LoadElements as a single TextBlock, or as a Border around it for
                // custom-tag="Border".
                sb.AppendLine($"  <g{attrs.Id} transform=\"{transform}\"{(box != null ? " custom-tag=\"Border\"" : "")}{attrs.Lock}>");
                sb.AppendLine($"    {bg}");
                // The foreground opacity returned by ToRgbHex is discarded, so the text colour is
                // written fully opaque.
                sb.AppendLine($"    <text x=\"{(w / 2).ToString(Culture)}\" y=\"{(h / 2).ToString(Culture)}\"{fontStyle} fill=\"{ToRgbHex(tb.Foreground, out double o)}\" text-anchor=\"middle\" dominant-baseline=\"middle\">{System.Security.SecurityElement.Escape(tb.Text)}</text>");
                sb.AppendLine($"  </g>");
            }
            else
            {
                // comportement historique: attributs x,y sur le <text> (permet alignement par dominant-baseline)
                double tx = Canvas.GetLeft(tb); if (double.IsNaN(tx)) tx = 0;
                // Plain text keeps its top-left position and uses text-before-edge, so the text's
                // top sits at y, matching how import places it at Left and Top.
                double ty = Canvas.GetTop(tb); if (double.IsNaN(ty)) ty = 0;
                // Only the Canvas position plus the offset is used here, not the transformed
                // bounds computed above.
                sb.AppendLine($"  <text{attrs.Id} x=\"{(tx + offsetX).ToString(Culture)}\" y=\"{(ty + offsetY).ToString(Culture)}\"{fontStyle} fill=\"{ToRgbHex(tb.Foreground, out double o)}\" dominant-baseline=\"text-before-edge\">{System.Security.SecurityElement.Escape(tb.Text)}</text>");
            }
        }

        // helper récupération attributs communs
        private struct SvgCommonAttributes { public string Id; public string Lock; public string Style; public string Transform; }

        /// <summary>
        /// Builds the id, lock, style and rotation fragments for a shape. Each non-empty fragment
        /// starts with a space so it can be placed directly after the tag name.
        /// </summary>
        private static SvgCommonAttributes GetCommonAttributes(FrameworkElement element, double offsetX = 0, double offsetY = 0)
        {
            var attrs = new SvgCommonAttributes();

            // ID
            if (!string.IsNullOrEmpty(element.Name)) attrs.Id = $" id=\"{element.Name}\"";
            else attrs.Id = "";

            // LOCK : on vérifie l'attribut attaché
            attrs.Lock = MiniVectorDraw.BaseAdorner.GetIsLocked(element) ? " data-locked=\"true\"" : "";

            // style (stroke / fill)
            string stroke = "none"; string fill = "none";
            // Defaults describe an element that has no style of its own: width 1, no stroke, no
            // fill and full opacity.
            double sw = 1, so = 1, fo = 1;
            DoubleCollection dash = null;

            // Only Shapes carry stroke and fill; other elements, such as TextBlock, keep the
            // "none" defaults.
            if (element is Shape shape)
            {
                stroke = ToRgbHex(shape.Stroke, out so);
                fill = ToRgbHex(shape.Fill, out fo);
                sw = shape.StrokeThickness;
                dash = shape.StrokeDashArray;
            }

            string sWidth = sw.ToString(Culture);
            // Dash values are joined with commas, and import turns the commas back into spaces
            // before parsing them.
            string dashAttr = (dash != null && dash.Count > 0) ? $" stroke-dasharray=\"{string.Join(",", dash.Select(d => d.ToString(Culture)))}\"" : "";

            string opAttr = "";
            // Opacity attributes are written only when they are below 1. Example: alpha 128 gives
            // 128/255, about 0.502, for stroke-opacity.
            if (so < 1) opAttr += $" stroke-opacity=\"{so.ToString(Culture)}\"";
            if (fo < 1) opAttr += $" fill-opacity=\"{fo.ToString(Culture)}\"";

            // The join is always written as miter whatever the shape uses; the path import reads
            // it back as Miter.
            attrs.Style = $"stroke=\"{stroke}\" stroke-width=\"{sWidth}\" fill=\"{fill}\" stroke-linejoin=\"miter\" {dashAttr}{opAttr}";
            // The rotation set by GeometryHelper.ApplyRotation (a RotateTransform) is written as
            // rotate(a, cx, cy) with its pivot in file coordinates: Canvas position plus
            // RenderTransformOrigin plus the transform's centre plus the outer offset.
            attrs.Transform = "";
            if (element.RenderTransform is RotateTransform rt && Math.Abs(rt.Angle) > 0.0001)
            {
                double l = Canvas.GetLeft(element); if (double.IsNaN(l)) l = 0;
                double t = Canvas.GetTop(element); if (double.IsNaN(t)) t = 0;
                double px = l + element.RenderTransformOrigin.X * element.ActualWidth + rt.CenterX + offsetX;
                double py = t + element.RenderTransformOrigin.Y * element.ActualHeight + rt.CenterY + offsetY;
                attrs.Transform = $" transform=\"rotate({rt.Angle.ToString(Culture)}, {px.ToString(Culture)}, {py.ToString(Culture)})\"";
            }
            return attrs;
        }

        // helper pour récupérer les infos de police 
        private static string GetFontAttributes(TextBlock tb)
        {
            // Font family and size are always written, so import gets a non-zero size and does not
            // use its default of 12.
            string fontStyle = $" font-family=\"{tb.FontFamily.Source}\" font-size=\"{tb.FontSize.ToString(Culture)}\"";
            // Only exactly Bold and exactly Italic are written, which matches the two values that
            // import reads back.
            if (tb.FontWeight == FontWeights.Bold) fontStyle += " font-weight=\"bold\"";
            if (tb.FontStyle == FontStyles.Italic) fontStyle += " font-style=\"italic\"";
            string deco = "";
            if (tb.TextDecorations != null)
            {
                // The decorations are written as a space-separated list, such as "underline
                // line-through", and import searches it with Contains.
                if (tb.TextDecorations.Any(d => d.Location == TextDecorationLocation.Underline)) deco += " underline";
                if (tb.TextDecorations.Any(d => d.Location == TextDecorationLocation.Strikethrough)) deco += " line-through";
            }
            if (!string.IsNullOrEmpty(deco)) fontStyle += " text-decoration=\"" + deco.Trim() + "\"";
            return fontStyle;
        }

        #endregion

        #region --- HELPERS GÉOMÉTRIQUES ---

        /// <summary>
        /// A direct RotateTransform on RenderTransform is used first; otherwise the fuller search
        /// in GetRotationAngle runs, and 0 means no rotation was found.
        /// </summary>
        private static double GetGlobalRotation(FrameworkElement el)
        {
            if (el.RenderTransform is RotateTransform rt) return rt.Angle;
            return GetRotationAngle(el) ?? 0;
        }

        // helper interne pour générer la string sans écrire le fichier
        public static string GenerateSvgString(List<FrameworkElement> elements, Rect bounds)
        {
            // Public, so a caller can get the SVG text without writing a file, given elements and
            // bounds it computed itself.
            var sb = new StringBuilder();
            // The margin must stay in step with the anchor offset below, so that content starts
            // exactly one margin in from the top-left corner.
            double margin = 10;
            double minX = bounds.Left;
            double minY = bounds.Top;
            double contentW = bounds.Width;
            double contentH = bounds.Height;

            // A zero or negative extent is raised to 1 so the SVG never gets an empty size.
            if (contentW <= 0) contentW = 1;
            if (contentH <= 0) contentH = 1;

            // Example: bounds of 200 by 100 with a margin of 10 give a 220 by 120 document.
            double svgWidth = contentW + (margin * 2);
            double svgHeight = contentH + (margin * 2);

            // The xlink namespace is declared on the root so that image elements can use the
            // xlink:href prefix.
            sb.AppendLine($"<svg width=\"{svgWidth.ToString(Culture)}\" height=\"{svgHeight.ToString(Culture)}\" viewBox=\"0 0 {svgWidth.ToString(Culture)} {svgHeight.ToString(Culture)}\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\">");
            sb.AppendLine($"  <g transform=\"translate(0, 0)\">");

            // recalage ancre
            double anchorOffsetX = -minX + margin;
            // Moves the bounds' top-left corner to (margin, margin). Example: Left = 50 gives an
            // offset of -40, so an element at x = 50 is written at x = 10.
            double anchorOffsetY = -minY + margin;

            foreach (var child in elements)
            {
                if (child.Tag is string t && (t == "ProfilHandle" || t == "UI" || t == "ProfilHitZone")) continue;
                // rootCanvas is null at this level, which sends text through the Canvas-position
                // fallback in AppendSvgForText.
                ProcessElement(child, sb, anchorOffsetX, anchorOffsetY, null);
            }
            sb.AppendLine($"  </g>");
            sb.AppendLine($"</svg>");
            return sb.ToString();
        }

        // calcul de bornes interne (version robuste)
        internal static Rect CalculateBoundsInternal(List<FrameworkElement> elements)
        {
            // The extremes start at the opposite ends of the double range so that the first
            // measured element always sets them.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            foreach (var el in elements)
            {
                // récupération position
                double left = Canvas.GetLeft(el); if (double.IsNaN(left)) left = 0;
                double top = Canvas.GetTop(el); if (double.IsNaN(top)) top = 0;
                // The rendered size is used; an element never laid out, or a group Canvas that
                // takes no size from its children, reads 0 and gives its explicit size instead,
                // NaN when none is set.
                double w = el.ActualWidth > 0 ? el.ActualWidth : el.Width;
                double h = el.ActualHeight > 0 ? el.ActualHeight : el.Height;

                // Lines are measured by their endpoints shifted by the element's Canvas position.
                if (el is Line l)
                {
                    double lx = Math.Min(l.X1, l.X2);
                    double ly = Math.Min(l.Y1, l.Y2);
                    double lrx = Math.Max(l.X1, l.X2);
                    double lry = Math.Max(l.Y1, l.Y2);

                    minX = Math.Min(minX, left + lx);
                    maxX = Math.Max(maxX, left + lrx);
                    minY = Math.Min(minY, top + ly);
                    maxY = Math.Max(maxY, top + lry);
                }
                // support specifique polyLine
                else if (el is Polyline poly && poly.Points.Count > 0)
                {
                    // Polylines are measured by every point, not by their rendered box, so the
                    // stroke width is not included.
                    foreach (var p in poly.Points)
                    {
                        minX = Math.Min(minX, left + p.X);
                        maxX = Math.Max(maxX, left + p.X);
                        minY = Math.Min(minY, top + p.Y);
                        maxY = Math.Max(maxY, top + p.Y);
                    }
                    continue; // calcul fait, on passe au suivant
                }
                // support cotations (conteneur sans width)
                else if (el is Panel && double.IsNaN(w))
                {
                    // simulation d'une bounding box confortable si on ne peut pas la mesurer exactement
                    if (minX > left) minX = left;
                    // Panels whose width reads NaN get a fixed 100 by 100 box from their Left and
                    // Top.
                    if (maxX < left + 100) maxX = left + 100; // largeur arbitraire
                    if (minY > top) minY = top;
                    if (maxY < top + 100) maxY = top + 100; // hauteur arbitraire
                }
                else
                {
                    // si ActualWidth est NaN (composant non rendu), on recupere la valeur de Width/Height si present
                    if (double.IsNaN(w)) w = (el as FrameworkElement)?.Width ?? 0;
                    // Explicit sizes are used only when the rendered size is NaN; a NaN explicit
                    // size becomes 0.
                    if (double.IsNaN(w)) w = 0;
                    if (double.IsNaN(h)) h = (el as FrameworkElement)?.Height ?? 0;
                    if (double.IsNaN(h)) h = 0;

                    // Elements with no width or no height do not affect the bounds at all.
                    if (w > 0 && h > 0)
                    {
                        minX = Math.Min(minX, left);
                        minY = Math.Min(minY, top);
                        maxX = Math.Max(maxX, left + w);
                        maxY = Math.Max(maxY, top + h);
                    }
                }
            }
            // If nothing was measured, a default 100 by 100 box at the origin is returned.
            if (minX == double.MaxValue) return new Rect(0, 0, 100, 100);
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        // calcule un rectangle englobant (en coordonnées du canvas racine) pour tous les éléments UI
        // contenus dans le <paramref name="canvas"/>. ignore les poignées / tags UI comme ailleurs.
        // retourne null si aucun élément visible trouvé.
        private static Rect? ComputeCanvasContentBounds(Canvas canvas)
        {
            // Returns null both for a null canvas and for a canvas with no measurable visible
            // content, so callers must check HasValue.
            if (canvas == null) return null;

            Rect? total = null;

            // fonction interne récursive qui accède aux enfants de groupes (canvas)
            void CollectBounds(FrameworkElement fe)
            {
                // Uses the same filters as SaveToSvg (visibility, edit boxes and interface tags),
                // so the result covers what an export would include.
                if (fe == null) return;
                if (fe.Visibility != Visibility.Visible) return;
                if (fe is TextBox) return;

                var tag = fe.Tag?.ToString();
                if (tag == "UI" || tag == "ProfilHandle" || tag == "ProfilHitZone" || tag == "BACKGROUND") return;

                // si c'est un canvas (group)-on ne prend pas le rect du canvas; on parcourt ses enfants
                if (fe is Canvas cv)
                {
                    // A Canvas is treated as a group: its own box is not used and each child is
                    // measured in the outer canvas's coordinates.
                    foreach (var child in cv.Children)
                    {
                        if (child is FrameworkElement cfe) CollectBounds(cfe);
                    }
                    return;
                }

                // Each element is mapped into the outer canvas so that group offsets and
                // transforms are included.
                var r = GetElementBoundsRelativeToCanvas(fe, canvas);
                if (r.HasValue)
                {
                    if (!r.Value.IsEmpty)
                    {
                        // The total is the union of all boxes. Example: (0,0,10,10) joined with
                        // (20,5,10,10) gives (0,0,30,15).
                        total = total == null ? r : Rect.Union(total.Value, r.Value);
                    }
                }
            }

            foreach (UIElement o in canvas.Children)
            {
                if (o is FrameworkElement fe) CollectBounds(fe);
            }

            return total;
        }

        private static Rect? GetElementBoundsRelativeToCanvas(FrameworkElement fe, Canvas canvas)
        {
            // The visual tree transform is tried first; if it fails or gives an empty box, the
            // Canvas-position fallbacks below are used.
            if (fe == null || canvas == null) return null;

            try
            {
                // utilise la gestion de transformations wpf pour calculer l'empreinte relative
                double w = fe.ActualWidth > 0 ? fe.ActualWidth : fe.Width;
                // The rendered size is preferred, with the explicit size used before layout; NaN
                // then becomes 0.
                double h = fe.ActualHeight > 0 ? fe.ActualHeight : fe.Height;
                if (double.IsNaN(w)) w = 0;
                if (double.IsNaN(h)) h = 0;

                var rectLocal = new Rect(0, 0, w, h);
                var visual = fe as Visual;
                if (visual != null)
                {
                    // TransformToAncestor throws when the canvas is not an ancestor of the
                    // element, and the catch moves on to the fallbacks.
                    var transform = visual.TransformToAncestor(canvas);
                    var ar = transform.TransformBounds(rectLocal);
                    if (!ar.IsEmpty) return ar;
                }
            }
            catch
            {
                // ignore et tomber dans les fallback
            }

            // fallback 1: utiliser Canvas attached properties left/top
            try
            {
                // From here on positions come from the attached Canvas.Left and Canvas.Top, so
                // transforms on the element are not included.
                double left = Canvas.GetLeft(fe); if (double.IsNaN(left)) left = 0;
                double top = Canvas.GetTop(fe); if (double.IsNaN(top)) top = 0;

                // cas particuliers: lignes
                if (fe is Line ln)
                {
                    // A line's box is built from its endpoints, so a vertical line gives a box of
                    // zero width.
                    double x1 = ln.X1 + left;
                    double y1 = ln.Y1 + top;
                    double x2 = ln.X2 + left;
                    double y2 = ln.Y2 + top;
                    var minX = Math.Min(x1, x2);
                    var minY = Math.Min(y1, y2);
                    var maxX = Math.Max(x1, x2);
                    var maxY = Math.Max(y1, y2);
                    return new Rect(new Point(minX, minY), new Point(maxX, maxY));
                }

                // cas particuliers: path
                if (fe is Path path && path.Data != null)
                {
                    // Path geometry bounds are local, so the Canvas position is added to them.
                    var b = path.Data.Bounds; // data bounds (local)
                    if (!b.IsEmpty) return new Rect(b.X + left, b.Y + top, b.Width, b.Height);
                }

                if (fe is Polyline pl && pl.Points != null && pl.Points.Count > 0)
                {
                    // The extremes start at opposite infinities, so the first point always
                    // replaces them.
                    double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
                    double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
                    foreach (var p in pl.Points)
                    {
                        minX = Math.Min(minX, p.X + left);
                        minY = Math.Min(minY, p.Y + top);
                        maxX = Math.Max(maxX, p.X + left);
                        maxY = Math.Max(maxY, p.Y + top);
                    }
                    return new Rect(new Point(minX, minY), new Point(maxX, maxY));
                }

                if (fe is Polygon pg && pg.Points != null && pg.Points.Count > 0)
                {
                    double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
                    double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
                    foreach (var p in pg.Points)
                    {
                        minX = Math.Min(minX, p.X + left);
                        minY = Math.Min(minY, p.Y + top);
                        maxX = Math.Max(maxX, p.X + left);
                        maxY = Math.Max(maxY, p.Y + top);
                    }
                    return new Rect(new Point(minX, minY), new Point(maxX, maxY));
                }

                // rectangles / images / textblocks
                double width = fe.ActualWidth > 0 ? fe.ActualWidth : fe.Width;
                double height = fe.ActualHeight > 0 ? fe.ActualHeight : fe.Height;
                if (double.IsNaN(width)) width = 0;
                if (double.IsNaN(height)) height = 0;
                // An element with no size in either direction gives null, and callers skip it.
                if (width == 0 && height == 0) return null;
                return new Rect(left, top, width, height);
            }
            catch
            {
                // Any failure in the fallbacks gives null, which callers treat as nothing to
                // measure.
                return null;
            }
        }

        /// <summary>
        /// Finds a rotation angle in a fixed order: RenderTransform first, then LayoutTransform,
        /// and for paths the geometry's own transform; null means none was found.
        /// </summary>
        private static double? GetRotationAngle(FrameworkElement el)
        {
            if (el == null) return null;

            // RenderTransform is checked before LayoutTransform, so an element rotated in both
            // reports the render angle.
            var transforms = new Transform[] { el.RenderTransform, el.LayoutTransform };
            foreach (var tr in transforms)
            {
                if (tr == null) continue;
                if (tr is RotateTransform rt) return rt.Angle;
                // Inside a TransformGroup the first RotateTransform child wins and any later
                // rotations are ignored.
                if (tr is TransformGroup tg) foreach (var ch in tg.Children) if (ch is RotateTransform rt2) return rt2.Angle;
            }

            // For paths a rotation may sit on the geometry itself, which is checked only after
            // both element transforms.
            if (el is Path path && path.Data?.Transform is RotateTransform dataRt) return dataRt.Angle;
            return null;
        }

        #endregion

        #region --- HELPERS DEBUG & OUTILS ---

        private static void DebugDumpCanvasChildren(Canvas canvas)
        {
            if (canvas == null) return;

            foreach (UIElement child in canvas.Children)
            {
                if (child is FrameworkElement fe)
                {
                    double x = Canvas.GetLeft(fe);
                    double y = Canvas.GetTop(fe);
                }
            }
        }

        /// <summary>
        /// Encodes the bitmap as PNG into memory and returns a data URI whose single comma
        /// separates the header from the body, which is the shape DataUriToImageBrush splits on.
        /// </summary>
        private static string BitmapSourceToDataUri(BitmapSource bmp)
        {
            using var ms = new System.IO.MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            encoder.Save(ms);
            var bytes = ms.ToArray();
            // The base64 alphabet contains no comma, so the URI always has exactly one comma.
            return "data:image/png;base64," + Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Returns the colour as #RRGGBB and reports alpha separately as opacity from 0 to 1. Fully
        /// transparent brushes and any non-solid or null brush become "none".
        /// </summary>
        private static string ToRgbHex(Brush b, out double opacity)
        {
            opacity = 1.0;
            if (b is SolidColorBrush scb)
            {
                // Example: A = 255 gives 1.0 and A = 64 gives about 0.251.
                opacity = scb.Color.A / 255.0;
                // si a=0 alors fill="none" pour permettre interactions externes
                if (opacity == 0) return "none";
                // Each channel is written as two upper-case hex digits, so red is written as
                // #FF0000.
                return $"#{scb.Color.R:X2}{scb.Color.G:X2}{scb.Color.B:X2}";
            }
            // Gradient and image brushes also give "none" with opacity 1, so their look is not
            // kept in the file.
            return "none"; // retourne none si b est null ou autre
        }

        /// <summary>
        /// Forgiving number reader for the cleaning and transform helpers: empty, unreadable and
        /// unit-suffixed values give a number instead of an exception.
        /// </summary>
        private static double ParseDouble(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return 0;
            // Only the px unit is removed. Example: "12px" gives 12, while "12pt" fails to parse
            // and gives 0.
            val = val.Replace("px", "").Trim();
            // NumberStyles.Any also accepts grouping separators and currency symbols in the
            // invariant culture.
            if (!double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out double result)) return 0;
            return result;
        }

        /// <summary>
        /// Rounds to two decimals and drops trailing zeros. Example: 3.14159 gives "3.14" and 5.0
        /// gives "5".
        /// </summary>
        private static string FormatDouble(double val) => Math.Round(val, 2).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads the first translate(x[, y]) in a transform string and gives y = 0 when it is left
        /// out; returns null when there is no match.
        /// </summary>
        private static Tuple<double, double> ParseTranslate(string transform)
        {
            // The number pattern allows only digits, dots and minus signs, so a value written with
            // a plus sign or an exponent does not match.
            var match = Regex.Match(transform, @"translate\s*\(\s*([\d\.-]+)(?:[\s,]+([\d\.-]+))?\s*\)");
            if (match.Success)
            {
                double x = ParseDouble(match.Groups[1].Value);
                // Example: "translate(40)" gives (40, 0), and "translate(40, 25) rotate(10)" gives
                // (40, 25).
                double y = match.Groups[2].Success ? ParseDouble(match.Groups[2].Value) : 0;
                return new Tuple<double, double>(x, y);
            }
            return null;
        }

        /// <summary>
        /// One number or command letter of path data; "150-200" and ".5.5" each give two numbers.
        /// </summary>
        private const string PathTokenPattern = @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?|[A-Za-z]";

        /// <summary>
        /// Axis of the number at position index after command cmd: 'x' or 'y' for an absolute
        /// coordinate, '\0' for a relative move or an arc radius, rotation or flag. An m that
        /// opens the path gives an absolute first pair.
        /// </summary>
        private static char PathAxis(char cmd, int index, bool firstCommand)
        {
            if (char.IsLower(cmd) && !(cmd == 'm' && firstCommand && index < 2)) return '\0';
            switch (char.ToUpperInvariant(cmd))
            {
                case 'H': return 'x';
                case 'V': return 'y';
                case 'Z': return '\0';
                case 'A': return index % 7 == 5 ? 'x' : index % 7 == 6 ? 'y' : '\0';
                default: return index % 2 == 0 ? 'x' : 'y';
            }
        }

        /// <summary>
        /// Gives each absolute coordinate of the path data in order, with NaN on the other axis,
        /// so "M 150 200 l 30 40 H 300" yields (150, NaN), (NaN, 200) and (300, NaN).
        /// </summary>
        private static List<Tuple<double, double>> ExtractPointsFromPath(string d)
        {
            var points = new List<Tuple<double, double>>();
            MapPathCoordinates(d, (val, axis) =>
            {
                points.Add(axis == 'x' ? new Tuple<double, double>(val, double.NaN) : new Tuple<double, double>(double.NaN, val));
                return val;
            });
            return points;
        }

        /// <summary>
        /// Rewrites each absolute coordinate of the path data with what map gives for its value
        /// and axis ('x' or 'y'); letters, relative moves and arc parameters are kept as written.
        /// </summary>
        private static string MapPathCoordinates(string d, Func<double, char, double> map)
        {
            char cmd = '\0'; int index = 0; bool first = true;
            return Regex.Replace(d, PathTokenPattern, m =>
            {
                if (char.IsLetter(m.Value[0])) { first = cmd == '\0'; cmd = m.Value[0]; index = 0; return m.Value; }
                char axis = PathAxis(cmd, index++, first);
                if (axis == '\0') return m.Value;
                // A number joined to the one before by its sign keeps a separator.
                return (m.Value[0] == '-' || m.Value[0] == '+' ? " " : "") + FormatDouble(map(ParseDouble(m.Value), axis));
            });
        }

        #endregion
    }
}
