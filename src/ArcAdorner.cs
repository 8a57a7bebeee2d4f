/*
 * Lets the user reshape an arc path by dragging three control points stored in the path's Tag. The
 * constructor reads the points, builds a wide transparent hit area and three thumbs, and wires
 * each thumb's drag to one of the three point fields. Every accepted drag rebuilds the arc
 * geometry, copies it to the hit area, writes the points back to Tag and requests a new arrange so
 * the thumbs follow the edited points.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public class ArcAdorner : BaseAdorner
    {
        private readonly Thumb _startThumb;
        private readonly Thumb _midThumb;
        private readonly Thumb _endThumb;

        private readonly Path _ghostPath;
        private readonly Path _adornedPath;

        private Point _p1;
        private Point _p2;
        private Point _p3;

        public ArcAdorner(Path adornedElement, Func<Point, Point> snapProc = null) : base(adornedElement, snapProc)
        {
            _adornedPath = adornedElement;

            ReadPoints();

            _ghostPath = CreateGhostPath();

            _startThumb = CreateThumb(Cursors.Cross, ColorStart);
            _midThumb = CreateThumb(Cursors.Cross, ColorMid);
            _endThumb = CreateThumb(Cursors.Cross, ColorEnd);

            // The field is passed by ref, so one shared handler updates whichever point its thumb
            // owns.
            _startThumb.DragDelta += (s, e) => HandlePointDrag(ref _p1, e);
            _midThumb.DragDelta += (s, e) => HandlePointDrag(ref _p2, e);
            _endThumb.DragDelta += (s, e) => HandlePointDrag(ref _p3, e);

            UpdateGeometry();
            // OffsetElement décale les points du Tag : comme LineAdorner, l'adorner les relit après
            // chaque mise en page, puis reconstruit l'arc et replace les poignées sur la forme.
            _adornedPath.LayoutUpdated += (s, e) => { if (_adornedPath.Tag is Point[] pts && pts.Length >= 3 && pts[0] != _p1) { ReadPoints(); UpdateGeometry(); InvalidateArrange(); } };
        }

        private void ReadPoints()
        {
            // Tag is expected to hold at least three points. If it holds anything else, the three
            // points stay at (0,0), and the first geometry update replaces Tag with a fresh
            // four-entry array.
            if (_adornedPath.Tag is Point[] pts && pts.Length >= 3)
            {
                _p1 = pts[0];
                _p2 = pts[1];
                _p3 = pts[2];
            }
        }

        private void HandlePointDrag(ref Point pointToUpdate, DragDeltaEventArgs e)
        {
            if (GetIsLocked(_adornedPath)) return;

            Point newPos = new Point(pointToUpdate.X + e.HorizontalChange, pointToUpdate.Y + e.VerticalChange);
            // When a snap function is supplied, it receives the raw new position and its result is
            // stored, so later deltas build on the snapped point.
            pointToUpdate = _snapProc?.Invoke(newPos) ?? newPos;

            UpdateGeometry();
            InvalidateArrange();
        }

        private void UpdateGeometry()
        {
            bool isLargeArc = false;
            bool sweepDirection = false;

            // An optional fourth entry carries the arc flags. X equal to 1 means large arc and Y
            // equal to 1 sets the sweep flag; any other value, or a missing entry, reads as false.
            if (_adornedPath.Tag is Point[] ptsWithFlags && ptsWithFlags.Length > 3)
            {
                isLargeArc = ptsWithFlags[3].X == 1;
                sweepDirection = ptsWithFlags[3].Y == 1;
            }

            Geometry arcGeo = GeometryProvider.CreateArcGeometry(
                _p1,
                _p2,
                _p3,
                isLargeArc,
                sweepDirection,
                thickness: _adornedPath.StrokeThickness);

            _adornedPath.Data = arcGeo;
            _ghostPath.Data = arcGeo.Clone();

            // Tag is always rewritten with four entries, so the flags read at the top of this
            // method survive every drag.
            _adornedPath.Tag = new Point[]
            {
                _p1,
                _p2,
                _p3,
                new Point(isLargeArc ? 1 : 0, sweepDirection ? 1 : 0)
            };
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The hit area is arranged at the adorner's origin, which coincides with the adorned
            // path, so its copy of the geometry lines up with the drawn arc.
            _ghostPath.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));

            PlaceThumb(_startThumb, _p1);
            PlaceThumb(_midThumb, _p2);
            PlaceThumb(_endThumb, _p3);

            // The lock toggle is an 18-unit square placed 25 units left of and 15 units below the
            // start point's position in adorner space.
            Point anchorPos = _adornedPath.TranslatePoint(_p1, this);
            _anchorHandle.Arrange(new Rect(anchorPos.X - 25, anchorPos.Y + 15, 18, 18));

            return finalSize;
        }

        protected override void UpdateThumbsVisibility()
        {
            var vis = GetIsLocked(_adornedPath) ? Visibility.Collapsed : Visibility.Visible;
            _startThumb.Visibility = _midThumb.Visibility = _endThumb.Visibility = vis;
        }
    }
}
