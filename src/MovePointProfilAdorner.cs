/*
 * Edits a profile Line whose first point is the Surface and second point the Fond. Dragging the
 * Surface thumb translates the whole line by the snapped delta, while dragging the Fond thumb
 * moves only the second point. A dashed ghost line between both points follows every change.
 * ArrangeOverride re-reads the points from the Line, so the cached points track edits made
 * elsewhere.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw;

/// <summary>
/// Adorner dédié au déplacement des points Surface et Fond des lignes du dessin de profil.
/// Affiche une ligne pointillée fantôme entre les deux points.
/// </summary>
public class MovePointProfilAdorner : BaseAdorner
{
    private readonly Thumb _thumbSurface;
    private readonly Thumb _thumbFond;
    /// <summary>
    /// Hit testing is off so the ghost never takes clicks from the thumbs or the shape.
    /// </summary>
    private readonly System.Windows.Shapes.Line _ghostLine;

    // Coordonnées locales dans le canvas
    private Point _pSurface;
    /// <summary>
    /// _pSurface mirrors X1/Y1 and _pFond mirrors X2/Y2 of the adorned Line.
    /// </summary>
    private Point _pFond;

    public MovePointProfilAdorner(Line adornedElement, Func<Point, Point>? snapProc)
        : base(adornedElement, snapProc)
    {
        _pSurface = new Point(adornedElement.X1, adornedElement.Y1);
        _pFond = new Point(adornedElement.X2, adornedElement.Y2);

        // Initialisation du trait fantôme (pointillé gris subtil) pour guider visuellement l'utilisateur
        _ghostLine = new System.Windows.Shapes.Line
        {
            Stroke = System.Windows.Media.Brushes.Gray,
            StrokeThickness = 1.0,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 2 },
            IsHitTestVisible = false
        };
        _visualChildren.Add(_ghostLine);

        // Création des poignées avec tailles et couleurs standardisées
        _thumbSurface = CreateThumb(Cursors.SizeAll, ColorStart);
        _thumbFond = CreateThumb(Cursors.Cross, ColorEnd);

        // Souscription aux événements de glissement
        _thumbSurface.DragDelta += OnSurfaceDrag;
        _thumbFond.DragDelta += OnFondDrag;

        UpdateGhost();
    }

    private void OnSurfaceDrag(object sender, DragDeltaEventArgs e)
    {
        if (GetIsLocked(AdornedElement))
        {
            return;
        }

        var line = (Line)AdornedElement;
        var newPos = new Point(_pSurface.X + e.HorizontalChange, _pSurface.Y + e.VerticalChange);

        if (_snapProc != null)
        {
            newPos = _snapProc(newPos);
        }

        // The delta is taken after snapping so the Fond point follows the snapped move exactly.
        // Example: Surface (10, 10) snapped to (15, 12) moves Fond (10, 50) to (15, 52).
        double deltaX = newPos.X - _pSurface.X;
        double deltaY = newPos.Y - _pSurface.Y;

        // Déplacement global de la ligne (X1,Y1 et X2,Y2)
        _pSurface = newPos;
        line.X1 = _pSurface.X;
        line.Y1 = _pSurface.Y;

        _pFond = new Point(_pFond.X + deltaX, _pFond.Y + deltaY);
        line.X2 = _pFond.X;
        line.Y2 = _pFond.Y;

        UpdateGhost();
        InvalidateArrange();
    }

    private void OnFondDrag(object sender, DragDeltaEventArgs e)
    {
        if (GetIsLocked(AdornedElement))
        {
            return;
        }

        var line = (Line)AdornedElement;
        var newPos = new Point(_pFond.X + e.HorizontalChange, _pFond.Y + e.VerticalChange);

        if (_snapProc != null)
        {
            newPos = _snapProc(newPos);
        }

        // Only X2/Y2 change here; the Surface point stays where it is.
        _pFond = newPos;
        line.X2 = _pFond.X;
        line.Y2 = _pFond.Y;

        UpdateGhost();
        InvalidateArrange();
    }

    private void UpdateGhost()
    {
        _ghostLine.X1 = _pSurface.X;
        _ghostLine.Y1 = _pSurface.Y;
        _ghostLine.X2 = _pFond.X;
        _ghostLine.Y2 = _pFond.Y;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var line = (Line)AdornedElement;
        _pSurface = new Point(line.X1, line.Y1);
        _pFond = new Point(line.X2, line.Y2);

        UpdateGhost();
        _ghostLine.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));

        // Placement de chaque poignée de sommet
        PlaceThumb(_thumbSurface, _pSurface);
        PlaceThumb(_thumbFond, _pFond);

        // Placement de l'ancre près du point de surface
        // Conversion en coordonnées de l'adorner
        var canvasPos = line.TranslatePoint(_pSurface, this);
        // The anchor handle is an 18 by 18 box placed 25 units up and to the left of the Surface
        // point in adorner coordinates.
        _anchorHandle!.Arrange(new Rect(canvasPos.X - 25, canvasPos.Y - 25, 18, 18));

        return finalSize;
    }

    protected override void UpdateThumbsVisibility()
    {
        // Locking hides both thumbs; the ghost line stays visible.
        var vis = GetIsLocked(AdornedElement) ? Visibility.Collapsed : Visibility.Visible;
        _thumbSurface.Visibility = _thumbFond.Visibility = vis;
    }
}
