/*
 * Turns mouse input on DrawingCanvas into drawing, panning and selection. The string in
 * _activeToolName decides every branch. MouseDown goes first: it either commits an open text box,
 * starts a pan, starts a rubber-band selection, passes the snapped point to a multi-click tool
 * (arc, Bézier, dimensions, polyline), or creates a drag shape through StartDrawingShape, adds it
 * to the canvas and captures the mouse. MouseMove and MouseUp then read the state MouseDown left
 * behind, mainly _isDrawingActive, _currentDrawingElement, _startDragPoint and the mouse capture,
 * to update previews and to finalize or discard the shape. Right-click ends an open polyline or
 * polygon, or drops back to the selection tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Colors = System.Windows.Media.Colors;
using Line = System.Windows.Shapes.Line;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace MiniVectorDraw
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Filled at the start of every canvas mouse down with the canvas's child count, before any
        /// tool adds an element.
        /// </summary>
        private int _childrenCountBeforeMouseDown = 0;

        // Angle snapping for polyline/lines (degrees)
        private const double POLYLINE_ANGLE_SNAP_DEGREES = 15.0;

        // --- ÉTAT DE L'OUTIL ARC ET ARC CONCENTRIQUE ---
        private int _arcStep = 0;
        private Point _concentricArcCenter;
        private double _concentricArcRadiusX;
        private double _concentricArcRadiusY;
        private Point _concentricArcStartPoint;
        private Point _arcP1;
        private Point _arcP2;

        // ÉTAT DE L'OUTIL COURBE DE BÉZIER
        private int _bezierStep = 0; // 0 = pas commencé, 1 = attente point 2, 2 = attente controle 1, 3 = attente controle 2
        private Point _bezierP1;     // Point d'origine (ancre 1)
        private Point _bezierP2;     // Point de destination (ancre 2)
        private Point _bezierCP1;    // Point de controle 1
        private Point _bezierCP2;    // Point de controle 2

        // ÉTAT DE L'OUTIL COTATION
        private int _dimStep = 0;            // 0 = attend P1, 1 = attend P2, 2 = attend P3 (position ligne de cote)
        private Point _dimPt1, _dimPt2;      // Points cliques par l'utilisateur
        private Canvas _tempDimGroup = null; // Apercu visuel temporaire pendant le tracé
        private TextBlock _textBlockBeingEdited = null; // Null si on cree, rempli si on edite

        // ETAT COTATION ANGULAIRE (3 clics : centre, bras A, ouverture B)
        private Point _dimAngleCenter;

        // --- POINT DE DEPART DE L'ANGLE ---
        private Point _dimAngleStart;

        // ===============================================================
        // OVERLAY APERCU GUIDE (TRAIT AXE DE ROTATION)
        // ===============================================================
        private Line _tempGuideLine = null;

        /// <summary>
        /// _areRulersVisible only controls whether the markers are moved;
        /// _lastMousePositionForRulers is refreshed on every mouse move either way and holds the
        /// unsnapped canvas position.
        /// </summary>
        private bool _areRulersVisible = false;
        private Line _rulerMarkerTop;
        private Line _rulerMarkerLeft;
        private Point _lastMousePositionForRulers;
        private bool _zalrolioGhostingActive = false;
        private FrameworkElement _visuallyAdornedElement = null;

        // --- MECANISMES RECTANGLE DE SELECTION ---
        private Rectangle _selectionRectVisuel;
        private Rectangle _globalSelectionBorder;
        private Point _selectionStartPoint;

        // --- ÉTAT DU DRAG & DROP ---
        private Point _startDragPoint;
        private Point _lastDragPoint;
        /// <summary>
        /// The shape a drag tool is building: MouseDown adds it to the canvas, MouseMove reshapes
        /// it, MouseUp finalizes or removes it and sets it back to null. The arc, concentric-arc
        /// and Bézier previews also look here for their Path.
        /// </summary>
        private FrameworkElement _currentDrawingElement = null;

        private FrameworkElement _clipboardElement = null;
        /// <summary>
        /// Clones copied by Ctrl+C, pasted by PasteElement.
        /// </summary>
        private List<FrameworkElement> _internalClipboardList = new List<FrameworkElement>();

        // --- MODE PANORAMIQUE (PAN) ---
        private bool _isPanningMode = false;
        /// <summary>
        /// _isPanningMode is the chosen tool; _isPanningActive is true only between the press and
        /// the release of a pan.
        /// </summary>
        private bool _isPanningActive = false;
        /// <summary>
        /// The pan click is taken relative to the window, not the canvas, so this reference point
        /// does not shift while the scroll offsets change.
        /// </summary>
        private Point _panStartClickPosition;
        private Point _panStartScrollPosition;

        // --- GESTION DES POLYLIGNES ET POLYGONES EN COURS DE CRÉATION ---
        private Polyline _activePolyline = null;

        // --- ÉDITEUR DE TEXTE FLOTTANT ---

        // --- ÉTAT GLOBAL DES OUTILS ---
        private InspectorWindow _inspectorWindow = null;
        private BackgroundWindow? _backgroundWindow = null;
        private bool _isInspectorEnabled = false;
        private bool _isPedagogicalMode = false;
        private bool _isExamMode = false;

        // --- ÉTAT DE L'IMAGE DE FOND ---
        private System.Windows.Controls.Image _backgroundImageElement = null;
        private bool _isBackgroundDragging = false;
        private Point _backgroundDragStartMouse;
        private double _backgroundDragStartLeft;
        private double _backgroundDragStartTop;
        // --- ÉTATS DE DESSIN ---
        private bool _isSelectMode = false;
        private bool _isDrawingActive = false;
        private bool _isDraggingActive = false;

        // --- VARIABLES D'ÉTAT DE L'INTERFACE ---
        private bool _isUpdatingUiFlag = false;
        private bool _isModified = false;

        // Styles de trait et de texte courants
        private DoubleCollection _currentDashArray = null;

        // ===============================================================
        // APERCU DE GLISSER-DEPOSER
        // ===============================================================
        private Rect? _dragPreviewBoundsCached;
        private System.Windows.Documents.Adorner _currentAdorner = null;
        private FrameworkElement _dragPreviewElement = null;
        private const double DRAG_OPACITY = 0.5;

        private Point _previewDragStartPoint = new Point(0, 0);
        private int _inspectorTabIndex = 0;

        // ===============================================================
        // ANTI-FLOOD DRAGOVER
        // ===============================================================
        private const int DRAG_OVER_THROTTLE_MS = 16; // ~60 Hz
        private long _lastDragOverUpdateTicks = 0;
        private int _dragOverEventCount = 0;

        private bool _suppressGridToggleEvents = false;
        private Rectangle _printAreaRect;
        private bool _isLoaded;

        // ===============================================================
        // GESTION EVENEMENTIELLE PRINCIPALE DU CANVAS
        // ===============================================================
        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The count is read before any branch can return; if DrawingCanvas is not a Panel or
            // the read throws, 0 is stored instead.
            try { _childrenCountBeforeMouseDown = (this.DrawingCanvas as Panel)?.Children.Count ?? 0; } catch { _childrenCountBeforeMouseDown = 0; }

            // 🛑 Validation instantanée Entrée (ou sortie de focus) si on clique n'importe où dans le Canvas
            if (_activeFloatingTextBox != null)
            {
                // Committing the text consumes the click, so the same press never also starts a
                // shape or a selection.
                FinalizeTextCreation();
                e.Handled = true;
                return;
            }

            // 🤚 MODE PANORAMIQUE (PAN HAND)
            if (_isPanningMode)
            {
                // The click position and the scroll offsets are both stored, so later moves are
                // measured against the state at the press.
                _isPanningActive = true;
                _panStartClickPosition = e.GetPosition(this);
                _panStartScrollPosition = new Point(this.CanvasScroll.HorizontalOffset, this.CanvasScroll.VerticalOffset);
                this.DrawingCanvas.CaptureMouse();
                this.DrawingCanvas.Cursor = System.Windows.Input.Cursors.ScrollAll;
                return;
            }

            // Every tool below gets only the grid-snapped point; the raw position is not used
            // again in this handler.
            Point rawMousePosition = e.GetPosition(this.DrawingCanvas);
            Point mousePos = _gridManager.SnapToGrid(rawMousePosition);

            // ==========================================
            // ÉTAPE 1 : GESTION DE LA SÉLECTION ABSOLUE
            // ==========================================
            if (_activeToolName == "Sélectionner")
            {
                // LORSQUE L'ON CLIQUE DANS LE VIDE
                if (e.Source == DrawingCanvas)
                {
                    this.SelectElement(null); // Efface le contour pointillé global, les lueurs et la sélection multiple

                    // Here _isDrawingActive means "rubber-band selection in progress": MouseMove
                    // sends it to UpdateSelectionRectangle and MouseUp to PerformZoneSelection.
                    _isDrawingActive = true;
                    _startDragPoint = mousePos;
                    this.DrawingCanvas.CaptureMouse();
                    e.Handled = true;
                    return;
                }
            }

            // The multi-click tools receive each press and keep their own step counters; none of
            // them sets _isDrawingActive here.
            switch (_activeToolName)
            {
                case "Arc":
                    HandleArcMouseDown(mousePos);
                    break;
                case "BezierQuad":
                case "BezierCubic":
                    HandleBezierMouseDown(mousePos);
                    break;
                case "ConcentricArc":
                    HandleConcentricArcMouseDown(mousePos);
                    break;
                case "DimLinear":
                case "DimProjected":
                    HandleLinearDimensionMouseDown(mousePos, e);
                    break;
                case "DimAngular":
                    HandleAngularDimensionMouseDown(mousePos, e);
                    break;
                case "Texte":
                    // The text box opens at the snapped point with empty text; GetRealFill gives
                    // null when the chosen fill is fully transparent.
                    CreateFloatingTextBox(mousePos, "", _currentStrokeBrush, 0, GetRealFill());
                    _isDrawingActive = false;
                    break;
                case "Polyligne":
                    // Polyline and polygon share the click logic; which one results is decided
                    // only in FinalizePolyline, by the active tool.
                    HandlePolylineClick(mousePos);
                    break;
                case "Polygone":
                    HandlePolylineClick(mousePos); // Réutilisation de la logique de tracé par clics successifs
                    break;
                default:
                    // SaveState runs before the new shape is created, so the state it records does
                    // not yet contain that shape.
                    SaveState();
                    _isDrawingActive = true;
                    _startDragPoint = mousePos;
                    this.StartDrawingShape(mousePos);
                    // StartDrawingShape sets an element only for the pencil, line, rectangle and
                    // circle tools; for other names it stays null after the last MouseUp, so
                    // nothing is added or captured.
                    if (_currentDrawingElement != null)
                    {
                        AttachEventsToElement(_currentDrawingElement);
                        this.DrawingCanvas.Children.Add(_currentDrawingElement);
                        this.DrawingCanvas.CaptureMouse();
                    }
                    break;
            }
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // 1. GESTION DU MOUVEMENT PANORAMIQUE
            if (_isPanningActive && _isPanningMode)
            {
                // Panning takes priority over rulers and all tool previews while the button is
                // held in pan mode.
                HandlePanning(e);
                return;
            }

            // ==============================
            // 1. MISE A JOUR CONTINUE DES RÈGLES
            // ==============================
            // Récupérer la position brute de la souris qui bouge librement
            _lastMousePositionForRulers = e.GetPosition(DrawingCanvas);
            if (_areRulersVisible)
            {
                EnsureRulerMarkers();
                this.UpdateRulerMarkersPosition(_lastMousePositionForRulers);
            }

            // ==============================
            // 2. POSITION AIMANTÉE SUR LA GRILLE
            // ==============================
            Point rawPos2 = e.GetPosition(DrawingCanvas);
            Point currentPos = _gridManager.SnapToGrid(rawPos2);

            // --- MISE A JOUR COTATION LINEAIRE & PROJETEE ---
            if (_activeToolName == "DimLinear" || _activeToolName == "DimProjected")
            {
                HandleLinearDimensionMouseMove(currentPos);
                return;
            }

            // --- MISE A JOUR COTATION ANGULAIRE ---
            if (_activeToolName == "DimAngular")
            {
                HandleAngularDimensionMouseMove(currentPos);
                return;
            }

            if (_isDrawingActive && _activeToolName == "Sélectionner")
            {
                this.UpdateSelectionRectangle(currentPos);
                return;
            }

            if (_isDrawingActive && _activeToolName == "ConcentricArc")
            {
                if (_currentDrawingElement is Path concentricPath)
                {
                    UpdateConcentricArcVisual(concentricPath, currentPos);
                    return;
                }
            }

            // The arc preview updates whenever the current element is a Path, whether or not a
            // button is held.
            if (_activeToolName == "Arc" && _currentDrawingElement is Path arcPath)
            {
                UpdateArcVisual(arcPath, currentPos);
                return;
            }
            else if (_activePolyline != null && _activePolyline.Points.Count > 0)
            {
                // With at least one point placed, the polyline preview follows the mouse between
                // clicks.
                UpdatePolylineVisual(currentPos);
                return;
            }
            else if (_currentDrawingElement is Path bezierPath && (_activeToolName == "BezierQuad" || _activeToolName == "BezierCubic"))
            {
                UpdateBezierVisual(bezierPath, currentPos);
                return;
            }

            // What remains are the drag tools, updated only between a MouseDown that created an
            // element and the MouseUp.
            if (!_isDrawingActive || _currentDrawingElement == null) return;

            UpdateShapeDuringDrag(currentPos);
        }

        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing a pan restores the Hand cursor, not the Arrow, because pan mode stays on
            // until the tool changes.
            if (_isPanningActive)
            {
                _isPanningActive = false;
                this.DrawingCanvas.ReleaseMouseCapture();
                this.DrawingCanvas.Cursor = System.Windows.Input.Cursors.Hand;
                return;
            }

            if (_activeToolName == "Sélectionner" && _selectionRectVisuel != null)
            {
                this.PerformZoneSelection();
                _isDrawingActive = false;
                this.DrawingCanvas.Cursor = System.Windows.Input.Cursors.Arrow;
                if (this.DrawingCanvas.IsMouseCaptured) { this.DrawingCanvas.ReleaseMouseCapture(); }
                return;
            }

            // For multi-click tools a release does nothing; each step is driven by MouseDown, and
            // the drawing state is left as it is.
            if (_activeToolName == "Polyligne" || _activeToolName == "Arc")
            {
                return;
            }

            // 1. PROTECTION DES OUTILS COMPLEXES : On laisse la main aux clics des étapes suivantes
            if (_activeToolName == "Polyligne" || _activeToolName == "Arc" || _activeToolName == "BezierQuad" || _activeToolName == "BezierCubic")
            {
                return;
            }

            if (_isDrawingActive && _currentDrawingElement != null)
            {
                Point endPoint = _gridManager.SnapToGrid(e.GetPosition(this.DrawingCanvas));
                // The end point is snapped like the start. A click without movement gives
                // a distance near 0, below MIN_DRAG_DISTANCE, so the empty shape is removed and
                // FinalizeDrawing is never called.
                if (Maths.GetDistance(_startDragPoint, endPoint) < MIN_DRAG_DISTANCE)
                {
                    this.DrawingCanvas.Children.Remove(_currentDrawingElement);
                    _currentDrawingElement = null;
                    _isDrawingActive = false;
                    if (this.DrawingCanvas.IsMouseCaptured) { this.DrawingCanvas.ReleaseMouseCapture(); }
                    return;
                }
            }

            // The state is reset only after this call, so the element just drawn is still in
            // _currentDrawingElement while FinalizeDrawing runs.
            this.FinalizeDrawing();
            _isDrawingActive = false;
            _currentDrawingElement = null;

            if (this.DrawingCanvas.IsMouseCaptured) { this.DrawingCanvas.ReleaseMouseCapture(); }

            // 2. PROTECTION : On met à jour l'inspecteur ICI seulement, après la fin du tracé
            this.UpdateInspectorFromSelection();
        }

        /// <summary>
        /// LE RETOUR DU CLIC DROIT
        /// 1. S'il y a une ligne polybrisee en cours -> Termine l'objet en cours.
        /// 2. S'il clique dans le desert -> Annule l'outil actif, repasse en selection simple et detache tout.
        /// </summary>
        private void Canvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Runs on every right-click, before any other branch.
            RunCanvasDiagnostics(this.DrawingCanvas);
        
            // 1. CLIC DROIT PENDANT UN TRACÉ -> On finalise l'objet
            if (_activePolyline != null)
            {
                // The last point is dropped before counting. With 3 points, 2 remain and the
                // polyline is kept; with 2 points, 1 remains and it is removed from the canvas.
                if (_activePolyline.Points.Count > 0)
                {
                    _activePolyline.Points.RemoveAt(_activePolyline.Points.Count - 1);
                }

                if (_activePolyline.Points.Count >= 2)
                {
                    this.FinalizePolyline(_activePolyline);
                }
                else
                {
                    this.DrawingCanvas.Children.Remove(_activePolyline);
                }
                // Cleared in both branches, so the next left click starts a new polyline.
                _activePolyline = null;
                this.SelectElement(null);
                e.Handled = true;
                return;
            }

            // 2. CLIC DROIT SUR LE FOND VIDE
            var clickedElement = this.DrawingCanvas.InputHitTest(e.GetPosition(this.DrawingCanvas)) as UIElement;

            if (clickedElement == this.DrawingCanvas || clickedElement == _selectedElement)
            {
                // ON REVIENT SUR L'OUTIL NORMAL
                this.SelectElement(null);
                this.SetActiveTool("Sélectionner");
                e.Handled = true;
            }
        }

        // =========================================================
        // METHODES UTILITAIRES DE CONVERSION
        // =========================================================
        private Brush GetRealFill()
        {
            // A fill whose alpha is 0 gives null, so shapes get no fill and text no background;
            // any other alpha returns the brush itself.
            if (_currentFillBrush.Color.A == 0) return null;
            return _currentFillBrush;
        }

        // ===============================================================
        // INITIALISATION GEOMETRIQUE STANDARDS
        // ===============================================================
        private void StartDrawingShape(Point startPoint)
        {
            // Only these tool names create an element; any other name leaves
            // _currentDrawingElement unchanged.
            switch (_activeToolName)
            {
                case "Crayon":
                    var freePath = this.CreateBaseShape<Polyline>("Crayon", false);
                    freePath.StrokeLineJoin = PenLineJoin.Round;
                    freePath.Points.Add(startPoint);
                    _currentDrawingElement = freePath;
                    break;

                case "Trait":
                    // The line starts with zero length at the press; dragging moves only its end
                    // point.
                    var line = this.CreateBaseShape<Line>("Line", false);
                    line.X1 = startPoint.X; line.Y1 = startPoint.Y;
                    line.X2 = startPoint.X; line.Y2 = startPoint.Y;
                    // MARQUEUR DES FLECHES DEMANDEES
                    // [0] = Fleche au Debut, [1] = Fleche a la Fin
                    line.Tag = new bool[] { _currentStartCapTag == "Arrow", _currentEndCapTag == "Arrow" };
                    _currentDrawingElement = line;
                    break;

                case "Rectangle":
                case "RectangleCenter":
                    var rect = this.CreateBaseShape<Rectangle>("Rectangle", true);
                    // Rectangles and ellipses start at the press point with no size;
                    // UpdateShapeDuringDrag sets Width and Height and may move Left and Top.
                    Canvas.SetLeft(rect, startPoint.X);
                    Canvas.SetTop(rect, startPoint.Y);
                    _currentDrawingElement = rect;
                    break;

                case "Cercle":
                case "CercleCenter":
                    var ellipse = this.CreateBaseShape<Ellipse>("Ellipse", true);
                    Canvas.SetLeft(ellipse, startPoint.X);
                    Canvas.SetTop(ellipse, startPoint.Y);
                    _currentDrawingElement = ellipse;
                    break;
            }
        }

        private void UpdateShapeDuringDrag(Point currentPoint)
        {
            // 1. POLYLIGNE / CRAYON
            if (_currentDrawingElement is Polyline freePath)
            {
                // Élongation automatique du Crayon ; Espacement pour eviter le flood
                double threshold = 5.0 / _currentZoomLevel;
                // The spacing threshold shrinks with zoom: zoom 1 gives 5 units, zoom 2 gives 2.5.
                // The Count == 0 test keeps Last() from running on an empty list.
                if (freePath.Points.Count == 0 || Maths.GetDistance(currentPoint, freePath.Points.Last()) > threshold)
                {
                    freePath.Points.Add(currentPoint);
                }
            }
            // 2. LIGNE (AVEC OPTION SHIFT)
            else if (_currentDrawingElement is Line line)
            {
                // Shift : l'angle de la ligne est aimanté par pas de POLYLINE_ANGLE_SNAP_DEGREES
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    // The angle is snapped around the press point, not around the current end of
                    // the line.
                    Point snapped = SnapPointToAngle(_startDragPoint, currentPoint, POLYLINE_ANGLE_SNAP_DEGREES);
                    line.X2 = snapped.X;
                    line.Y2 = snapped.Y;
                }
                else
                {
                    line.X2 = currentPoint.X;
                    line.Y2 = currentPoint.Y;
                }
            }
            // 3. CERCLES / CARRES (Shift = proportions égales)
            else
            {
                bool isShiftPressed = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

                double left, top, actualWidth, actualHeight;

                if (_activeToolName.EndsWith("Center"))
                {
                    // In centre mode the press point is the centre. Press (100,100), mouse
                    // (130,90): dx 30, dy 10, giving 60×20 at left 70, top 90; with Shift, dx = dy
                    // = 30, giving 60×60 at (70,70).
                    double dx = Math.Abs(currentPoint.X - _startDragPoint.X);
                    double dy = Math.Abs(currentPoint.Y - _startDragPoint.Y);

                    if (isShiftPressed)
                    {
                        dx = dy = Math.Max(dx, dy); // Forcer la parfaite egalite du cercle/carre
                    }

                    actualWidth = dx * 2;
                    actualHeight = dy * 2;
                    left = _startDragPoint.X - dx;
                    top = _startDragPoint.Y - dy;
                }
                else
                {
                    // In corner mode the size is the absolute difference, and Left/Top move when
                    // dragging up or left. Press (100,100), mouse (60,130): 40×30 at left 60, top
                    // 100. With Shift both sides become 40 and the square grows from the press
                    // point toward the mouse.
                    double dx = Math.Abs(currentPoint.X - _startDragPoint.X);
                    double dy = Math.Abs(currentPoint.Y - _startDragPoint.Y);

                    if (isShiftPressed)
                    {
                        dx = dy = Math.Max(dx, dy);
                    }

                    actualWidth = dx;
                    actualHeight = dy;
                    left = currentPoint.X < _startDragPoint.X ? _startDragPoint.X - actualWidth : _startDragPoint.X;
                    top = currentPoint.Y < _startDragPoint.Y ? _startDragPoint.Y - actualHeight : _startDragPoint.Y;
                }

                _currentDrawingElement.Width = actualWidth;
                _currentDrawingElement.Height = actualHeight;
                Canvas.SetLeft(_currentDrawingElement, left);
                Canvas.SetTop(_currentDrawingElement, top);
            }
        }

        private void UpdateBezierVisual(Path bezierPath, Point currentPoint)
        {
            // The geometry is rebuilt from scratch on every move. Step 1 draws a straight line
            // from P1 to the mouse. Step 2 uses the mouse as the control point of a quadratic
            // curve ending at P2, for both tools. Step 3 keeps CP1 and uses the mouse as the
            // second control point of a cubic curve. Any other step leaves the figure with no
            // segments, so nothing is drawn.
            PathGeometry geom = new PathGeometry();
            PathFigure figure = new PathFigure() { StartPoint = _bezierP1, IsClosed = false };

            if (_bezierStep == 1)
            {
                figure.Segments.Add(new LineSegment(currentPoint, isStroked: true));
            }
            else if (_bezierStep == 2)
            {
                if (_activeToolName == "BezierQuad")
                {
                    figure.Segments.Add(new QuadraticBezierSegment(currentPoint, _bezierP2, isStroked: true));
                }
                else
                {
                    figure.Segments.Add(new QuadraticBezierSegment(currentPoint, _bezierP2, isStroked: true));
                }
            }
            else if (_bezierStep == 3)
            {
                figure.Segments.Add(new BezierSegment(_bezierCP1, currentPoint, _bezierP2, isStroked: true));
            }

            geom.Figures.Add(figure);
            bezierPath.Data = geom;
        }

        // ==========================================
        // FINALISATION DES POLYLIGNES / POLYGONES
        // ==========================================
        private void FinalizePolyline(Polyline poly)
        {
            // Whether the result is a polygon depends on the tool active when it is finished, not
            // when it was started.
            bool isClosedPolygon = (_activeToolName == "Polygone");

            // The element is removed and later added back at the end of Children, so the finished
            // shape is drawn above existing shapes.
            this.DrawingCanvas.Children.Remove(poly);

            FrameworkElement finalShape;

            if (isClosedPolygon)
            {
                // The stroke style is copied from the polyline; a null fill becomes Transparent,
                // which still lets WPF hit-test the interior.
                var dynamicPolygon = new Polygon
                {
                    Stroke = poly.Stroke,
                    StrokeThickness = poly.StrokeThickness,
                    StrokeDashArray = poly.StrokeDashArray,
                    StrokeLineJoin = PenLineJoin.Round,
                    Fill = poly.Fill ?? Brushes.Transparent,
                    Stretch = Stretch.None
                };
                dynamicPolygon.Name = this.GenerateName("Polygone");
                // The points are copied in order; a Polygon joins the last point to the first by
                // itself.
                foreach (var point in poly.Points)
                {
                    dynamicPolygon.Points.Add(point);
                }
                finalShape = dynamicPolygon;
            }
            else
            {
                poly.StrokeLineJoin = PenLineJoin.Round;
                poly.Stretch = Stretch.None;
                poly.Name = this.GenerateName("Polyligne");
                finalShape = poly;
            }

            // Normaliser APRES la Stretch
            NormalizeShape(finalShape as System.Windows.Shapes.Shape);

            this.AttachEventsToElement(finalShape);
            this.DrawingCanvas.Children.Add(finalShape);
            // Selection is queued on the dispatcher instead of called directly, so it runs after
            // this method returns. The undo state was recorded at the first click.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                this.SelectElement(finalShape);
            }, System.Windows.Threading.DispatcherPriority.Render);
        }
    }
}
