/*
 * Edits a Line or a Path arrow on a canvas: two thumbs drag its endpoints, and a wide ghost path
 * laid along the shape serves as a grab area for moving the whole element through Canvas.Left and
 * Canvas.Top. Endpoint drags work in parent-canvas coordinates. They resize and reposition the
 * shape around both points and rewrite its local coordinates, into X1..Y2 for a Line or into a
 * Point[] Tag for a Path. ArrangeOverride re-reads the points from the shape on every pass, so _p1
 * and _p2 follow the shape's current state. Locking blocks both kinds of drag and hides the
 * endpoint thumbs.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw;

public class LineAdorner : BaseAdorner
{
    private readonly Thumb _startThumb;
    private readonly Thumb _endThumb;
    private readonly Path _ghostPath;
    /// <summary>
    /// Endpoints in the shape's own local coordinates, refreshed by ReadPoints and HandlePointMove.
    /// </summary>
    private Point _p1;
    private Point _p2;
    /// <summary>
    /// True between mouse-down and mouse-up on the ghost path; _lastMousePosition is kept in the
    /// parent's coordinates so each move applies only the increment since the previous event.
    /// </summary>
    private bool _isMovingElement;
    private Point _lastMousePosition;

    public LineAdorner(FrameworkElement adornedElement, Func<Point, Point> snapProc) : base(adornedElement, snapProc)
    {
        _ghostPath = CreateGhostPath();
        _ghostPath.StrokeThickness = 60;
        _ghostPath.MouseLeftButtonDown += GhostPath_MouseLeftButtonDown;
        _ghostPath.MouseLeftButtonUp += GhostPath_MouseLeftButtonUp;
        _ghostPath.MouseMove += GhostPath_MouseMove;
        _ghostPath.LostMouseCapture += (s, e) => _isMovingElement = false;

        _startThumb = CreateThumb(Cursors.Cross, ColorStart);
        _endThumb = CreateThumb(Cursors.Cross, ColorEnd);

        // Each thumb moves one endpoint while the other endpoint is passed by value as the fixed
        // end.
        _startThumb.DragDelta += (s, e) => HandlePointMove(ref _p1, e, _p2);
        _endThumb.DragDelta += (s, e) => HandlePointMove(ref _p2, e, _p1);

        if (AdornedElement is FrameworkElement fe)
        {
            // Any layout change of the shape re-arranges the adorner, keeping the thumbs on the
            // endpoints when the shape is changed elsewhere.
            fe.LayoutUpdated += (s, e) => InvalidateArrange();
        }

        ReadPoints();
        UpdateGeometry();
    }

    private void GhostPath_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (GetIsLocked(AdornedElement))
        {
            return;
        }

        // The parent supplies the coordinate space for the drag; capturing the mouse keeps move
        // and up events coming to the ghost path when the pointer leaves it.
        if (VisualTreeHelper.GetParent(AdornedElement) is UIElement root)
        {
            _isMovingElement = true;
            _lastMousePosition = e.GetPosition(root);
            _ghostPath.CaptureMouse();
            e.Handled = true;
        }
    }

    private void GhostPath_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isMovingElement)
        {
            return;
        }

        if (VisualTreeHelper.GetParent(AdornedElement) is not UIElement root)
        {
            return;
        }

        var currentPos = e.GetPosition(root);
        var delta = currentPos - _lastMousePosition;

        if (AdornedElement is FrameworkElement fe)
        {
            double left = Canvas.GetLeft(fe);
            double top = Canvas.GetTop(fe);
            // An unset Canvas.Left or Canvas.Top reads as NaN; treating it as 0 keeps the new
            // position from becoming NaN.
            if (double.IsNaN(left))
            {
                left = 0;
            }

            if (double.IsNaN(top))
            {
                top = 0;
            }

            Canvas.SetLeft(fe, left + delta.X);
            Canvas.SetTop(fe, top + delta.Y);

            _lastMousePosition = currentPos;
            InvalidateArrange();
        }
    }

    private void GhostPath_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isMovingElement)
        {
            _isMovingElement = false;
            _ghostPath.ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Reads the endpoints from X1..Y2 for a Line, or from the first two entries of a Point[] Tag
    /// for a Path; any other element keeps the previous values.
    /// </summary>
    private void ReadPoints()
    {
        if (AdornedElement is Line line)
        {
            _p1 = new Point(line.X1, line.Y1);
            _p2 = new Point(line.X2, line.Y2);
        }
        else if (AdornedElement is Path path && path.Tag is Point[] pts)
        {
            _p1 = pts[0];
            _p2 = pts[1];
        }
    }

    private void UpdateGeometry()
    {
        if (AdornedElement is Path pathObj)
        {
            // For a Path the grab area copies its geometry with a stroke at least 20 wide;
            // otherwise a straight segment between the endpoints is stroked 20 wide.
            _ghostPath.Data = pathObj.Data.Clone();
            _ghostPath.StrokeThickness = Math.Max(20, pathObj.StrokeThickness + 10);
        }
        else
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(_p1, false, false);
                ctx.LineTo(_p2, true, false);
            }
            _ghostPath.Data = geo;
            _ghostPath.StrokeThickness = 20;
        }
    }

    /// <summary>
    /// Converts both ends to parent-canvas coordinates, applies the delta and the snap to the
    /// moving end, then fits the shape to the padded bounding box of the two points. Example:
    /// stroke 2 gives pad 7; fixed (10, 50) and moving (40, 20) give Left 3, Top 13, size 44 by 44,
    /// and new local points (37, 7) and (7, 37).
    /// </summary>
    private void HandlePointMove(ref Point targetPoint, DragDeltaEventArgs e, Point fixedLocal)
    {
        if (GetIsLocked(AdornedElement))
        {
            return;
        }

        if (AdornedElement is not Shape shape)
        {
            return;
        }

        if (VisualTreeHelper.GetParent(shape) is not UIElement parentCanvas)
        {
            return;
        }

        Point fixedCanvas = shape.TranslatePoint(fixedLocal, parentCanvas);
        Point movingCanvas = shape.TranslatePoint(targetPoint, parentCanvas);
        movingCanvas.X += e.HorizontalChange;
        movingCanvas.Y += e.VerticalChange;

        if (_snapProc != null)
        {
            movingCanvas = _snapProc(movingCanvas);
        }

        double left = Math.Min(fixedCanvas.X, movingCanvas.X);
        double top = Math.Min(fixedCanvas.Y, movingCanvas.Y);
        double right = Math.Max(fixedCanvas.X, movingCanvas.X);
        double bottom = Math.Max(fixedCanvas.Y, movingCanvas.Y);

        double pad = Math.Max(1.0, shape.StrokeThickness * 3.5);
        Canvas.SetLeft(shape, left - pad);
        Canvas.SetTop(shape, top - pad);
        shape.Width = (right - left) + (pad * 2);
        shape.Height = (bottom - top) + (pad * 2);

        Point localStart;
        Point localEnd;

        // The dragged end is identified by whether targetPoint refers to the _p1 field, so the
        // moved point lands on the X1/Y1 side only when it was the first endpoint.
        if (Unsafe.AreSame(ref targetPoint, ref _p1))
        {
            localStart = new Point(movingCanvas.X - left + pad, movingCanvas.Y - top + pad);
            localEnd = new Point(fixedCanvas.X - left + pad, fixedCanvas.Y - top + pad);
        }
        else
        {
            localStart = new Point(fixedCanvas.X - left + pad, fixedCanvas.Y - top + pad);
            localEnd = new Point(movingCanvas.X - left + pad, movingCanvas.Y - top + pad);
        }

        if (shape is Line lineObj)
        {
            lineObj.X1 = localStart.X;
            lineObj.Y1 = localStart.Y;
            lineObj.X2 = localEnd.X;
            lineObj.Y2 = localEnd.Y;
        }
        else if (shape is Path p)
        {
            // The heads the path already has are kept: each head's tip (brought into the Tag's
            // frame by the geometry transform) lies on the end it marks.
            bool hasStart = false, hasEnd = false;
            if (p.Data is GeometryGroup gg)
                foreach (var head in gg.Children)
                {
                    if (head is not PathGeometry pgHead || pgHead.Figures.Count == 0) continue;
                    Point tip = gg.Transform.Transform(pgHead.Figures[0].StartPoint);
                    if ((tip - _p1).Length < (tip - _p2).Length) hasStart = true; else hasEnd = true;
                }
            p.Tag = new Point[] { localStart, localEnd };
            // The Tag keeps the new local endpoints so ReadPoints can recover them on the next
            // arrange.
            p.Data = GeometryProvider.CreateArrowGeometry(localStart, localEnd, p.StrokeThickness, hasStart, hasEnd);
        }

        _p1 = localStart;
        _p2 = localEnd;
        UpdateGeometry();
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        ReadPoints();
        UpdateGeometry();
        _ghostPath.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));

        PlaceThumb(_startThumb, _p1);
        PlaceThumb(_endThumb, _p2);

        // The anchor handle is arranged as an 18 by 18 box, 25 units left of and 10 units below
        // the position GetVisualPosition returns for _p1.
        Point canvasPos = GetVisualPosition((FrameworkElement)AdornedElement, _p1);
        _anchorHandle!.Arrange(new Rect(canvasPos.X - 25, canvasPos.Y + 10, 18, 18));

        return finalSize;
    }

    protected override void UpdateThumbsVisibility()
    {
        var vis = GetIsLocked(AdornedElement) ? Visibility.Collapsed : Visibility.Visible;
        _startThumb.Visibility = _endThumb.Visibility = vis;
    }
}
