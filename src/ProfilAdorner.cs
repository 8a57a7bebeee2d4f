/*
 * Shows draggable handles for a profile shape made of a smoothed surface path and a bottom
 * polyline whose points are paired by index. Each index gets two thumbs. Dragging the surface
 * thumb moves the surface point and the bottom point at that index by the same offset. Dragging
 * the bottom thumb moves only the bottom point. After each drag the surface curve is rebuilt from
 * its points and arrangement is invalidated, so ArrangeOverride places every thumb at its new
 * point. While the adorned element is locked, all thumbs except the anchor handle are collapsed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public class ProfilAdorner : BaseAdorner
    {
        private readonly Path _surfacePath;
        private readonly Polyline _fondPoly;
        /// <summary>
        /// Read from the surface's Tags. Handles are built from this count and ArrangeOverride
        /// reads _ptsFond at the same indices, so the bottom line needs at least as many points as
        /// the surface.
        /// </summary>
        private readonly PointCollection _ptsSurf;
        private readonly PointCollection _ptsFond;

        private readonly List<HandleDefInternal> _handles = new List<HandleDefInternal>();

        public ProfilAdorner(FrameworkElement adornedElement, Path surface, Polyline fond, Func<Point, Point>? snapProc)
            : base(adornedElement, snapProc)
        {
            _surfacePath = surface;
            _fondPoly = fond;

            if (_surfacePath.Tag is Tags t)
            {
                _ptsSurf = t.Points;
            }
            _ptsFond = fond.Points;

            BuildHandles();
        }

        private void BuildHandles()
        {
            // Clearing both lists first lets BuildHandles run again without leaving duplicate
            // thumbs from an earlier build.
            _visualChildren.Clear();
            _handles.Clear();
            BuildAnchorHandle();

            for (int i = 0; i < _ptsSurf.Count; i++)
            {
                // The loop variable is copied so each lambda keeps its own index instead of the
                // final value of i.
                int index = i;
                var thS = CreateThumb(Cursors.SizeAll, Colors.DeepSkyBlue, i);
                thS.DragDelta += (s, e) => OnDragPoint(index, e, true);

                var thF = CreateThumb(Cursors.Hand, Colors.DeepSkyBlue, i);
                thF.DragDelta += (s, e) => OnDragPoint(index, e, false);

                _handles.Add(new HandleDefInternal { Index = i, SurfThumb = thS, FondThumb = thF });
            }
        }

        private void OnDragPoint(int index, DragDeltaEventArgs e, bool isSurface)
        {
            if (GetIsLocked(base.AdornedElement)) return;

            // A drag of (+5,-3) on surface point (10,20) with bottom point (10,60) gives (15,17)
            // and (15,57), so the vertical gap between the two lines stays the same.
            if (isSurface)
            {
                var p1 = _ptsSurf[index];
                var p2 = _ptsFond[index];
                _ptsSurf[index] = new Point(p1.X + e.HorizontalChange, p1.Y + e.VerticalChange);
                _ptsFond[index] = new Point(p2.X + e.HorizontalChange, p2.Y + e.VerticalChange);
            }
            else
            {
                var p = _ptsFond[index];
                _ptsFond[index] = new Point(p.X + e.HorizontalChange, p.Y + e.VerticalChange);
            }

            UpdateGeometry();
        }

        private void UpdateGeometry()
        {
            // The surface is smoothed with a factor of 0.5, and only the Data of the returned path
            // is kept on the existing Path element.
            _surfacePath.Data = GeometryProvider.ConvertPolylineToSmoothPath(_ptsSurf, 0.5).Data;
            _fondPoly.Points = _ptsFond;
            InvalidateArrange();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var h in _handles)
            {
                PlaceThumb(h.SurfThumb, _ptsSurf[h.Index]);
                PlaceThumb(h.FondThumb, _ptsFond[h.Index]);
            }
            // On place également le curseur d'ancrage
            if (_anchorHandle != null)
            {
                // X=0 correspond à point.X, Y=-20 décale vers le HAUT
                PlaceThumb(_anchorHandle, new Point(0, -20));
            }
            return base.ArrangeOverride(finalSize);
        }
        /// <summary>
        /// Locking is read again on every call, so thumbs follow the current lock state rather than
        /// the state at construction.
        /// </summary>
        protected override void UpdateThumbsVisibility()
        {
            bool isLocked = GetIsLocked(AdornedElement);
            foreach (UIElement child in _visualChildren)
            {
                if (child is Thumb t && t != _anchorHandle) // On ne touche JAMAIS à _anchorHandle sauf quand il est demandé
                {
                    t.Visibility = isLocked ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }
        private class HandleDefInternal
        {
            public int Index { get; set; }
            public Thumb SurfThumb { get; set; } = null!;
            public Thumb FondThumb { get; set; } = null!;
        }
    }
}
