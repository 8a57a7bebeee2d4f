/*
 * Lets the user reshape a quadratic or cubic Bézier path by dragging its end points and control
 * handles. The kind and the points come from a Tags object on the path's Tag: kind BezierCubic
 * selects a cubic with a second control point, and anything else selects a quadratic. Each drag
 * updates one point field, rebuilds the curve and its dashed guide lines, writes the points back
 * into the same Tags list and re-arranges so the thumbs and guides follow. The guide lines and all
 * thumbs are hidden together while the path is locked.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public class BezierAdorner : BaseAdorner
    {
        #region Fields

        private readonly Thumb _p1Thumb;
        private readonly Thumb _p2Thumb;
        private readonly Thumb _cp1Thumb;
        private readonly Thumb _cp2Thumb;

        private readonly Path _ghostPath;
        private readonly Path _guideLines;
        private readonly Path _adornedPath;

        private Point _p1;
        private Point _p2;
        private Point _cp1;
        private Point _cp2;
        private bool _isCubic;

        #endregion Fields

        #region Constructors

        public BezierAdorner(Path adornedElement, Func<Point, Point> snapProc) : base(adornedElement, snapProc)
        {
            _adornedPath = adornedElement;

            ReadPoints();

            _ghostPath = CreateGhostPath();

            _guideLines = new Path
            {
                Stroke = Brushes.Gray,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 2 },
                IsHitTestVisible = false
            };
            // Index 1 places the dashed guides just above the hit area inserted at 0 and below the
            // thumbs added afterwards, so they are drawn under the handles.
            _visualChildren.Insert(1, _guideLines);

            _p1Thumb = CreateThumb(Cursors.Cross, ColorStart, "Point de départ (P1)");
            _p2Thumb = CreateThumb(Cursors.Cross, ColorEnd, "Point d'arrivée (P2)");
            _cp1Thumb = CreateThumb(Cursors.Hand, ColorMid, "Poignée de contrôle 1 (CP1)");
            // The second control thumb exists only for cubics, so every later use of it is guarded
            // by the same flag.
            if (_isCubic)
            {
                _cp2Thumb = CreateThumb(Cursors.Hand, Colors.SkyBlue, "Poignée de contrôle 2 (CP2)");
            }

            _p1Thumb.DragDelta += (s, e) => HandleDrag(ref _p1, e);
            _p2Thumb.DragDelta += (s, e) => HandleDrag(ref _p2, e);
            _cp1Thumb.DragDelta += (s, e) => HandleDrag(ref _cp1, e);
            if (_isCubic)
            {
                _cp2Thumb.DragDelta += (s, e) => HandleDrag(ref _cp2, e);
            }

            UpdateGeometry();
            // OffsetElement décale les points du Tags : comme LineAdorner, l'adorner les relit après
            // chaque mise en page, puis reconstruit la courbe, ses guides et ses poignées sur la forme.
            _adornedPath.LayoutUpdated += (s, e) => { if (_adornedPath.Tag is Tags t && t.Points[0] != _p1) { ReadPoints(); UpdateGeometry(); InvalidateArrange(); } };
        }

        #endregion Constructors

        #region Methods

        private void ReadPoints()
        {
            if (_adornedPath.Tag is Tags tags)
            {
                // Points are read by position: start, end and first control, then the second
                // control only for a cubic with a fourth entry.
                _isCubic = tags.Kind == "BezierCubic";
                _p1 = tags.Points[0];
                _p2 = tags.Points[1];
                _cp1 = tags.Points[2];
                if (_isCubic && tags.Points.Count > 3)
                    _cp2 = tags.Points[3];
            }
        }

        private void HandleDrag(ref Point pt, DragDeltaEventArgs e)
        {
            if (GetIsLocked(_adornedPath)) return;

            pt.X += e.HorizontalChange;
            pt.Y += e.VerticalChange;
            // The snapped result (snapped in canvas coordinates, where the grid lies) replaces the
            // stored point, so the next delta is added to the snapped position.
            if (_snapProc != null && VisualTreeHelper.GetParent(_adornedPath) is UIElement canvas) pt = canvas.TranslatePoint(_snapProc(_adornedPath.TranslatePoint(pt, canvas)), _adornedPath);

            UpdateGeometry();
            InvalidateArrange();
        }

        private void UpdateGeometry()
        {
            var bezierGeo = new PathGeometry();
            var figure = new PathFigure { StartPoint = _p1, IsClosed = false };

            // A cubic bends through both controls, while a quadratic uses only the first control
            // and ignores the second.
            if (_isCubic)
            {
                figure.Segments.Add(new BezierSegment(_cp1, _cp2, _p2, true));
            }
            else
            {
                figure.Segments.Add(new QuadraticBezierSegment(_cp1, _p2, true));
            }

            bezierGeo.Figures.Add(figure);

            _adornedPath.Data = bezierGeo;
            _ghostPath.Data = bezierGeo.Clone();

            var lines = new PathGeometry();

            // Each guide line runs from an end point halfway toward its control; with P1 at (0,0)
            // and CP1 at (10,20), the line ends at (5,10). The second guide pairs P2 with CP2 for
            // a cubic and with CP1 for a quadratic, so a quadratic shows two guides pointing
            // toward the same control.
            Point handle1End = GetHalfwayPoint(_p1, _cp1);
            lines.Figures.Add(new PathFigure
            {
                StartPoint = _p1,
                Segments = { new LineSegment(handle1End, true) }
            });

            Point relatedControl = _isCubic ? _cp2 : _cp1;
            Point handle2End = GetHalfwayPoint(_p2, relatedControl);
            lines.Figures.Add(new PathFigure
            {
                StartPoint = _p2,
                Segments = { new LineSegment(handle2End, true) }
            });

            _guideLines.Data = lines;

            // The existing Tags list is updated in place rather than replaced, so any other holder
            // of that object sees the new points.
            if (_adornedPath.Tag is Tags tagsRef)
            {
                tagsRef.Points[0] = _p1;
                tagsRef.Points[1] = _p2;
                tagsRef.Points[2] = _cp1;
                if (_isCubic && tagsRef.Points.Count > 3) tagsRef.Points[3] = _cp2;
            }
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _ghostPath.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
            _guideLines.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));

            PlaceThumb(_p1Thumb, _p1);
            PlaceThumb(_p2Thumb, _p2);
            PlaceThumb(_cp1Thumb, _cp1);
            if (_isCubic) PlaceThumb(_cp2Thumb, _cp2);

            Point anchorPos = _adornedPath.TranslatePoint(_p1, this);
            // The lock toggle is an 18-unit square placed 25 units left of and 10 units below the
            // start point in adorner space.
            _anchorHandle.Arrange(new Rect(anchorPos.X - 25, anchorPos.Y + 10, 18, 18));

            return finalSize;
        }

        protected override void UpdateThumbsVisibility()
        {
            var vis = GetIsLocked(_adornedPath) ? Visibility.Collapsed : Visibility.Visible;
            // The guide lines share the thumbs' visibility, so a locked curve shows only the shape
            // and its lock toggle.
            _p1Thumb.Visibility = _p2Thumb.Visibility = _cp1Thumb.Visibility = _guideLines.Visibility = vis;
            if (_isCubic)
                _cp2Thumb.Visibility = vis;
        }

        private Point GetHalfwayPoint(Point start, Point target)
        {
            return new Point(start.X + (target.X - start.X) * 0.5, start.Y + (target.Y - start.Y) * 0.5);
        }

        #endregion Methods
    }
}
