/*
 * Rotates elements and finds their corners on the canvas, plus point arithmetic used for editing.
 * ApplyRotation installs a RotateTransform whose angle GetRotationAngle reads back.
 * GetRotatedElementCorners uses that angle to turn an element's box into four canvas-space
 * corners, falling back to ElementHelper.GetElementBounds when the element has no usable size. The
 * other methods are independent calculations on point sets.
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
    public static class GeometryHelper
    {
        /// <summary>
        /// Only a RotateTransform set directly as RenderTransform counts. A transform group or any
        /// other transform reports 0 degrees.
        /// </summary>
        public static double GetRotationAngle(FrameworkElement element)
        {
            if (element.RenderTransform is RotateTransform rt)
            {
                return rt.Angle;
            }
            return 0;
        }

        /// <summary>
        /// Replaces whatever RenderTransform the element had. With the origin at (0,0), the pivot
        /// is set only by CenterX and CenterY in element coordinates. A Line turns about its
        /// endpoints' midpoint; anything else turns about half its laid-out size, or half its
        /// declared size before layout, or its top-left corner when neither is known.
        /// </summary>
        public static void ApplyRotation(FrameworkElement element, double angle)
        {
            element.RenderTransformOrigin = new Point(0, 0);
            var rotation = new RotateTransform(angle);

            double w = element.ActualWidth > 0 ? element.ActualWidth : element.Width;
            double h = element.ActualHeight > 0 ? element.ActualHeight : element.Height;
            if (double.IsNaN(w)) w = 0;
            if (double.IsNaN(h)) h = 0;

            if (element is Line line)
            {
                rotation.CenterX = (line.X1 + line.X2) / 2;
                rotation.CenterY = (line.Y1 + line.Y2) / 2;
            }
            else
            {
                rotation.CenterX = w / 2;
                rotation.CenterY = h / 2;
            }
            element.RenderTransform = rotation;
        }

        /// <summary>
        /// Returns corners in the order top-left, top-right, bottom-right, bottom-left. A Canvas
        /// whose Tag text starts with "Cotation" is measured as the axis-aligned envelope of its
        /// children, with no rotation applied. Every other element's box is turned about the pivot
        /// ApplyRotation uses.
        /// </summary>
        public static Point[] GetRotatedElementCorners(FrameworkElement element)
        {
            // Groupe de cotation : enveloppe de tous les enfants
            if (element is Canvas canvas &&
                (element.Tag?.ToString().StartsWith("Cotation") ?? false))
            {
                double cLeft = Canvas.GetLeft(canvas);
                double cTop = Canvas.GetTop(canvas);
                if (double.IsNaN(cLeft)) cLeft = 0;
                if (double.IsNaN(cTop)) cTop = 0;

                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                bool validFound = false;

                foreach (UIElement child in canvas.Children)
                {
                    Rect childBounds = Rect.Empty;

                    // 1. Gestion des lignes ou formes
                    if (child is Line line)
                    {
                        double x1 = line.X1 + cLeft;
                        double y1 = line.Y1 + cTop;
                        double x2 = line.X2 + cLeft;
                        double y2 = line.Y2 + cTop;
                        childBounds = new Rect(new Point(Math.Min(x1, x2), Math.Min(y1, y2)), new Point(Math.Max(x1, x2), Math.Max(y1, y2)));
                    }
                    else if (child is Path s && s.Data is Geometry g)
                    {
                        Rect b = g.Bounds;
                        if (!b.IsEmpty)
                        {
                            // Only the group's position is added to the geometry bounds; the
                            // Path's own Canvas position is not read.
                            childBounds = new Rect(b.Left + cLeft, b.Top + cTop, b.Width, b.Height);
                        }
                    }
                    else if (child is FrameworkElement fe)
                    {
                        double cx = Canvas.GetLeft(fe);
                        if (double.IsNaN(cx)) cx = 0;
                        double cy = Canvas.GetTop(fe);
                        if (double.IsNaN(cy)) cy = 0;

                        double w = fe.ActualWidth != 0 ? fe.ActualWidth : fe.Width;
                        if (double.IsNaN(w)) w = 0;

                        double h = fe.ActualHeight != 0 ? fe.ActualHeight : fe.Height;
                        if (double.IsNaN(h)) h = 0;

                        if (w > 0 && h > 0)
                        {
                            childBounds = new Rect(cx + cLeft, cy + cTop, w, h);
                        }
                    }

                    // Mettre à jour si valide
                    if (childBounds != Rect.Empty && childBounds.Width >= 0 && childBounds.Height >= 0)
                    {
                        minX = Math.Min(minX, childBounds.Left);
                        minY = Math.Min(minY, childBounds.Top);
                        maxX = Math.Max(maxX, childBounds.Right);
                        maxY = Math.Max(maxY, childBounds.Bottom);
                        validFound = true;
                    }
                }

                if (validFound)
                {
                    return new Point[] {
            new Point(minX, minY), new Point(maxX, minY),
            new Point(maxX, maxY), new Point(minX, maxY)
        };
                }

                // Fallback dans le cas où le groupe est vide
                return new Point[] { new Point(cLeft, cTop), new Point(cLeft + 10, cTop), new Point(cLeft + 10, cTop + 10), new Point(cLeft, cTop + 10) };
            }

            double w2 = element.Width;
            if (double.IsNaN(w2) || w2 == 0)
                w2 = element.ActualWidth;

            double h2 = element.Height;
            if (double.IsNaN(h2) || h2 == 0)
                h2 = element.ActualHeight;

            double left = Canvas.GetLeft(element);
            if (double.IsNaN(left)) left = 0;

            double top = Canvas.GetTop(element);
            if (double.IsNaN(top)) top = 0;

            double angle = GetRotationAngle(element);

            // A zero or unset declared size has already fallen back to the laid-out size. If a
            // side is still not positive, both sides come from GetElementBounds, with 10 used for
            // any side that is still not positive.
            if (w2 <= 0 || h2 <= 0)
            {
                var bounds = ElementHelper.GetElementBounds(element);
                w2 = bounds.Width > 0 ? bounds.Width : 10;
                h2 = bounds.Height > 0 ? bounds.Height : 10;
            }

            // Worked example: Canvas.Left 100, Canvas.Top 50, width 40 and height 20 give center
            // (120,60). This is the same pivot ApplyRotation sets at half the size in element
            // space; a Line uses its endpoints' midpoint instead.
            Point center = element is Line rotLine
                ? new Point(left + (rotLine.X1 + rotLine.X2) / 2, top + (rotLine.Y1 + rotLine.Y2) / 2)
                : new Point(left + w2 / 2, top + h2 / 2);
            Point[] corners = {
                new Point(left, top),
                new Point(left + w2, top),
                new Point(left + w2, top + h2),
                new Point(left, top + h2)
            };

            if (angle != 0)
            {
                for (int i = 0; i < corners.Length; i++)
                {
                    corners[i] = Maths.RotatePoint(corners[i], center.X, center.Y, angle);
                }
            }
            return corners;
        }

        public static Rect GetBoundingBox(IEnumerable<Point> points)
        {
            // When the raw bounds come back with MinX above MaxX, the result is Rect.Empty rather
            // than a rectangle with negative width.
            var raw = Maths.GetRawBounds(points.Select(p => (p.X, p.Y)));
            if (raw.minX > raw.maxX) return Rect.Empty;
            return new Rect(raw.minX, raw.minY, raw.maxX - raw.minX, raw.maxY - raw.minY);
        }

        /// <summary>
        /// Mean of the given points, not the area centroid of the polygon they outline; no points
        /// gives (0,0). Example: (0,0), (4,0) and (4,2) give (8/3, 2/3).
        /// </summary>
        public static Point GetCentroid(IEnumerable<Point> points)
        {
            double sumX = 0, sumY = 0;
            int count = 0;
            foreach (var p in points)
            {
                sumX += p.X;
                sumY += p.Y;
                count++;
            }
            if (count == 0) return new Point(0, 0);
            return new Point(sumX / count, sumY / count);
        }

        /// <summary>
        /// The center stays fixed and each offset from it is multiplied. A negative factor mirrors
        /// across the center, and 1 leaves points unchanged.
        /// </summary>
        public static Point[] ScalePoints(Point[] points, double scaleX, double scaleY, Point center)
        {
            return points.Select(p => new Point(
                center.X + (p.X - center.X) * scaleX,
                center.Y + (p.Y - center.Y) * scaleY
            )).ToArray();
        }

        /// <summary>
        /// Mirrors p across the infinite line through l1 and l2, where a and b are the cosine and
        /// sine of twice the line's angle. If both deltas are under 0.000001 there is no line, and
        /// p comes back unchanged. Example: l1 (0,0) and l2 (1,1) give a 0 and b 1, so (3,1) maps
        /// to (1,3).
        /// </summary>
        public static Point ReflectPoint(Point p, Point l1, Point l2)
        {
            double dx = l2.X - l1.X;
            double dy = l2.Y - l1.Y;
            if (Math.Abs(dx) < 0.000001 && Math.Abs(dy) < 0.000001) return p;

            double a = (dx * dx - dy * dy) / (dx * dx + dy * dy);
            double b = (2 * dx * dy) / (dx * dx + dy * dy);

            double newX = a * (p.X - l1.X) + b * (p.Y - l1.Y) + l1.X;
            double newY = b * (p.X - l1.X) - a * (p.Y - l1.Y) + l1.Y;

            return new Point(newX, newY);
        }
    }
}
