/*
 * Copies a set of canvas elements to the clipboard as one picture in three formats. CopySelection
 * measures the elements' combined bounds and clones them into an off-screen white canvas with a 20
 * px margin. It forces layout on that canvas and hands it to CopyVisual, which renders PNG and
 * bitmap data and asks AddSvgToDataObject for SVG text. Cloning is a XAML save-and-load round
 * trip, so the copies share no element instances with the live drawing. SVG failures are silent;
 * other copy failures show a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MiniVectorDraw
{
    public static class ClipboardService
    {
        /// <summary>
        /// Nothing is copied, and the clipboard is left as it was, for null or empty input or for
        /// bounds that are empty or zero-sized, such as only hidden elements or empty canvases.
        /// </summary>
        public static void CopySelection(List<FrameworkElement> elements)
        {
            if (elements == null || elements.Count == 0) return;

            // 1. Calcul du rectangle englobant
            Rect totalBounds = CalculateRecursiveBounds(elements);

            if (totalBounds.IsEmpty || totalBounds.Width <= 0 || totalBounds.Height <= 0) return;

            // 2. Marge de sécurité
            double margin = 20.0;

            // Shifts the selection so its bounds start at the margin. Example: bounds X 100, Y 50,
            // W 200, H 80 give offsets −80 and −30 and a 240 × 120 container, so an element at
            // left 100 lands at 20.
            double offsetX = -totalBounds.X + margin;
            double offsetY = -totalBounds.Y + margin;

            // 3. Création du conteneur
            Canvas container = new Canvas
            {
                Width = totalBounds.Width + (margin * 2),
                Height = totalBounds.Height + (margin * 2),
                Background = Brushes.White // Fond blanc pour Excel/Word
            };

            // 4. Le conteneur interne qui va être décalé
            Canvas contentHolder = new Canvas();
            Canvas.SetLeft(contentHolder, offsetX);
            Canvas.SetTop(contentHolder, offsetY);

            foreach (var uiElement in elements)
            {
                if (uiElement is Image img)
                {
                    int z = Canvas.GetZIndex(img);
                    // Images with a negative Z index are skipped here and in the bounds pass, so
                    // they neither appear in the picture nor enlarge it.
                    if (z < 0) continue; // Skip background/watermark
                }

                // Clonage propre
                var clone = DeepCloneElement(uiElement);
                // A clone that fails the round trip is null, and that element is simply absent
                // from the copy.
                if (clone != null)
                {
                    // On remet le conteneur copié en taille automatique, sans fond.
                    // Comme offsetX/Y le recentre déjà, on n'a pas besoin de l'étirer.
                    if (clone is Canvas cloneC)
                    {
                        // Copied canvases lose their fixed size and background, so they paint no
                        // box over neighbouring elements. Their children still render because a
                        // Canvas does not clip by default.
                        cloneC.Width = double.NaN;  // Taille automatique
                        cloneC.Height = double.NaN; // Taille automatique
                        cloneC.Background = null;
                    }

                    // On nettoie les effets visuels (Glow) mais on garde les formes
                    clone.Effect = null;

                    // Le clone garde sa position relative (L'origine est décalée par contentHolder)
                    double l = Canvas.GetLeft(uiElement);
                    // Position is read from the source and reapplied to the clone, with an unset
                    // (NaN) Left or Top taken as 0. Each clone therefore sits at its drawing
                    // coordinates inside contentHolder.
                    if(double.IsNaN(l)) l = 0;
                    
                    double t = Canvas.GetTop(uiElement);
                    if(double.IsNaN(t)) t = 0;

                    Canvas.SetLeft(clone, l);
                    Canvas.SetTop(clone, t);

                    contentHolder.Children.Add(clone);
                }
            }

            // contentHolder has no size of its own; only its offset matters, and it moves every
            // clone at once.
            container.Children.Add(contentHolder);

            // 5. Dimensionnement forcé pour le rendu bitmap
            var size = new Size(container.Width, container.Height);
            // The container is never in a window, so layout must be forced before rendering.
            // Without it, child shapes are not arranged and the bitmap comes out blank.
            container.Measure(size);
            container.Arrange(new Rect(size));
            container.UpdateLayout();

            CopyVisual(container);
        }

        // --- GÉOMÉTRIE EXACTE ---
        private static Rect CalculateRecursiveBounds(IEnumerable<UIElement> elements)
        {
            // Rect.Empty is the identity for Union, so the first contributing box becomes the
            // total. If nothing contributes, the result stays Empty, which CopySelection rejects.
            Rect total = Rect.Empty;

            foreach (var uiEl in elements)
            {
                if (uiEl is not FrameworkElement fe) continue;
                if (fe is Image img) { int z = Canvas.GetZIndex(img); if (z < 0) continue; }
                // Hidden and collapsed elements add nothing to the bounds.
                if (fe.Visibility != Visibility.Visible) continue;

                // Si c'est un Canvas (Groupe ou Container), on utilise les bornes de ses enfants.
                // Un Canvas vide ne compte pas.
                if (fe is Canvas c)
                {
                    // Canvas avec enfants (Groupe ou Container de sélection)
                    if (c.Children.Count > 0)
                    {
                        // A canvas contributes only the union of its children's boxes, shifted by
                        // its own Left/Top. Its own Width, Height and background are ignored. An
                        // empty canvas, or one whose children contribute nothing, is skipped.
                        Rect childBounds = CalculateRecursiveBounds(c.Children.Cast<UIElement>());
                        if (!childBounds.IsEmpty)
                        {
                            double left = Canvas.GetLeft(c); if (double.IsNaN(left)) left = 0;
                            double top = Canvas.GetTop(c); if (double.IsNaN(top)) top = 0;

                            // On décale les bornes des enfants par la position du parent
                            childBounds.Offset(left, top);
                            total.Union(childBounds);
                        }
                    }
                }
                else
                {
                    // Formes directes (Rectangle, Ellipse...)
                    Rect r = GetLeafBounds(fe);
                    if (!r.IsEmpty) total.Union(r);
                }
            }
            return total;
        }

        private static Rect GetLeafBounds(FrameworkElement fe)
        {
            double left = Canvas.GetLeft(fe);
            if (double.IsNaN(left)) left = 0;
            double top = Canvas.GetTop(fe);
            if (double.IsNaN(top)) top = 0;

            // Shape bounds come from RenderedGeometry, which reflects the last layout pass. They
            // then grow by half the stroke on each side because a stroke is centred on the
            // outline. Example: a 100 × 50 rectangle with stroke 2 gives a 102 × 52 box from (−1,
            // −1) before the offset.
            if (fe is System.Windows.Shapes.Shape s && s.RenderedGeometry != null)
            {
                Rect bounds = s.RenderedGeometry.Bounds;
                if (bounds.IsEmpty) return Rect.Empty;
                double sw = s.StrokeThickness / 2.0;
                bounds.Inflate(sw, sw);

                // TransformBounds returns the axis-aligned box around the transformed box, so a
                // rotated shape gets a larger box.
                if (s.RenderTransform != null) bounds = s.RenderTransform.TransformBounds(bounds);

                bounds.Offset(left, top);
                return bounds;
            }
            else if (fe is System.Windows.Shapes.Line l)
            {
                double x1 = l.X1; double y1 = l.Y1; double x2 = l.X2; double y2 = l.Y2;
                Rect rect = new Rect(new Point(x1, y1), new Point(x2, y2));
                rect.Inflate(l.StrokeThickness / 2.0, l.StrokeThickness / 2.0);

                if (l.RenderTransform != null) rect = l.RenderTransform.TransformBounds(rect);

                if (left != 0 || top != 0) rect.Offset(left, top);
                return rect;
            }
            else
            {
                // Fallback pour les types de base
                double w = fe.ActualWidth; if (double.IsNaN(w) || w == 0) w = fe.Width;
                double h = fe.ActualHeight; if (double.IsNaN(h) || h == 0) h = fe.Height;

                // Other elements use the laid-out size, then the declared size, and finally 1 px.
                // An element never laid out and without a Width still counts as a small box at its
                // position.
                if (double.IsNaN(w) || w <= 0) w = 1;
                if (double.IsNaN(h) || h <= 0) h = 1;

                Rect r = new Rect(0, 0, w, h);
                if (fe.RenderTransform != null) r = fe.RenderTransform.TransformBounds(r);
                r.Offset(left, top);
                return r;
            }
        }

        /// <summary>
        /// Serialising to XAML and parsing it back builds a new element tree. Any exception, for
        /// example content XamlWriter cannot save, is swallowed and yields null.
        /// </summary>
        private static FrameworkElement? DeepCloneElement(FrameworkElement source)
        {
            try
            {
                string xaml = System.Windows.Markup.XamlWriter.Save(source);
                using (var sr = new StringReader(xaml))
                using (var xr = System.Xml.XmlReader.Create(sr))
                {
                    return System.Windows.Markup.XamlReader.Load(xr) as FrameworkElement;
                }
            }
            catch { return null; }
        }

        public static void CopyVisual(FrameworkElement element)
        {
            try
            {
                var dataObj = new DataObject();
                // Size falls back from the laid-out size to the declared size and then to 100 px.
                // The bitmap constructor gets a truncated integer, so 240.7 becomes 240.
                double w = element.ActualWidth;
                if (w <= 0) w = element.Width;
                double h = element.ActualHeight;
                if (h <= 0) h = element.Height;
                if (w <= 0 || double.IsNaN(w)) w = 100;
                if (h <= 0 || double.IsNaN(h)) h = 100;

                var rtb = new RenderTargetBitmap((int)w, (int)h, 96d, 96d, PixelFormats.Pbgra32);
                rtb.Render(element);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));
                using (var ms = new MemoryStream())
                {
                    encoder.Save(ms);
                    // PNG bytes go under the "PNG" format name for applications that read it; the
                    // Bitmap entry below serves those that only accept a plain bitmap.
                    dataObj.SetData("PNG", ms.ToArray());
                }
                dataObj.SetData(DataFormats.Bitmap, rtb);
                AddSvgToDataObject(element, dataObj);
                // The second argument keeps the data on the clipboard after the application exits.
                // SVG was added before this call, so all formats are published together.
                Clipboard.SetDataObject(dataObj, true);
            }
            catch (Exception ex) { MessageBox.Show("Erreur copie : " + ex.Message); }
        }

        private static void AddSvgToDataObject(FrameworkElement element, DataObject data)
        {
            // GetTempFileName creates an empty .tmp file, and the .svg path derived from it is a
            // separate file, so the finally block deletes both.
            string tmpFile = Path.GetTempFileName();
            string tempPath = Path.ChangeExtension(tmpFile, ".svg");
            try
            {
                // Si c'est un canvas, on exporte directement son contenu (rendu visuel actuel).
                if (element is Canvas cv) 
                {
                    // A canvas goes to SvgService.SaveToSvg as is. Any other element is cloned
                    // into a temporary canvas sized by its declared Width and Height, so the live
                    // element is not taken from its parent.
                    SvgService.SaveToSvg(cv, tempPath);
                }
                // Si c'est un élément simple (pas Container ou Group), on l'encapsule dans un Canvas temporaire
                else
                {
                    // On clone pour ne pas détruire le vrai parent
                    var clone = DeepCloneElement(element);
                    var temp = new Canvas { Width = element.Width, Height = element.Height, Children = { clone } };
                    SvgService.SaveToSvg(temp, tempPath);
                }

                // SVG text is offered both as plain text and as image/svg+xml only when the export
                // produced a file. Any exception skips SVG, and the PNG and bitmap formats are
                // still copied.
                if (File.Exists(tempPath))
                {
                    string svgContent = File.ReadAllText(tempPath);
                    data.SetData(DataFormats.Text, svgContent);
                    data.SetData("image/svg+xml", svgContent);
                }
            }
            catch { }
            finally
            {
                if (File.Exists(tempPath)) try { File.Delete(tempPath); } catch { }
                if (File.Exists(tmpFile)) try { File.Delete(tmpFile); } catch { }
            }
        }
    }
}
