/*
 * Lets the user edit an adorned Polyline or Polygon in place. A green handle on each vertex drags
 * that vertex, and Ctrl+click on a handle deletes it. Ctrl+click near an edge inserts a vertex
 * there, and dragging the outline moves every vertex at once. Every edit writes straight into the
 * shape's own PointCollection, after pointer positions are converted from adorner space to the
 * shape's local space and passed through the optional snap function (in canvas space). Any change to the number of
 * points rebuilds all vertex handles, because each handle finds its vertex by the int index in its
 * Tag; moves only redraw the outline and re-arrange.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw;

public class PolylineAdorner : BaseAdorner
{
    private readonly Shape _selectedShape;
    /// <summary>
    /// The shape's own Points collection rather than a copy, so every insert, move or removal here
    /// changes the drawn shape directly.
    /// </summary>
    private readonly PointCollection _points;
    
    /// <summary>
    /// Outline matching the shape; it is the hit area for dragging the whole shape and the surface
    /// that shows edge hints.
    /// </summary>
    private readonly Path _ghostPath;
    /// <summary>
    /// Set while the pointer is over a vertex handle, so the edge hint in GhostPath_MouseMove does
    /// not replace the delete hint.
    /// </summary>
    private bool _isHoveringThumb = false;
    
    /// <summary>
    /// True from a plain left press on the outline until its release; while it is set, MouseMove
    /// translates the shape instead of showing hints.
    /// </summary>
    private bool _isDraggingShape = false;
    /// <summary>
    /// Last pointer position in adorner space, the base for the next move delta.
    /// </summary>
    private Point _lastMousePosition;

    public bool IsTooltipVisible { 
        get => _isTooltipVisible; 
        // Turning this off also hides any hint already on screen.
        set 
        {
            _isTooltipVisible = value;
            if (!_isTooltipVisible) ToolTips.HideActionTooltip();
        } 
    }
    private bool _isTooltipVisible = true;
    
    public PolylineAdorner(Shape adornedElement, Func<Point, Point>? snapProc) : base(adornedElement, snapProc)
    {
        _selectedShape = adornedElement;
        
        if (_selectedShape is Polyline ply) _points = ply.Points;
        else if (_selectedShape is Polygon poly) _points = poly.Points;
        else throw new ArgumentException("L'élément orné doit être une Polyline ou un Polygon.");
        
        _ghostPath = CreateGhostPath();
        _ghostPath.Cursor = Cursors.SizeAll; 
        _ghostPath.MouseLeftButtonDown += GhostPath_MouseLeftButtonDown;
        _ghostPath.MouseMove += GhostPath_MouseMove;
        _ghostPath.MouseLeftButtonUp += GhostPath_MouseLeftButtonUp;
        _ghostPath.LostMouseCapture += (s, e) => _isDraggingShape = false;
        
        BuildPointsVisuals();
        
        // Re-arranging on every layout pass of the shape keeps the handles on the vertices when
        // the shape moves or is transformed; OnUnloaded detaches this handler.
        _selectedShape.LayoutUpdated += OnLayoutUpdated;
        Unloaded += OnUnloaded;
    }
    
    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        InvalidateArrange();
    }
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_selectedShape != null)
            _selectedShape.LayoutUpdated -= OnLayoutUpdated;
        
        _ghostPath.MouseLeftButtonDown -= GhostPath_MouseLeftButtonDown;
        _ghostPath.MouseMove -= GhostPath_MouseMove;
        _ghostPath.MouseLeftButtonUp -= GhostPath_MouseLeftButtonUp;
        
        ToolTips.HideActionTooltip();
    }
    
    /// <summary>
    /// Handles are addressed by index, so after an insert or removal every old handle is dropped
    /// and one is made per current point; e.g. inserting after vertex 1 of four points shifts old
    /// vertices 2 and 3 to indices 3 and 4.
    /// </summary>
    private void BuildPointsVisuals()
    {
        // Clear point thumbs
        for (int i = _visualChildren.Count - 1; i >= 0; i--)
        {
            if (_visualChildren[i] is Thumb thumb && thumb.Tag is int)
                _visualChildren.RemoveAt(i);
        }
        
        UpdateGhostPathGeometry();
        
        for (int i = 0; i < _points.Count; i++)
        {
            CreatePointThumb(i);
        }
        
        // New handles start visible, so the lock state must be applied again here.
        UpdateThumbsVisibility();
    }
    
    private void UpdateGhostPathGeometry()
    {
        // With fewer than two points there is no segment to draw, so the outline is cleared.
        if (_points.Count < 2)
        {
            _ghostPath.Data = null;
            return;
        }
        
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            // A polygon figure is closed and filled so its inside belongs to the geometry; a
            // polyline stays open with no fill.
            bool isClosed = _selectedShape is Polygon; 
            ctx.BeginFigure(_points[0], isFilled: isClosed, isClosed: isClosed); 
            
            for (int i = 1; i < _points.Count; i++)
            {
                ctx.LineTo(_points[i], isStroked: true, isSmoothJoin: false);
            }
        }
        geom.Freeze();
        _ghostPath.Data = geom;
    }
    
    private void CreatePointThumb(int index)
    {
        var thumb = CreateThumb(Cursors.Cross, Colors.LimeGreen, index); 
        
        thumb.DragDelta += Thumb_DragDelta;
        thumb.PreviewMouseLeftButtonDown += Thumb_PreviewMouseLeftButtonDown;
        thumb.MouseEnter += (s, e) => 
        {
            if (!IsTooltipVisible || BaseAdorner.GetIsLocked(_selectedShape)) return;
            _isHoveringThumb = true;
            ToolTips.ShowActionTooltip("Ctrl + Clic : Supprimer le point", e.GetPosition(this), this);
        };
        thumb.MouseLeave += (s, e) => 
        {
            _isHoveringThumb = false;
            ToolTips.HideActionTooltip();
        };
    }
    
    protected override void UpdateThumbsVisibility()
    {
        if (_selectedShape == null) return;
        
        bool locked = BaseAdorner.GetIsLocked(_selectedShape);
        var visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        
        // A locked shape cannot be dragged through its outline, and its vertex handles are
        // collapsed.
        _ghostPath.IsHitTestVisible = !locked;
        
        foreach (var child in _visualChildren)
        {
            if (child is Thumb thumb && thumb.Tag is int)
            {
                thumb.Visibility = visibility;
            }
        }
    }
    
    protected override Size ArrangeOverride(Size finalSize)
    {
        // 1. Arrange ghost path
        _ghostPath?.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
        
        // 2. Arrange points
        double maxY = double.MinValue; 
        double minX = double.MaxValue;
        bool hasPoints = false;
        
        foreach (var child in _visualChildren)
        {
            if (child is Thumb thumb && thumb.Tag is int index)
            {
                // Skips a handle whose index no longer has a point, for an arrange that runs
                // before the handles are rebuilt.
                if (index >= _points.Count) continue;
                var pt = _points[index];
                
                // Tracks the smallest X and largest Y of the vertices in local coordinates, the
                // lower-left corner of their bounding box with Y growing downward; e.g. points
                // (10,40), (60,5) and (30,90) give (10,90).
                if (pt.X < minX) minX = pt.X;
                if (pt.Y > maxY) maxY = pt.Y;
                hasPoints = true;
                
                PlaceThumb(thumb, pt);
            }
        }
        
        if (hasPoints)
        {
            // Place anchor handle (bottom left)
            Point topRightScreen = _selectedShape.TranslatePoint(new Point(minX, maxY), this);
            // The anchor handle is an 18 by 18 box, 25 units left of that corner and 5 below it.
            _anchorHandle.Arrange(new Rect(topRightScreen.X - 25, topRightScreen.Y + 5, 18, 18));
        }
        
        return finalSize;
    }
    
    private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (BaseAdorner.GetIsLocked(_selectedShape)) return;
        ToolTips.HideActionTooltip();
        
        if (sender is not Thumb thumb || thumb.Tag is not int index) return;
        if (index >= _points.Count) return;
        
        var oldLocal = _points[index];
        // The drag delta is in adorner space, so the vertex is taken into that space, moved, and
        // converted back; adding the delta in local space would go wrong once the shape is scaled
        // or rotated.
        var oldOverlay = _selectedShape.TranslatePoint(oldLocal, this);
        var newOverlay = new Point(oldOverlay.X + e.HorizontalChange, oldOverlay.Y + e.VerticalChange);
        
        try
        {
            var p = InverseTransformPoint(newOverlay);
            // The grid is in canvas coordinates, so the final position is snapped there and brought
            // back to local; the stored vertex is the snapped point.
            if (_snapProc != null && VisualTreeHelper.GetParent(_selectedShape) is UIElement canvas) p = canvas.TranslatePoint(_snapProc(_selectedShape.TranslatePoint(p, canvas)), _selectedShape);
            
            _points[index] = p;
            UpdateGhostPathGeometry();
            InvalidateArrange();
        }
        catch { }
    }
    
    private void GhostPath_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Ctrl+click is left for OnMouseLeftButtonDown, which inserts a point, so the event is not
        // marked handled here.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) return; // Segment Add
        if (BaseAdorner.GetIsLocked(_selectedShape)) return;
        
        _isDraggingShape = true;
        _lastMousePosition = e.GetPosition(this);
        // Capture keeps MouseMove and the release coming to the outline even when a fast drag
        // leaves it.
        _ghostPath.CaptureMouse();
        e.Handled = true;
    }
    
    private void GhostPath_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingShape)
        {
            base.OnMouseMove(e);
            // Hints are skipped when the shape is locked, when hints are off, or when the pointer
            // is over a vertex or the anchor handle; otherwise the add-point hint shows within 5
            // units of an edge.
            if (BaseAdorner.GetIsLocked(_selectedShape) || !IsTooltipVisible || _isHoveringThumb || _anchorHandle.IsMouseOver) return;
            var mousePos = e.GetPosition(this);
            if (IsMouseOverSegment(mousePos)) ToolTips.ShowActionTooltip("Ctrl + Clic : Ajouter un point", mousePos, this);
            else ToolTips.HideActionTooltip();
            return;
        }

        var currentMousePos = e.GetPosition(this);
        var deltaOverlay = currentMousePos - _lastMousePosition;
        
        // Moves under 0.1 on both axes are ignored without updating _lastMousePosition, so tiny
        // moves add up until they pass the threshold rather than being lost.
        if (Math.Abs(deltaOverlay.X) < 0.1 && Math.Abs(deltaOverlay.Y) < 0.1) return;
        
        // A vector conversion drops the translation; only the scale and rotation between the two
        // spaces act on the offset.
        var deltaLocal = InverseTransformVector(deltaOverlay);
        
        // Translate Local Points
        for (int i = 0; i < _points.Count; i++)
        {
            var p = _points[i];
            _points[i] = new Point(p.X + deltaLocal.X, p.Y + deltaLocal.Y);
        }
        
        _lastMousePosition = currentMousePos;
        UpdateGhostPathGeometry();
        InvalidateArrange();
    }
    
    private void GhostPath_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDraggingShape)
        {
            _isDraggingShape = false;
            _ghostPath.ReleaseMouseCapture();
            e.Handled = true;
        }
    }
    
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
            !BaseAdorner.GetIsLocked(_selectedShape))
        {
            var localPos = e.GetPosition(this);
            // Only a hit within 5 units of an edge counts.
            int segmentIndex = GetSegmentIndexAtPosition(localPos);
            if (segmentIndex != -1)
            {
                var localPoint = InverseTransformPoint(localPos);
                if (_snapProc != null && VisualTreeHelper.GetParent(_selectedShape) is UIElement canvas) localPoint = canvas.TranslatePoint(_snapProc(_selectedShape.TranslatePoint(localPoint, canvas)), _selectedShape);
                
                // Inserting after the segment's start puts the point between its two ends; for a
                // polygon's closing segment i = n - 1 this appends at index n, between the last
                // and first vertex.
                _points.Insert(segmentIndex + 1, localPoint);
                BuildPointsVisuals();
                InvalidateArrange();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// This runs in the preview phase so a Ctrl+click removes the vertex before the handle starts a
    /// drag; marking the event handled stops that drag.
    /// </summary>
    private void Thumb_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
            !BaseAdorner.GetIsLocked(_selectedShape))
        {
            if (sender is Thumb thumb && thumb.Tag is int index)
            {
                if (index < _points.Count)
                {
                    // A polygon keeps at least three vertices and a polyline at least two; at the
                    // minimum, Ctrl+click does nothing, so a triangle cannot lose a corner.
                    int minPoints = _selectedShape is Polygon ? 3 : 2;
                    if (_points.Count > minPoints)
                    {
                        _points.RemoveAt(index);
                        ToolTips.HideActionTooltip();
                        BuildPointsVisuals();
                        InvalidateArrange();
                        e.Handled = true;
                    }
                }
            }
        }
    }
    
    private bool IsMouseOverSegment(Point mousePos)
    {
        int n = _points.Count;
        // A polygon has n segments, the last one closing back to the first point through the
        // modulo; a polyline has n - 1.
        int segs = _selectedShape is Polygon ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            // Distances are measured in adorner space, so the tolerance is in adorner units
            // whatever the shape's scale.
            var pA = _selectedShape.TranslatePoint(_points[i], this);
            var pB = _selectedShape.TranslatePoint(_points[(i + 1) % n], this);
            
            var (dist, _) = GetDistanceToSegment(mousePos, pA, pB);
            if (dist < 5) return true;
        }
        return false;
    }

    private Point InverseTransformPoint(Point p)
    {
        // Maps an adorner-space point into the shape's local space; if getting the transform
        // throws, the point comes back unchanged.
        try { return this.TransformToVisual(_selectedShape).Transform(p); }
        catch { return p; }
    }
    
    private Vector InverseTransformVector(Vector v)
    {
        try
        {
            var trans = this.TransformToVisual(_selectedShape);
            // Transforming both ends and subtracting cancels the translation; e.g. if the spaces
            // differ only by an offset of (-100,-50), (5,0) maps to (-95,-50) and the origin to
            // (-100,-50), so the result is still (5,0).
            var origin = trans.Transform(new Point(0, 0));
            var target = trans.Transform(new Point(v.X, v.Y));
            return target - origin;
        }
        catch { return v; }
    }
    
    private int GetSegmentIndexAtPosition(Point p, double tolerance = 5.0)
    {
        if (_points == null || _points.Count < 2) return -1;
        
        int count = _selectedShape is Polygon ? _points.Count : _points.Count - 1;
        for (int i = 0; i < count; i++)
        {
            var localA = _points[i];
            var localB = _points[(i + 1) % _points.Count];
            
            var ptA = _selectedShape.TranslatePoint(localA, this);
            var ptB = _selectedShape.TranslatePoint(localB, this);

            var (dist, _) = GetDistanceToSegment(p, ptA, ptB);
            // The first segment within tolerance wins, so near a shared vertex the lower index is
            // returned.
            if (dist < tolerance) return i;
        }
        return -1;
    }
    
    private (double Distance, Point ClosestPoint) GetDistanceToSegment(Point p, Point a, Point b)
    {
        double l2x = b.X - a.X;
        double l2y = b.Y - a.Y;

        // A zero-length segment would divide by zero below, so the distance to its single point is
        // used instead.
        if (Math.Abs(l2x) < double.Epsilon && Math.Abs(l2y) < double.Epsilon) return ((p - a).Length, a);

        // t is where p projects onto the segment, as a fraction of its length, clamped to [0,1] so
        // the nearest point stays on the segment; e.g. a=(0,0), b=(10,0), p=(4,3) gives t=0.4 and
        // distance 3, while p=(15,2) clamps to t=1 and gives about 5.39.
        double t = Math.Max(0, Math.Min(1, ((p.X - a.X) * l2x + (p.Y - a.Y) * l2y) / (l2x * l2x + l2y * l2y)));

        Point projection = new Point(a.X + t * l2x, a.Y + t * l2y);
        return ((p - projection).Length, projection);
    }
}
