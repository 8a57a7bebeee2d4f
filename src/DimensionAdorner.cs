/*
 * Edits a dimension annotation whose data lives in a DimensionTag stored on the adorned canvas's
 * Tag. Three thumbs drag the tag's Point1, Point2 and OffsetPoint, and every change writes back to
 * the tag and calls UpdateDimension, which redraws the canvas through DimensionHelper and
 * re-arranges the adorner. A floating toolbar is placed relative to Point1 plus a user-draggable
 * offset. It toggles the lock flag and four end-marker flags, and UpdateToolbarState recolours its
 * icons to match. The lock flag gates all three drag handlers and hides their thumbs, while the
 * toolbar stays usable so the dimension can be unlocked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw;

/// <summary>
/// Adorner pour les objets de cotation (Dimension Canvas).
/// Fournit des poignées de déplacement pour le point de départ (P1), la fin (P2),
/// le positionnement de la cotation (Cote) et une barre d'outils d'état et d'options.
/// </summary>
public class DimensionAdorner : BaseAdorner
{
    /// <summary>
    /// Handles for Point1, Point2 and OffsetPoint respectively; each is placed at its tag point in
    /// ArrangeOverride and hidden while the canvas is locked.
    /// </summary>
    private readonly Thumb _startThumb;
    private readonly Thumb _endThumb;
    private readonly Thumb _offsetThumb;

    private readonly Canvas _dimCanvas;
    /// <summary>
    /// Shared state read by every handler; it is set only when the canvas Tag is a DimensionTag,
    /// and ArrangeOverride returns early while it is null.
    /// </summary>
    private DimensionTag? _tag;

    // Barre d'outils du Dimension Adorner
    private Vector _toolbarOffset = new Vector(0, -45);
    private StackPanel? _toolbarPanel;
    private Button? _btnLock;
    private Button? _btnStartLine;
    private Button? _btnStartArrow;
    private Button? _btnEndArrow;
    private Button? _btnEndLine;
    private Thumb? _moveGrip;
    /// <summary>
    /// Desired size of the toolbar border, measured once in BuildToolbar; ArrangeOverride uses it
    /// both to centre the toolbar and as the arrange rectangle, so the toolbar is never measured
    /// again.
    /// </summary>
    private Size _cachedToolbarSize;
    private readonly Func<double>? _scaleProvider;

    public DimensionAdorner(Canvas adornedCanvas, Func<Point, Point>? snapProc = null, Func<double>? scaleProvider = null) : base(adornedCanvas, snapProc)
    {
        _dimCanvas = adornedCanvas;
        _scaleProvider = scaleProvider;

        // Récupérer les données de cotation depuis le Tag du canvas
        if (_dimCanvas.Tag is DimensionTag t)
        {
            _tag = t;
        }
        else
        {
            return; // Sécurité si le canvas n'est pas une cotation
        }

        // On retire l'ancre de rotation pour la cotation
        if (_anchorHandle != null && _visualChildren.Contains(_anchorHandle))
        {
            _visualChildren.Remove(_anchorHandle);
        }

        // Initialisation des poignées spécifiques aux cotations
        _startThumb = CreateThumb(Cursors.Hand, ColorStart, "Modifier le départ (P1)");
        _endThumb = CreateThumb(Cursors.Hand, ColorEnd, "Modifier la fin (P2)");
        _offsetThumb = CreateThumb(Cursors.Hand, ColorMid, "Ajuster la position");

        // Each drag handler checks the lock, updates one tag point and redraws, so nothing extra
        // is needed at drag start or end.
        _startThumb.DragDelta += StartThumb_DragDelta;
        _endThumb.DragDelta += EndThumb_DragDelta;
        _offsetThumb.DragDelta += OffsetThumb_DragDelta;

        // The toolbar reads _tag in its click handlers and in UpdateToolbarState, so it is built
        // only after the tag check has passed.
        BuildToolbar();
    }

    /// <summary>
    /// Builds a horizontal StackPanel inside a bordered frame whose children are, in order, the
    /// move grip, a separator, the lock button, another separator and the four end-marker toggles.
    /// </summary>
    private void BuildToolbar()
    {
        _toolbarPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Background = System.Windows.Media.Brushes.WhiteSmoke
        };

        var toolbarBorder = new Border
        {
            Child = _toolbarPanel,
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            SnapsToDevicePixels = true
        };

        // 1. Grip de déplacement de la barre d'outils
        _moveGrip = CreateMoveGrip();
        // Offsets accumulate across drags in adorner space; with the default (0, -45) the
        // toolbar's top edge sits 45 units above Point1, and a drag of (+10, +5) shifts the offset
        // to (10, -40).
        _moveGrip.DragDelta += (s, e) =>
        {
            _toolbarOffset += new Vector(e.HorizontalChange, e.VerticalChange);
            InvalidateArrange();
        };
        _toolbarPanel.Children.Add(_moveGrip);

        // Séparateur visuel
        _toolbarPanel.Children.Add(CreateSeparator());

        // 2. Bouton Cadenas (Verrouillage / Déverrouillage)
        _btnLock = CreateIconButton("M12,17C10.89,17 10,16.1 10,15C10,13.89 10.89,13 12,13C13.1,13 14,13.89 14,15C14,16.1 13.1,17 12,17M18,8C19.1,8 20,8.9 20,10V20C20,21.1 19.1,22 18,22H6C4.89,22 4,21.1 4,20V10C4,8.9 4.89,8 6,8H7V6C7,3.24 9.24,1 12,1C14.76,1 17,3.24 17,6V8H18M12,3C10.34,3 9,4.34 9,6V8H15V6C15,4.34 13.66,3 12,3Z");
        // Toggles the canvas lock, then refreshes the lock icon colour and the thumb visibility;
        // the dimension geometry itself is not redrawn.
        _btnLock.Click += (s, e) =>
        {
            bool isLocked = GetIsLocked(_dimCanvas);
            SetIsLocked(_dimCanvas, !isLocked);
            UpdateToolbarState();
            UpdateThumbsVisibility();
        };

        // 3. Options des bouts de ligne (Start Line)
        _btnStartLine = CreateIconButton("M 5,4 L 7,4 L 7,16 L 5,16 Z"); // Barre verticale gauche
        // Each end-marker button flips one flag on the tag, recolours the icons, then redraws
        // through UpdateDimension so the canvas shows the new ends at once.
        _btnStartLine.Click += (s, e) =>
        {
            _tag.ShowStartLine = !_tag.ShowStartLine;
            UpdateToolbarState();
            UpdateDimension();
        };

        // 4. Options des bouts flèche (Start Arrow)
        _btnStartArrow = CreateIconButton("M 14,10 L 6,10 M 10,6 L 6,10 L 10,14"); // Flèche gauche
        _btnStartArrow.Click += (s, e) =>
        {
            _tag.ShowStartArrow = !_tag.ShowStartArrow;
            UpdateToolbarState();
            UpdateDimension();
        };

        // 5. Options des bouts flèche (End Arrow)
        _btnEndArrow = CreateIconButton("M 6,10 L 14,10 M 10,6 L 14,10 L 10,14"); // Flèche droite
        _btnEndArrow.Click += (s, e) =>
        {
            _tag.ShowEndArrow = !_tag.ShowEndArrow;
            UpdateToolbarState();
            UpdateDimension();
        };

        // 6. Options des bouts de ligne (End Line)
        _btnEndLine = CreateIconButton("M 13,4 L 15,4 L 15,16 L 13,16 Z"); // Barre verticale droite
        _btnEndLine.Click += (s, e) =>
        {
            _tag.ShowEndLine = !_tag.ShowEndLine;
            UpdateToolbarState();
            UpdateDimension();
        };

        _toolbarPanel.Children.Add(_btnLock);
        _toolbarPanel.Children.Add(CreateSeparator());
        _toolbarPanel.Children.Add(_btnStartLine);
        _toolbarPanel.Children.Add(_btnStartArrow);
        _toolbarPanel.Children.Add(_btnEndArrow);
        _toolbarPanel.Children.Add(_btnEndLine);

        // Only the Border becomes a visual child of the adorner; the panel and buttons are its
        // descendants.
        _visualChildren.Add(toolbarBorder);

        // Measuring with unlimited space makes the cached size the toolbar's natural content size.
        toolbarBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _cachedToolbarSize = toolbarBorder.DesiredSize;

        // Initial recolour so the icons reflect the tag's flags and the lock state before the
        // first click.
        UpdateToolbarState();
    }

    private Thumb CreateMoveGrip()
    {
        var thumb = new Thumb
        {
            Width = 22,
            Height = 22,
            Margin = new Thickness(1),
            Cursor = Cursors.SizeAll,
            Background = System.Windows.Media.Brushes.Transparent
        };

        var template = new ControlTemplate(typeof(Thumb));
        var pathFactory = new FrameworkElementFactory(typeof(Path));
        pathFactory.SetValue(Path.DataProperty, Geometry.Parse("M13,9V3.5L16.5,7L18,5.5L12,0L6,5.5L7.5,7L11,3.5V9H5.5L9,5.5L7.5,4L2,10L7.5,16L9,14.5L5.5,11H11V16.5L7.5,13L6,14.5L12,20L18,14.5L16.5,13L13,16.5V11H18.5L15,14.5L16.5,16L22,10L16.5,4L15,5.5L18.5,9H13Z"));
        pathFactory.SetValue(Path.FillProperty, System.Windows.Media.Brushes.Gray);
        pathFactory.SetValue(Path.StretchProperty, System.Windows.Media.Stretch.Uniform);
        pathFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
        template.VisualTree = pathFactory;
        thumb.Template = template;

        return thumb;
    }

    private Button CreateIconButton(string pathData)
    {
        var btn = new Button
        {
            Width = 22,
            Height = 22,
            Margin = new Thickness(1),
            Padding = new Thickness(2),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };

        var path = new Path
        {
            Data = Geometry.Parse(pathData),
            Stretch = System.Windows.Media.Stretch.Uniform,
            Fill = System.Windows.Media.Brushes.Black,
            Stroke = System.Windows.Media.Brushes.Black,
            StrokeThickness = 0
        };

        btn.Content = path;
        return btn;
    }

    private System.Windows.Shapes.Rectangle CreateSeparator()
    {
        return new System.Windows.Shapes.Rectangle
        {
            Width = 1,
            Height = 14,
            Fill = System.Windows.Media.Brushes.LightGray,
            Margin = new Thickness(2, 0, 2, 0)
        };
    }

    /// <summary>
    /// The lock icon is red when locked and green when unlocked; each end-marker icon is black when
    /// its flag is on and light grey when it is off.
    /// </summary>
    private void UpdateToolbarState()
    {
        // Mise à jour couleur cadenas
        bool isLocked = GetIsLocked(_dimCanvas);
        SetButtonColor(_btnLock!, isLocked ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Green);

        // Mise à jour des états des éléments des extrémités
        if (_tag != null)
        {
            SetButtonColor(_btnStartLine!, _tag.ShowStartLine ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.LightGray);
            SetButtonColor(_btnStartArrow!, _tag.ShowStartArrow ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.LightGray);
            SetButtonColor(_btnEndArrow!, _tag.ShowEndArrow ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.LightGray);
            SetButtonColor(_btnEndLine!, _tag.ShowEndLine ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.LightGray);
        }
    }

    private void SetButtonColor(Button btn, System.Windows.Media.Brush color)
    {
        // Only button content that is a Path is recoloured; fill and stroke are both set so filled
        // and stroked icon geometries both change colour.
        if (btn.Content is Path path)
        {
            path.Fill = color;
            path.Stroke = color;
        }
    }

    /// <summary>
    /// Moves Point1 by the drag delta, passes the result through the snap function when one is
    /// supplied, then redraws; while locked the drag is ignored. Example: Point1 (100, 50) dragged
    /// by (3, -2) becomes (103, 48) before snapping.
    /// </summary>
    private void StartThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (GetIsLocked(_dimCanvas))
        {
            return;
        }

        var newP1 = new Point(_tag!.Point1.X + e.HorizontalChange, _tag.Point1.Y + e.VerticalChange);
        // The tag points are local to the dimension canvas, so the grid snap is taken in the parent canvas.
        _tag.Point1 = _snapProc != null && VisualTreeHelper.GetParent(_dimCanvas) is UIElement canvas ? canvas.TranslatePoint(_snapProc(_dimCanvas.TranslatePoint(newP1, canvas)), _dimCanvas) : newP1;
        UpdateDimension();
    }

    /// <summary>
    /// Same steps as the Point1 handler, applied to Point2.
    /// </summary>
    private void EndThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (GetIsLocked(_dimCanvas))
        {
            return;
        }

        var newP2 = new Point(_tag!.Point2.X + e.HorizontalChange, _tag.Point2.Y + e.VerticalChange);
        _tag.Point2 = _snapProc != null && VisualTreeHelper.GetParent(_dimCanvas) is UIElement canvas ? canvas.TranslatePoint(_snapProc(_dimCanvas.TranslatePoint(newP2, canvas)), _dimCanvas) : newP2;
        UpdateDimension();
    }

    /// <summary>
    /// The offset point moves by the raw delta with no snapping, so it follows the pointer exactly.
    /// </summary>
    private void OffsetThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (GetIsLocked(_dimCanvas))
        {
            return;
        }

        _tag!.OffsetPoint = new Point(_tag.OffsetPoint.X + e.HorizontalChange, _tag.OffsetPoint.Y + e.VerticalChange);
        UpdateDimension();
    }

    /// <summary>
    /// Redraws the canvas from the tag according to its Type string; a type other than "Linear" or
    /// "Angular" redraws nothing but still re-arranges the thumbs and toolbar.
    /// </summary>
    private void UpdateDimension()
    {
        if (_tag!.Type == "Linear")
        {
            DimensionHelper.UpdateLinear(_dimCanvas, _tag.Point1, _tag.Point2, _tag.OffsetPoint,
                _tag.IsProjected, _scaleProvider?.Invoke() ?? 1.0, _tag.CustomText, true);
        }
        else if (_tag.Type == "Angular")
        {
            DimensionHelper.UpdateAngular(_dimCanvas, _tag.Point1, _tag.Point2, _tag.OffsetPoint,
                _scaleProvider?.Invoke() ?? 1.0, _tag.CustomText, "Dg", false);
        }
        // Re-arranging moves the thumbs and the toolbar to the updated tag points.
        InvalidateArrange();
    }

    /// <summary>
    /// Places the three thumbs at the tag points, then centres the toolbar horizontally on Point1
    /// translated into adorner space and adds the user's offset. Example: Point1 at (100, 200),
    /// toolbar width 120 and offset (0, -45) give tx = 100 - 60 + 0 = 40 and ty = 155.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        if (_tag == null)
        {
            return finalSize;
        }

        PlaceThumb(_startThumb, _tag.Point1);
        PlaceThumb(_offsetThumb, _tag.OffsetPoint);
        PlaceThumb(_endThumb, _tag.Point2);

        var anchor = _dimCanvas.TranslatePoint(_tag.Point1, this);

        UIElement? toolBar = null;
        // The toolbar is found as the first Border among the visual children, so it must stay the
        // only Border added there.
        foreach (var child in _visualChildren)
        {
            if (child is Border) { toolBar = child as UIElement; break; }
        }

        if (toolBar != null)
        {
            double tx = anchor.X - (_cachedToolbarSize.Width / 2.0) + _toolbarOffset.X;
            double ty = anchor.Y + _toolbarOffset.Y;
            toolBar.Arrange(new Rect(tx, ty, _cachedToolbarSize.Width, _cachedToolbarSize.Height));
        }

        return finalSize;
    }

    protected override void UpdateThumbsVisibility()
    {
        if (_tag == null) return; // Pas de poignées : le canvas n'est pas une DimensionTag
        // Locking hides all three edit thumbs, so a locked dimension shows only its toolbar.
        var vis = GetIsLocked(_dimCanvas) ? Visibility.Collapsed : Visibility.Visible;
        _startThumb.Visibility = vis;
        _endThumb.Visibility = vis;
        _offsetThumb.Visibility = vis;

        // La poignée de déplacement de la barre d'outils reste TOUJOURS VISIBLE,
        // même si la cotation est verrouillée !
        if (_moveGrip != null)
        {
            _moveGrip.Visibility = Visibility.Visible;
        }
    }
}
