/*
 * Surrounds a rectangular element with a dashed outline, eight resize handles, and a rotate handle
 * on a short connector above the top edge. Each arrange pass maps the element's local corners,
 * edge midpoints and a point 30 units above its top into adorner space, so all of these follow the
 * element's rotation. Resize handles turn the screen drag into the element's local axes, change
 * Width and Height, and shift Canvas.Left and Top. The rotate handle sets an absolute angle from
 * the pointer and reports it through the callback, and a lock hides everything.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw;

public class PrimitiveAdorner : BaseAdorner
{
    private Thumb _topLeft, _top, _topRight;
    private Thumb _left, _right;
    private Thumb _bottomLeft, _bottom, _bottomRight;
    
    private Thumb _rotateHandle;
    private Line _rotateConnector;

    private Path _borderPath;
    /// <summary>
    /// Receives the new angle in degrees after every rotate step; it may be null.
    /// </summary>
    private Action<double>? _onRotationChanged;

    public PrimitiveAdorner(UIElement adornedElement, Func<Point, Point>? snapProc, Action<double>? onRotationChanged) : base(adornedElement, snapProc)
    {
        _onRotationChanged = onRotationChanged;
        BuildVisuals();
        
        if (AdornedElement is FrameworkElement fe)
        {
            // Re-arranging on each layout pass keeps the handles on the element when it moves or
            // resizes elsewhere.
            fe.LayoutUpdated += (s, e) => InvalidateArrange();
        }
        
        // This must follow BuildVisuals, which creates the thumbs it touches.
        UpdateThumbsVisibility();
        UpdateCursorState();
    }

    private void BuildVisuals()
    {
        // A single closed figure whose points are replaced on every arrange.
        var geom = new PathGeometry { Figures = { new PathFigure { IsClosed = true } } };
        _borderPath = new Path
        {
            Stroke = new SolidColorBrush(ColorHandle),
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 4, 4 },
            Data = geom
        };
        
        _visualChildren.Add(_borderPath);
        em = _borderPath;
        UpdateCursorState();
        
        _rotateConnector = new Line
        {
            Stroke = Brushes.Gray,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 2, 2 }
        };
        _visualChildren.Add(_rotateConnector);

        _topLeft = CreateThumb(Cursors.SizeNWSE, ColorHandle);
        _top = CreateThumb(Cursors.SizeNS, ColorHandle);
        _topRight = CreateThumb(Cursors.SizeNESW, ColorHandle);
        _left = CreateThumb(Cursors.SizeWE, ColorHandle);
        _right = CreateThumb(Cursors.SizeWE, ColorHandle);
        _bottomLeft = CreateThumb(Cursors.SizeNESW, ColorHandle);
        _bottom = CreateThumb(Cursors.SizeNS, ColorHandle);
        _bottomRight = CreateThumb(Cursors.SizeNWSE, ColorHandle);
        _rotateHandle = CreateThumb(Cursors.Hand, ColorRotate);

        // The two numbers say which edges a handle moves: -1 is the left or top edge, 1 the right
        // or bottom, and 0 leaves that axis alone.
        _topLeft.DragDelta += (s, e) => HandleResize(e, -1, -1);
        _top.DragDelta += (s, e) => HandleResize(e, 0, -1);
        _topRight.DragDelta += (s, e) => HandleResize(e, 1, -1);
        _left.DragDelta += (s, e) => HandleResize(e, -1, 0);
        _right.DragDelta += (s, e) => HandleResize(e, 1, 0);
        _bottomLeft.DragDelta += (s, e) => HandleResize(e, -1, 1);
        _bottom.DragDelta += (s, e) => HandleResize(e, 0, 1);
        _bottomRight.DragDelta += (s, e) => HandleResize(e, 1, 1);

        _rotateHandle.DragDelta += HandleRotate;
    }

    private void HandleRotate(object sender, DragDeltaEventArgs e)
    {
        if (BaseAdorner.GetIsLocked(AdornedElement)) return;

        var fe = (FrameworkElement)AdornedElement;
        
        // The centre is taken through TranslatePoint, so it stays correct for a moved or rotated
        // element.
        var centralPoint = fe.TranslatePoint(new Point(fe.ActualWidth / 2, fe.ActualHeight / 2), this);
        // The pointer position is used instead of the drag delta, so the angle is absolute and
        // does not drift over many small steps.
        var mousePos = Mouse.GetPosition(this);
        
        var angleRad = Math.Atan2(mousePos.Y - centralPoint.Y, mousePos.X - centralPoint.X);
        // Atan2 gives 0 with the pointer to the right of the centre, and adding 90 makes 0 mean
        // straight above because Y grows downward: a pointer above gives -90 + 90 = 0, and one to
        // the right gives 90.
        var angleDeg = angleRad * 180.0 / Math.PI + 90;

        // An existing RotateTransform is updated in place; any other transform is passed to
        // GeometryHelper.ApplyRotation.
        if (fe.RenderTransform is RotateTransform rt)
        {
            rt.Angle = angleDeg;
        }
        else
        {
            GeometryHelper.ApplyRotation(fe, angleDeg);
        }
        
        _onRotationChanged?.Invoke(angleDeg);
        InvalidateArrange();
    }

    private void HandleResize(DragDeltaEventArgs e, double dirX, double dirY)
    {
        if (AdornedElement is not FrameworkElement fe) return;
        
        double angle = GeometryHelper.GetRotationAngle(fe) * (Math.PI / 180.0);
        
        // Rotates the screen delta by minus the element's angle into its local axes; e.g. at 90°,
        // dragging 10 to the right gives localDx 0 and localDy -10, so the bottom handle shrinks
        // the height by 10.
        double localDx = e.HorizontalChange * Math.Cos(angle) + e.VerticalChange * Math.Sin(angle);
        double localDy = -e.HorizontalChange * Math.Sin(angle) + e.VerticalChange * Math.Cos(angle);

        // A NaN Width or Height means auto size, so the laid-out size is used; a zero or negative
        // size starts from 10.
        double currentWidth = !double.IsNaN(fe.Width) ? fe.Width : fe.ActualWidth;
        double currentHeight = !double.IsNaN(fe.Height) ? fe.Height : fe.ActualHeight;
        
        if(currentWidth <= 0) currentWidth = 10;
        if(currentHeight <= 0) currentHeight = 10;

        // Neither side goes below 10, and deltaW and deltaH are the change actually applied after
        // that clamp.
        double newWidth = Math.Max(10, currentWidth + (localDx * dirX));
        double newHeight = Math.Max(10, currentHeight + (localDy * dirY));

        double deltaW = newWidth - currentWidth;
        double deltaH = newHeight - currentHeight;

        fe.Width = newWidth;
        fe.Height = newHeight;

        // A left or top handle moves the Canvas position by the whole size change, rotated back to
        // screen axes, so the opposite edge stays put; e.g. unrotated, with the left handle taking
        // the width from 50 to 30, deltaW is -20 and Canvas.Left gains +20.
        double localShiftX = dirX < 0 ? -deltaW : 0;
        double localShiftY = dirY < 0 ? -deltaH : 0;

        double screenShiftX = localShiftX * Math.Cos(angle) - localShiftY * Math.Sin(angle);
        double screenShiftY = localShiftX * Math.Sin(angle) + localShiftY * Math.Cos(angle);

        double left = Canvas.GetLeft(fe);
        double top = Canvas.GetTop(fe);
        
        // An unset Canvas position reads as NaN and is treated as 0.
        if (double.IsNaN(left)) left = 0;
        if (double.IsNaN(top)) top = 0;

        Canvas.SetLeft(fe, left + screenShiftX);
        Canvas.SetTop(fe, top + screenShiftY);
        
        InvalidateArrange();
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        void Place(Thumb t, Point p) => t.Arrange(new Rect(p.X - t.Width / 2, p.Y - t.Height / 2, t.Width, t.Height));
        
        var elt = (FrameworkElement)AdornedElement;
        Point GetScreen(double x, double y) => elt.TranslatePoint(new Point(x, y), this);

        double w = elt.ActualWidth;
        double h = elt.ActualHeight;
        
        var pTL = GetScreen(0, 0);
        var pTR = GetScreen(w, 0);
        var pBL = GetScreen(0, h);
        var pBR = GetScreen(w, h);
        var pTopC = GetScreen(w / 2, 0);
        var pBottomC = GetScreen(w / 2, h);
        var pLeftC = GetScreen(0, h / 2);
        var pRightC = GetScreen(w, h / 2);
        
        // The point is 30 units above the top centre in local coordinates, so the rotate handle
        // turns with the element.
        var pRot = GetScreen(w / 2, -30);

        // Only three corners are added as segments; the figure's IsClosed draws the fourth side
        // back to the top left.
        if (_borderPath.Data is PathGeometry pg)
        {
            var fig = pg.Figures[0];
            fig.StartPoint = pTL;
            fig.Segments.Clear();
            fig.Segments.Add(new LineSegment(pTR, true));
            fig.Segments.Add(new LineSegment(pBR, true));
            fig.Segments.Add(new LineSegment(pBL, true));
        }
        _borderPath.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));

        _rotateConnector.X1 = pTopC.X;
        _rotateConnector.Y1 = pTopC.Y;
        _rotateConnector.X2 = pRot.X;
        _rotateConnector.Y2 = pRot.Y;
        _rotateConnector.Arrange(new Rect(0,0, finalSize.Width, finalSize.Height));

        Place(_topLeft, pTL); Place(_top, pTopC); Place(_topRight, pTR);
        Place(_left, pLeftC); Place(_right, pRightC);
        Place(_bottomLeft, pBL); Place(_bottom, pBottomC); Place(_bottomRight, pBR);
        
        Place(_rotateHandle, pRot);
        
        // Anchor handle (bottom left)
        _anchorHandle.Arrange(new Rect(pBL.X - 25, pBL.Y + 5, 18, 18));

        return finalSize;
    }

    protected override void UpdateThumbsVisibility()
    {
        bool locked = BaseAdorner.GetIsLocked(AdornedElement);
        var visibility = locked ? Visibility.Collapsed : Visibility.Visible;

        // Locking hides the outline and connector along with every handle.
        _topLeft.Visibility = _top.Visibility = _topRight.Visibility =
        _left.Visibility = _right.Visibility =
        _bottomLeft.Visibility = _bottom.Visibility = _bottomRight.Visibility = 
        _rotateHandle.Visibility = _rotateConnector.Visibility = _borderPath.Visibility = visibility;
    }
}
