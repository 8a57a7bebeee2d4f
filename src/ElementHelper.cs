/*
 * Copies a drawn element tree with its attached data, and measures elements on a canvas.
 * CloneElement shares one map across three walks. StripComplexData records each element's Tag,
 * image source and image brushes and clears the ones XamlWriter cannot write. RestoreComplexData
 * puts them back on the original after the XAML round trip. HydrateClone then gives them to the
 * copy, with Tag copied through CloneTag. GetElementBounds works separately, turning an element's
 * Canvas position and its shape data or size into a rectangle in canvas coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Markup;
using System.Xml;

namespace MiniVectorDraw
{
    public static class ElementHelper
    {
        /// <summary>
        /// Returns null when the input is null or when saving or loading the XAML throws. In both
        /// cases the original still gets its stripped data back, because the restore runs in the
        /// finally block.
        /// </summary>
        public static FrameworkElement? CloneElement(FrameworkElement original)
        {
            if (original == null) return null;

            // 1. Context Protection (Guardian): Save complex objects and stub them out
            var originalMap = new Dictionary<FrameworkElement, ObjectData>();
            StripComplexData(original, originalMap);

            FrameworkElement? clone = null;
            try
            {
                // 2. Fast Baseline Structural Clone (XAML round-trip)
                // Only serializes primitive values (Brushes, Geometries, Coordinates) natively serializable
                string xaml = XamlWriter.Save(original);
                using (var sr = new StringReader(xaml))
                using (var xr = XmlReader.Create(sr))
                {
                    clone = (FrameworkElement?)XamlReader.Load(xr);
                }
            }
            catch (Exception)
            {
                // Silent failure
            }
            finally
            {
                // 3. Restore original element state immediately
                RestoreComplexData(original, originalMap);
            }

            // 4. Context Re-hydration: Re-link non-serializable metadata by matching hierarchical depth pre-order visit
            if (clone != null)
            {
                // The copy ends up sharing the ImageSource objects and the saved brush copies with
                // the original, since both are given the same references from the map.
                HydrateClone(original, clone, originalMap);
            }

            return clone;
        }

        /// <summary>
        /// Holds what StripComplexData took off one element. The brush fields stay null unless the
        /// element had an ImageBrush there, so null means there is nothing to put back.
        /// </summary>
        internal struct ObjectData
        {
            public object? Tag;
            public ImageSource? ImageSource;
            public Brush? SavedFill;
            public Brush? SavedBackground;
        }

        /// <summary>
        /// Pre-order walk that visits only Panel children and ContentControl content. Elements
        /// reached any other way are not stripped and go through serialization as they are.
        /// </summary>
        internal static void StripComplexData(FrameworkElement element, Dictionary<FrameworkElement, ObjectData> map)
        {
            var data = new ObjectData
            {
                Tag = element.Tag,
                ImageSource = null,
                SavedFill = null,
                SavedBackground = null
            };

            if (element is Image img)
            {
                data.ImageSource = img.Source;
                img.Source = null;
            }

            if (element is Shape shape)
            {
                if (shape.Fill is ImageBrush imgBrush)
                {
                    // The original brush is not kept: the element later receives this copy back,
                    // so after cloning it holds a different ImageBrush instance with the same
                    // settings.
                    data.SavedFill = imgBrush.Clone();
                    shape.Fill = null;
                }
            }

            if (element is Panel panel)
            {
                if (panel.Background is ImageBrush imgBrush)
                {
                    data.SavedBackground = imgBrush.Clone();
                    panel.Background = null;
                }
            }
            else if (element is Control ctrl)
            {
                if (ctrl.Background is ImageBrush imgBrush)
                {
                    data.SavedBackground = imgBrush.Clone();
                    ctrl.Background = null;
                }
            }

            // Stub out any non-primitive Tag (Tags class cannot serialize)
            if (!IsPrimitive(element.Tag))
            {
                element.Tag = null;
            }

            map[element] = data;

            if (element is Panel p)
            {
                foreach (var child in p.Children.OfType<UIElement>())
                {
                    if (child is FrameworkElement fe)
                    {
                        StripComplexData(fe, map);
                    }
                }
            }
            else if (element is ContentControl cc && cc.Content is FrameworkElement content)
            {
                StripComplexData(content, map);
            }
        }

        /// <summary>
        /// Walks the tree in the same order as StripComplexData. An element with no map entry is
        /// left unchanged, but its children are still visited.
        /// </summary>
        internal static void RestoreComplexData(FrameworkElement element, Dictionary<FrameworkElement, ObjectData> map)
        {
            if (map.TryGetValue(element, out var data))
            {
                element.Tag = data.Tag;

                if (element is Image img)
                {
                    img.Source = data.ImageSource;
                }

                if (element is Shape shape && data.SavedFill != null)
                {
                    shape.Fill = data.SavedFill;
                }

                if (element is Panel panel && data.SavedBackground != null)
                {
                    panel.Background = data.SavedBackground;
                }
                else if (element is Control ctrl && data.SavedBackground != null)
                {
                    ctrl.Background = data.SavedBackground;
                }
            }

            if (element is Panel p)
            {
                foreach (var child in p.Children.OfType<UIElement>())
                {
                    if (child is FrameworkElement fe)
                    {
                        RestoreComplexData(fe, map);
                    }
                }
            }
            else if (element is ContentControl cc && cc.Content is FrameworkElement content)
            {
                RestoreComplexData(content, map);
            }
        }

        /// <summary>
        /// Pairs elements by position rather than identity: the nth child of an original Panel is
        /// matched with the nth child of the copied Panel. Data is looked up by the original
        /// element, then written onto its partner.
        /// </summary>
        private static void HydrateClone(FrameworkElement original, FrameworkElement clone, Dictionary<FrameworkElement, ObjectData> map)
        {
            if (map.TryGetValue(original, out var data))
            {
                // Only a non-null Tag is copied. A primitive Tag is already on the copy from the
                // XAML, and CloneTag returns it unchanged.
                if (data.Tag != null)
                {
                    clone.Tag = CloneTag(data.Tag);
                }

                if (clone is Image img && data.ImageSource != null)
                {
                    img.Source = data.ImageSource;
                }

                if (clone is Shape cloneShape && data.SavedFill != null)
                {
                    cloneShape.Fill = data.SavedFill;
                }

                if (clone is Panel panel && data.SavedBackground != null)
                {
                    panel.Background = data.SavedBackground;
                }
                else if (clone is Control ctrl && data.SavedBackground != null)
                {
                    ctrl.Background = data.SavedBackground;
                }
            }

            if (original is Panel origPanel && clone is Panel clonePanel)
            {
                // If the copy has fewer children than the original, the extra originals are
                // skipped. Pairs where either side is not a FrameworkElement are skipped too.
                for (int i = 0; i < origPanel.Children.Count; i++)
                {
                    if (i < clonePanel.Children.Count)
                    {
                        if (origPanel.Children[i] is FrameworkElement fe && clonePanel.Children[i] is FrameworkElement cfe)
                        {
                            HydrateClone(fe, cfe, map);
                        }
                    }
                }
            }
            else if (original is ContentControl origCc && clone is ContentControl cloneCc)
            {
                if (origCc.Content is FrameworkElement origContent && cloneCc.Content is FrameworkElement cloneContent)
                {
                    HydrateClone(origContent, cloneContent, map);
                }
            }
        }

        private static bool IsPrimitive(object? obj)
        {
            if (obj == null) return true;
            return obj is string || obj is int || obj is double || obj is bool;
        }

        /// <summary>
        /// Copies the Tag types it knows member by member, so edits to the copy's point lists or
        /// arrays do not reach the original. Any other non-primitive Tag becomes null on the copy.
        /// </summary>
        private static object? CloneTag(object? originalTag)
        {
            if (originalTag == null) return null;

            if (originalTag is Tags t)
            {
                // The PointCollection is rebuilt from the old points, and Point is a value type,
                // so the array copy's points are independent as well.
                return new Tags
                {
                    Kind = t.Kind,
                    Smoothing = t.Smoothing,
                    Points = t.Points != null ? new PointCollection(t.Points) : null,
                    ExtraPoints = t.ExtraPoints != null ? (Point[])t.ExtraPoints.Clone() : null,
                    OriginalUserTag = CloneTag(t.OriginalUserTag)
                };
            }

            if (originalTag is DimensionTag dt)
            {
                return new DimensionTag
                {
                    Type = dt.Type,
                    Point1 = dt.Point1,
                    Point2 = dt.Point2,
                    OffsetPoint = dt.OffsetPoint,
                    IsProjected = dt.IsProjected,
                    CustomText = dt.CustomText,
                    FixedText = dt.FixedText,
                    ShowStartLine = dt.ShowStartLine,
                    ShowEndLine = dt.ShowEndLine,
                    ShowStartArrow = dt.ShowStartArrow,
                    ShowEndArrow = dt.ShowEndArrow
                };
            }

            if (originalTag is ConcentricArcTag cat)
            {
                return new ConcentricArcTag
                {
                    Center = cat.Center,
                    RadiusX = cat.RadiusX,
                    RadiusY = cat.RadiusY,
                    StartPoint = cat.StartPoint,
                    EndPoint = cat.EndPoint,
                    IsStartArrow = cat.IsStartArrow,
                    IsEndArrow = cat.IsEndArrow
                };
            }

            if (originalTag is Point[] arr)
            {
                return arr.Clone();
            }

            if (originalTag is PointCollection pc) return new PointCollection(pc);

            if (IsPrimitive(originalTag)) return originalTag;

            return null; // Safe fallback for unknown class
        }

        /// <summary>
        /// Returns the element's box in canvas coordinates: Canvas.Left and Canvas.Top (0 when
        /// unset) plus the extent of its content, with measured sides clamped to at least 1 and the
        /// RenderTransform applied in the element's own frame. A Polyline or Polygon with no points returns Rect.Empty.
        /// </summary>
        public static Rect GetElementBounds(FrameworkElement element)
        {
            if (element == null) return new Rect(0, 0, 0, 0);

            double left = Canvas.GetLeft(element);
            if (double.IsNaN(left)) left = 0;
            double top = Canvas.GetTop(element);
            if (double.IsNaN(top)) top = 0;

            Rect bounds = Rect.Empty;

            if (element is System.Windows.Shapes.Path path)
            {
                if (path.Data != null)
                {
                    // Path geometry is in the element's own coordinates, so the Canvas position is
                    // added afterwards. Data.Bounds already includes the geometry's own Transform.
                    bounds = path.Data.Bounds;
                }
                if (!bounds.IsEmpty)
                {
                    bounds.Offset(left, top);
                }
                else
                {
                    bounds = new Rect(left, top, Math.Max(1, element.ActualWidth), Math.Max(1, element.ActualHeight));
                }
            }
            else if (element is System.Windows.Shapes.Polyline polyline)
            {
                if (polyline.Points != null && polyline.Points.Count > 0)
                {
                    double minX = double.MaxValue, minY = double.MaxValue;
                    double maxX = double.MinValue, maxY = double.MinValue;
                    foreach (var p in polyline.Points)
                    {
                        if (p.X < minX) minX = p.X;
                        if (p.Y < minY) minY = p.Y;
                        if (p.X > maxX) maxX = p.X;
                        if (p.Y > maxY) maxY = p.Y;
                    }
                    // Worked example: points (10,5) and (30,5) with Canvas.Left 100 and Canvas.Top
                    // 0 give min (10,5), width 20, and a height of 0 raised to 1, so the result is
                    // (110,5,20,1).
                    bounds = new Rect(minX, minY, Math.Max(1, maxX - minX), Math.Max(1, maxY - minY));
                    bounds.Offset(left, top);
                }
            }
            else if (element is System.Windows.Shapes.Polygon polygon)
            {
                if (polygon.Points != null && polygon.Points.Count > 0)
                {
                    double minX = double.MaxValue, minY = double.MaxValue;
                    double maxX = double.MinValue, maxY = double.MinValue;
                    foreach (var p in polygon.Points)
                    {
                        if (p.X < minX) minX = p.X;
                        if (p.Y < minY) minY = p.Y;
                        if (p.X > maxX) maxX = p.X;
                        if (p.Y > maxY) maxY = p.Y;
                    }
                    bounds = new Rect(minX, minY, Math.Max(1, maxX - minX), Math.Max(1, maxY - minY));
                    bounds.Offset(left, top);
                }
            }
            else if (element is System.Windows.Shapes.Line line)
            {
                double minX = Math.Min(line.X1, line.X2);
                double minY = Math.Min(line.Y1, line.Y2);
                double w = Math.Abs(line.X2 - line.X1);
                double h = Math.Abs(line.Y2 - line.Y1);
                // Worked example: X1 50, X2 10, and Y1 and Y2 both 0 give a box starting at (10,0)
                // with width 40 and height 1, before the Canvas offset is added.
                bounds = new Rect(minX, minY, Math.Max(1, w), Math.Max(1, h));
                bounds.Offset(left, top);
            }
            else if (element is System.Windows.Controls.Image img)
            {
                // An explicit positive Width wins over ActualWidth. If either side is still zero
                // or less, both sides are taken from the image source's size.
                double w = !double.IsNaN(img.Width) && img.Width > 0 ? img.Width : img.ActualWidth;
                double h = !double.IsNaN(img.Height) && img.Height > 0 ? img.Height : img.ActualHeight;
                if ((w <= 0 || h <= 0) && img.Source != null)
                {
                    w = img.Source.Width;
                    h = img.Source.Height;
                }
                bounds = new Rect(left, top, Math.Max(1, w), Math.Max(1, h));
            }
            else if (element is Panel p)
            {
                // Child boxes come from this same method, so they are relative to the panel and
                // include each child's own RenderTransform. Example: children (0,0,10,10) and
                // (20,5,10,10) union to (0,0,30,15), which a panel at (100,100) turns into
                // (100,100,30,15).
                Rect union = Rect.Empty;
                foreach (var child in p.Children)
                {
                    if (child is FrameworkElement fe)
                    {
                        Rect childBounds = GetElementBounds(fe);
                        if (!childBounds.IsEmpty)
                        {
                            union = union.IsEmpty ? childBounds : Rect.Union(union, childBounds);
                        }
                    }
                }
                if (union.IsEmpty)
                {
                    double w = !double.IsNaN(p.Width) && p.Width > 0 ? p.Width : p.ActualWidth;
                    double h = !double.IsNaN(p.Height) && p.Height > 0 ? p.Height : p.ActualHeight;
                    union = new Rect(0, 0, Math.Max(1, w), Math.Max(1, h));
                }
                union.Offset(left, top);
                bounds = union;
            }
            else
            {
                double w = !double.IsNaN(element.Width) && element.Width > 0 ? element.Width : element.ActualWidth;
                double h = !double.IsNaN(element.Height) && element.Height > 0 ? element.Height : element.ActualHeight;
                if (w <= 0 || h <= 0)
                {
                    if (element.DesiredSize.Width > 0) w = element.DesiredSize.Width;
                    if (element.DesiredSize.Height > 0) h = element.DesiredSize.Height;
                }
                bounds = new Rect(left, top, Math.Max(1, w), Math.Max(1, h));
            }

            if (element.RenderTransform != null && element.RenderTransform != Transform.Identity && !bounds.IsEmpty)
            {
                // TransformBounds returns the axis-aligned box around the transformed rectangle,
                // so a rotated element reports a larger box than its unrotated size. The transform
                // works in the element's own frame, so the Canvas offset is taken out first.
                bounds.Offset(-left, -top);
                bounds = element.RenderTransform.TransformBounds(bounds);
                bounds.Offset(left, top);
            }

            return bounds;
        }

        public static void NormalizeShape(FrameworkElement element) { }
    }
}
