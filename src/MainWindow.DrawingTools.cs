/*
 * Drives the drawing canvas. Each tool's mouse-down handler advances its own step counter
 * (_arcStep, _dimStep, _bezierStep) or point list, and a matching update method redraws a
 * temporary preview on each mouse move until the final click. That final click normalizes the
 * shape, attaches events, selects it and records history. Rubber-band selection shows a dashed
 * rectangle only once the pointer has moved past a small threshold. The constructor starts the
 * update check, sets the title from the assembly version, wires drag-and-drop, loads JSON settings
 * and selects the default tool, and closing saves the inspector state and configuration. Fields
 * such as _currentDrawingElement, _tempDimGroup and the stored click points carry state between
 * clicks, so the handlers rely on being called in click order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Printing;
using Path = System.Windows.Shapes.Path;

namespace MiniVectorDraw;

public partial class MainWindow : Window
{
    #region Private fields
    System.Random _random = new Random();
    private readonly GridManager _gridManager = new GridManager();
    private readonly HistoryManager _historyManager = new HistoryManager();
    private double _currentZoomLevel = 1.0;
    // Tool state
    private string _activeToolName = "Sélectionner";
    private bool _showExplorerPanel = true;
    private bool _isExplorerPinned = true; // True = Touche enfoncée (reste ouvert)
    private string _modelsDirectoryPath = "";
    private string _imagesDirectoryPath = "";
    private bool _isTooltipVisible = true;
    private double _explorerZoomLevel = 1.0;
    private double _dimensionStrokeMultiplier = 1.0;
    private bool _dimensionScaleText = true;
    private List<string> _treeExpandedPaths = new List<string>();
    private List<string> _treeImagesExpandedPaths = new List<string>();
    private string _backgroundImagePath = "";
    private double _backgroundImageOpacity = 0.5;
    private bool _isBackgroundLocked = true;
    public UTWindow? UtWindowInstance { get; private set; }
    public BDDWindow? BDDWindowInstance { get; private set; }
    #endregion

    #region Private fields (Drawing)
    private double _currentSmoothingTolerance = 10; // Default smoothing strength

    // Current styling state
    private SolidColorBrush _currentStrokeBrush = Brushes.Black;
    private SolidColorBrush _currentFillBrush = Brushes.Transparent;
    private double _currentThickness = 3.0;
    /// <summary>
    /// A cap tag of "Arrow" makes the arc and concentric-arc geometry include an arrowhead at that
    /// end; any other value, such as the default "Round", draws no arrowhead.
    /// </summary>
    private string _currentStartCapTag = "Round";
    private string _currentEndCapTag = "Round";
    private FontFamily _currentFontFamily = new FontFamily("Calibri");
    private double _currentFontSize = 12.0;
    private FontWeight _currentFontWeight = FontWeights.Normal;
    private FontStyle _currentFontStyle = FontStyles.Normal;
    private TextWrapping _currentTextWrapping = TextWrapping.NoWrap;

    // Caching last preview position
    private double _lastPreviewX = double.NaN;
    /// <summary>
    /// Starting at NaN means any equality test against a real coordinate fails, because NaN
    /// compares unequal to every value, including itself.
    /// </summary>
    private double _lastPreviewY = double.NaN;

    // Inspector and Input behaviors
    private double _inspectorLeft = double.NaN;
    private double _inspectorTop = double.NaN;
    /// <summary>
    /// Default inspector size of 550 by 400, used while no size has been recorded.
    /// </summary>
    private double _inspectorWidth = 550;
    private double _inspectorHeight = 400;

    // Multi-Selection State
    private List<FrameworkElement> _multiSelectionList = new List<FrameworkElement>();

    // Mouse drag snapping range (strictly positive to bypass Windows system MinDragDistance)
    private int MIN_DRAG_DISTANCE = 5;

    #endregion

    #region Private methods
    /// <summary>
    /// Removes every drawn child from the canvas but keeps three kinds of element: those pinned at
    /// an extreme Z-index, the element tagged "BACKGROUND" and the one named "PRINTAREA".
    /// </summary>
    public void ClearWorkingLayer()
    {
        // Walks backwards so that RemoveAt never shifts the index of a child not yet visited; a
        // forward loop would skip the element following each removal.
        for (int i = DrawingCanvas.Children.Count - 1; i >= 0; i--)
        {
            UIElement child = DrawingCanvas.Children[i];
            int z = Canvas.GetZIndex(child);
            // Children whose Z-index is int.MinValue or int.MaxValue are kept whatever their tag
            // or name.
            if (z == int.MinValue || z == int.MaxValue) continue;

            // The null-conditional means an untagged child, whose Tag is null, is not matched here
            // and is removed.
            if (child is FrameworkElement fe && (fe.Tag?.ToString() == "BACKGROUND" || fe.Name == "PRINTAREA")) 
                continue;

            DrawingCanvas.Children.RemoveAt(i);
        }
    }

    /// <summary>
    /// Works in two phases: first it lazily creates the rubber-band rectangle, then it resizes it
    /// to span the drag start and the current point.
    /// </summary>
    private void UpdateSelectionRectangle(Point currentPoint)
    {
        if (_selectionRectVisuel == null)
        {
            // The rectangle appears only once the pointer is more than 2 units from the drag
            // start, so a plain click creates no rectangle.
            if ((_startDragPoint - currentPoint).Length > 2.0)
            {
                // Tagged "UI" and filled with a faint blue (alpha 50 of 255) so the shapes under
                // it stay visible.
                _selectionRectVisuel = new Rectangle
                {
                    Stroke = Brushes.Gray,
                    StrokeThickness = 1.0,
                    StrokeDashArray = new DoubleCollection { 4, 2 },
                    Fill = new SolidColorBrush(Color.FromArgb(50, 0, 120, 215)),
                    Tag = "UI"
                };

                Canvas.SetLeft(_selectionRectVisuel, _startDragPoint.X);
                Canvas.SetTop(_selectionRectVisuel, _startDragPoint.Y);
                DrawingCanvas.Children.Add(_selectionRectVisuel);
                DrawingCanvas.Cursor = Cursors.Cross;
            }
        }

        // Also runs in the same call that created the rectangle, so it is sized at once.
        if (_selectionRectVisuel != null)
        {
            // Min and Abs let a drag go left or up: start (100,100) with current (40,70) gives
            // left 40, top 70, width 60 and height 30.
            double left = Math.Min(currentPoint.X, _startDragPoint.X);
            double top = Math.Min(currentPoint.Y, _startDragPoint.Y);
            double width = Math.Abs(currentPoint.X - _startDragPoint.X);
            double height = Math.Abs(currentPoint.Y - _startDragPoint.Y);

            Canvas.SetLeft(_selectionRectVisuel, left);
            Canvas.SetTop(_selectionRectVisuel, top);
            _selectionRectVisuel.Width = width;
            _selectionRectVisuel.Height = height;
        }
    }

    /// <summary>
    /// An arc takes three clicks: the first point, the second point, then a third click that fixes
    /// the curve. History is saved at the first click, before the preview is added, so one undo
    /// removes the finished arc.
    /// </summary>
    private void HandleArcMouseDown(Point clickedPoint)
    {
        if (_arcStep == 0)
        {
            SaveState();
            _arcP1 = clickedPoint;
            _arcStep = 1;
            Path arcPath = CreateBaseShape<Path>("Arc", false);
            // The "TempArc" tag marks the preview path until the final click replaces the tag with
            // the point data.
            arcPath.Tag = "TempArc";
            _currentDrawingElement = arcPath;
            DrawingCanvas.Children.Add(_currentDrawingElement);
        }
        else if (_arcStep == 1)
        {
            _arcP2 = clickedPoint;
            _arcStep = 2;
        }
        else if (_arcStep == 2)
        {
            if (_currentDrawingElement is Path arcPath)
            {
                bool hasStartArrow = _currentStartCapTag == "Arrow";
                bool hasEndArrow = _currentEndCapTag == "Arrow";
                arcPath.Data = GeometryProvider.CreateArcGeometry(_arcP1, _arcP2, clickedPoint, hasStartArrow, hasEndArrow, _currentThickness);
                // The tag keeps the three defining points plus a fourth point whose X and Y hold
                // the start and end arrow flags as 1 or 0; for example, an end arrow only gives
                // (0,1).
                arcPath.Tag = new[] { _arcP1, _arcP2, clickedPoint, new Point(hasStartArrow ? 1 : 0, hasEndArrow ? 1 : 0) };

                // The shape is normalized before events are attached and it is selected.
                NormalizeShape(_currentDrawingElement as Shape);
                AttachEventsToElement(arcPath);
                SelectElement(arcPath);
            }
            // Resetting happens even when no Path is pending, so the next click always starts a
            // new arc.
            _arcStep = 0;
            _currentDrawingElement = null;
        }
    }

    /// <summary>
    /// At step 1 the preview is a straight line from the first point to the cursor; at step 2 the
    /// cursor acts as the third arc point. At step 0 nothing is drawn.
    /// </summary>
    private void UpdateArcVisual(Path arcPath, Point currentPoint)
    {
        if (_arcStep == 1)
        {
            arcPath.Data = new LineGeometry(_arcP1, currentPoint);
        }
        else if (_arcStep == 2)
        {
            bool hasStartArrow = _currentStartCapTag == "Arrow";
            bool hasEndArrow = _currentEndCapTag == "Arrow";
            arcPath.Data = GeometryProvider.CreateArcGeometry(_arcP1, _arcP2, currentPoint, hasStartArrow, hasEndArrow, _currentThickness);
        }
    }

    /// <summary>
    /// Needs a selected shape: the arc is centred on the middle of that shape's bounds, and its
    /// radii are chosen so the ellipse has the same aspect ratio as the bounds and passes through
    /// the click.
    /// </summary>
    private void HandleConcentricArcMouseDown(Point clickedPoint)
    {
        if (_selectedElement == null)
        {
            MessageBox.Show("Veuillez d'abord sélectionner une forme...");
            return;
        }

        var bounds = ElementHelper.GetElementBounds(_selectedElement);
        _concentricArcCenter = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        _isDrawingActive = true;
        _startDragPoint = clickedPoint;

        _concentricArcStartPoint = _startDragPoint;

        double baseWidth = bounds.Width;
        double baseHeight = bounds.Height;
        // A flat shape with zero height or width is treated as 1 on that side to avoid dividing by
        // zero.
        if (baseHeight == 0) baseHeight = 1;
        if (baseWidth == 0) baseWidth = 1;
        // For example, bounds of 200 by 100 give ratio 2, and a click at dx 100, dy 0 gives
        // radiusY = sqrt(10000/4 + 0) = 50 and radiusX = 100, which puts the click on the ellipse.
        double ratio = baseWidth / baseHeight;

        double dx = clickedPoint.X - _concentricArcCenter.X;
        double dy = clickedPoint.Y - _concentricArcCenter.Y;
        double dyValue = Math.Pow(dx, 2) / Math.Pow(ratio, 2);
        double dxValue = Math.Pow(dy, 2);
        _concentricArcRadiusY = Math.Sqrt(dyValue + dxValue);
        _concentricArcRadiusX = _concentricArcRadiusY * ratio;

        // Built directly rather than through CreateBaseShape, with no fill and the current stroke,
        // thickness and dash pattern.
        Path arcPath = new Path
        {
            Stroke = _currentStrokeBrush,
            StrokeThickness = _currentThickness,
            StrokeDashArray = _currentDashArray,
            Name = GenerateName("ConcentricArc")
        };
        // History is saved before the arc is added, so one undo removes it.
        SaveState();
        _currentDrawingElement = arcPath;
        DrawingCanvas.Children.Add(arcPath);
        // Capturing the mouse keeps move and up events reaching the canvas while the pointer
        // leaves it during the drag.
        DrawingCanvas.CaptureMouse();
    }

    /// <summary>
    /// The start point stays at the first click and the radii stay fixed from mouse-down; only the
    /// end point follows the cursor.
    /// </summary>
    private void UpdateConcentricArcVisual(Path path, Point currentPoint)
    {
        path.Data = GeometryProvider.CreateConcentricArcGeometry(
            _concentricArcCenter, _concentricArcStartPoint, currentPoint,
            _concentricArcRadiusX, _concentricArcRadiusY,
            _currentStartCapTag == "Arrow", _currentEndCapTag == "Arrow",
            _currentThickness);
    }

    /// <summary>
    /// A linear dimension takes three clicks: the first point, the second point, then the offset of
    /// the dimension line.
    /// </summary>
    private void HandleLinearDimensionMouseDown(Point clickedPoint, MouseButtonEventArgs e)
    {
        if (_dimStep == 0)
        {
            // History is saved before the temporary visual is added, so undo goes back to the
            // state before the dimension.
            SaveState();
            _dimStep = 1;
            _dimPt1 = clickedPoint;
            CreateTempDimensionVisual(_dimPt1, _dimPt1, "");
        }
        else if (_dimStep == 1)
        {
            // Holding Shift snaps the second point to an angle step of POLYLINE_ANGLE_SNAP_DEGREES
            // measured from the first point.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                _dimPt2 = SnapPointToAngle(_dimPt1, clickedPoint, POLYLINE_ANGLE_SNAP_DEGREES);
            }
            else
            {
                _dimPt2 = clickedPoint;
            }
            _dimStep = 2;
        }
        else if (_dimStep == 2)
        {
            if (_tempDimGroup != null)
            {
                // The offset is read from the event position relative to the canvas, not from
                // clickedPoint, and IsProjected is true only for the "DimProjected" tool.
                _tempDimGroup.Tag = new DimensionTag
                {
                    Type = "Linear",
                    Point1 = _dimPt1,
                    Point2 = _dimPt2,
                    OffsetPoint = e.GetPosition(DrawingCanvas),
                    IsProjected = _activeToolName == "DimProjected"
                };
                NormalizeCanvasGroup(_tempDimGroup);
                AttachEventsToElement(_tempDimGroup);
                SelectElement(_tempDimGroup);
            }
            _dimStep = 0;
            _tempDimGroup = null;
        }
    }

    /// <summary>
    /// During step 1 the offset passed equals the moving second point, so the preview lies on the
    /// measured segment; during step 2 the cursor sets the offset.
    /// </summary>
    private void HandleLinearDimensionMouseMove(Point currentPoint)
    {
        if (_dimStep == 1 && _tempDimGroup != null)
        {
            Point previewPt2 = currentPoint;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                previewPt2 = SnapPointToAngle(_dimPt1, currentPoint, POLYLINE_ANGLE_SNAP_DEGREES);
            }
            UpdateDimensionVisuals(_dimPt1, previewPt2, previewPt2, "");
        }
        else if (_dimStep == 2 && _tempDimGroup != null)
        {
            UpdateDimensionVisuals(_dimPt1, _dimPt2, currentPoint, "");
        }
    }

    /// <summary>
    /// An angular dimension takes three clicks: the vertex, a point on the first ray, then the
    /// position stored as the offset.
    /// </summary>
    private void HandleAngularDimensionMouseDown(Point clickedPoint, MouseButtonEventArgs e)
    {
        if (_dimStep == 0)
        {
            SaveState();
            _dimAngleCenter = clickedPoint;
            _dimStep = 1;

            // A zero-length dashed guide line starts at the vertex and follows the cursor until
            // the second click.
            _tempGuideLine = new Line
            {
                X1 = _dimAngleCenter.X,
                Y1 = _dimAngleCenter.Y,
                X2 = _dimAngleCenter.X,
                Y2 = _dimAngleCenter.Y,
                Stroke = Brushes.Gray,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 2 }
            };
            DrawingCanvas.Children.Add(_tempGuideLine);
        }
        else if (_dimStep == 1)
        {
            _dimAngleStart = clickedPoint;
            _dimStep = 2;
            // The guide line is removed and cleared before the angular preview replaces it.
            if (_tempGuideLine != null) { DrawingCanvas.Children.Remove(_tempGuideLine); _tempGuideLine = null; }

            CreateTempAngularVisual(_dimAngleCenter, _dimAngleStart, "", "");
        }
        else if (_dimStep == 2)
        {
            if (_tempDimGroup != null)
            {
                // Only angular dimensions get a generated name here; linear ones keep whatever
                // name the temporary visual was given.
                _tempDimGroup.Name = GenerateName("CotationAng");
                _tempDimGroup.Tag = new DimensionTag
                {
                    Type = "Angular",
                    Point1 = _dimAngleCenter,
                    Point2 = _dimAngleStart,
                    OffsetPoint = e.GetPosition(DrawingCanvas),
                    IsProjected = false
                };
                NormalizeCanvasGroup(_tempDimGroup);
                AttachEventsToElement(_tempDimGroup);
                SelectElement(_tempDimGroup);
            }
            _dimStep = 0;
            _tempDimGroup = null;
        }
    }

    /// <summary>
    /// At step 1 only the guide line's free end moves; at step 2 the cursor drives the angular
    /// preview.
    /// </summary>
    private void HandleAngularDimensionMouseMove(Point currentPoint)
    {
        if (_dimStep == 1 && _tempGuideLine != null)
        {
            _tempGuideLine.X2 = currentPoint.X;
            _tempGuideLine.Y2 = currentPoint.Y;
        }
        else if (_dimStep == 2 && _tempDimGroup != null)
        {
            UpdateAngularVisuals(_dimAngleCenter, _dimAngleStart, currentPoint, "");
        }
    }

    /// <summary>
    /// The first click adds the point twice: one copy is a fixed vertex and the other is a floating
    /// end that UpdatePolylineVisual moves. Each later click appends a new floating end, freezing
    /// the previous one. For example, click A gives [A,A], moving to B gives [A,B], and clicking at
    /// B gives [A,B,B].
    /// </summary>
    private void HandlePolylineClick(Point clickedPoint)
    {
        if (_activePolyline == null)
        {
            SaveState();
            _activePolyline = CreateBaseShape<Polyline>("Polyligne", true);
            // The Miter join gives sharp corners at the vertices.
            _activePolyline.StrokeLineJoin = PenLineJoin.Miter;
            _activePolyline.Points.Add(clickedPoint);
            _activePolyline.Points.Add(clickedPoint);
            DrawingCanvas.Children.Add(_activePolyline);
        }
        else
        {
            _activePolyline.Points.Add(clickedPoint);
        }
    }

    /// <summary>
    /// Must only run while a polyline is active, because of the null-forgiving accesses. After
    /// creation the polyline always has at least two points.
    /// </summary>
    private void UpdatePolylineVisual(Point currentPoint)
    {
        Point pointToSet = currentPoint;
        // Shift snaps the floating end relative to the second-to-last point, which is the last
        // fixed vertex.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift && _activePolyline!.Points.Count >= 2)
        {
            Point prevPoint = _activePolyline.Points[_activePolyline.Points.Count - 2];
            pointToSet = SnapPointToAngle(prevPoint, pointToSet, POLYLINE_ANGLE_SNAP_DEGREES);
        }
        _activePolyline!.Points[_activePolyline.Points.Count - 1] = pointToSet;
    }

    /// <summary>
    /// Clicks set the start point, the end point, then the first control point. "BezierQuad"
    /// finishes after that one control point; any other Bézier tool waits for a fourth click that
    /// sets the second control point.
    /// </summary>
    private void HandleBezierMouseDown(Point pt)
    {
        if (_bezierStep == 0)
        {
            SaveState();
            _bezierP1 = pt;
            _bezierStep = 1;
            Path bezierPath = CreateBaseShape<Path>("Bezier", false);
            bezierPath.Data = new PathGeometry();
            _currentDrawingElement = bezierPath;
            DrawingCanvas.Children.Add(bezierPath);
            // The mouse is captured for the whole Bézier sequence, so events keep arriving outside
            // the canvas.
            DrawingCanvas.CaptureMouse();
        }
        else if (_bezierStep == 1)
        {
            _bezierP2 = pt;
            _bezierStep = 2;
        }
        else if (_bezierStep == 2)
        {
            _bezierCP1 = pt;
            if (_activeToolName == "BezierQuad")
            {
                FinalizeBezier();
            }
            else
            {
                _bezierStep = 3;
            }
        }
        else if (_bezierStep == 3)
        {
            _bezierCP2 = pt;
            FinalizeBezier();
        }
    }

    #endregion

    /// <summary>
    /// Replaced by the deserialized settings in InitSettings when a config file exists.
    /// </summary>
    public AppSettings CurrentSettings { get; set; } = new AppSettings();
    /// <summary>
    /// Per-user folder of the settings file (%APPDATA%\MiniVectorDraw), created by SaveConfig
    /// before it writes; CONFIG_FILE_NAME is the full path of the JSON file inside it.
    /// </summary>
    private static readonly string ConfigDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MiniVectorDraw");
    private static readonly string CONFIG_FILE_NAME = System.IO.Path.Combine(ConfigDirectory, "MiniVectorDraw.json");
    /// <summary>
    /// Shown in the title until UpdateWindowTitle receives a file name.
    /// </summary>
    string _currentFileName = "Nouveau fichier";

    /// <summary>
    /// Default sub-tools remembered for each tool group.
    /// </summary>
    private string _lastRectangleSubTool = "Rectangle";
    private string _lastEllipseSubTool = "Cercle";
    private string _lastArcSubTool = "Arc";
    private string _lastDimSubTool = "DimLinear";
    private string _lastPolySubTool = "Polyligne";
    private string _LastBezierSubTool = "BezierQuad";
    private double _currentScaleFactor = 1.0;
    /// <summary>
    /// InitializeComponent must run first so the named controls used below exist. Settings are
    /// loaded before the scale selector is built, and _isLoaded is set only after both.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        // Vérifier la mise à jour
        AutoUpdaterDotNET.AutoUpdater.Start("https://203.0.113.10/MiniVectorDraw/MiniVectorDrawVersion.xml");

        Assembly? assembly = Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version;
        string versionString = $"v{version?.Major}.{version?.Minor}.{version?.Build}";
        
        // Récupération de la version informative qui contient le hash Git
        var infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(infoVersion) && infoVersion.Contains("+"))
        {
            var gitHash = infoVersion.Split('+')[1];
            if (gitHash.Length > 7) gitHash = gitHash.Substring(0, 7); // Format court
            versionString += " (" + gitHash + ")";
        }

        UpdateWindowTitle();

        // Initialisation des Bulles d'Aide (Tooltips)
        ToolTips.Initialize(this);
        UpdateRotationToolTips();

        // Activation du Drag & Drop
        CanvasScroll.AllowDrop = true;
        // Preview events tunnel, so the scroll viewer sees drag feedback before its child elements
        // handle it; the drop itself is handled by the canvas.
        CanvasScroll.PreviewDragEnter += CanvasScroll_DragEnter;
        CanvasScroll.PreviewDragOver += CanvasScroll_DragOver;
        CanvasScroll.PreviewDragLeave += CanvasScroll_DragLeave;
        DrawingCanvas.AllowDrop = true;
        DrawingCanvas.Drop += Canvas_Drop;

        if (BtnColorPicker != null)
        {
            BtnColorPicker.Background = _currentStrokeBrush; // Initialise le fond du color picker
        }

        InitSettings();

        InitializeScaleSelector();
        _isLoaded = true;


        UpdateHistoryButtons();
        UpdateCanvasBackground();
        SetActiveTool("Sélectionner");
        // Centering waits for Loaded, because WPF has not yet measured the view inside the
        // constructor.
        this.Loaded += (s, e) => CenterCanvasInView();
    }

    /// <summary>
    /// Builds the title from the assembly version plus a short hash taken from the informational
    /// version.
    /// </summary>
    private void UpdateWindowTitle(string? fileName = null)
    {
        Assembly? assembly = Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version;
        string versionString = $"v{version?.Major}.{version?.Minor}.{version?.Build}";

        // For an informational version such as "1.4.0+0123456789abc", the text after '+' is cut to
        // 7 characters, giving "MiniVectorDraw v1.4.0 (0123456) - Nouveau fichier". With no '+',
        // no hash is appended.
        var infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(infoVersion) && infoVersion.Contains("+"))
        {
            var gitHash = infoVersion.Split('+')[1];
            if (gitHash.Length > 7) gitHash = gitHash.Substring(0, 7);
            versionString += " (" + gitHash + ")";
        }

        // A null or empty name keeps the previous file name, so calling with no argument only
        // refreshes the title.
        if (!string.IsNullOrEmpty(fileName))
        {
            _currentFileName = fileName;
        }

        this.Title = "MiniVectorDraw " + versionString + " - " + _currentFileName;
    }

    private void InitSettings()
    {
        // With no config file, the explorer and the line-style button are set up from the field
        // defaults and loading stops.
        if (!File.Exists(CONFIG_FILE_NAME))
        {
            RefreshModelExplorer();
            UpdateExplorerVisibility();
            UpdateLineStyleButton(_currentThickness, _currentDashArray, _currentStartCapTag, _currentEndCapTag);
            return;
        }
        try
        {
            string jsonString = File.ReadAllText(CONFIG_FILE_NAME);
            var options = new JsonSerializerOptions();
            // Accepts "NaN", "Infinity" and "-Infinity" as string values for floating-point
            // fields; without this option such values make deserialization throw.
            options.NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals;

            // A JSON literal null yields no object, so fresh default settings are used instead.
            CurrentSettings = JsonSerializer.Deserialize<AppSettings>(jsonString, options) ?? new AppSettings();
            LoadSettings(CurrentSettings);
        }
        catch { }
        RefreshModelExplorer();
        UpdateExplorerVisibility();
    }

    #region Private event methods

    /// <summary>
    /// The inspector's state is saved and the inspector closed before SaveConfig runs, then the
    /// base handler completes the close.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (_inspectorWindow != null)
        {
            SaveInspectorState(_inspectorWindow);
            _inspectorWindow.Close();
        }
        SaveConfig();
        base.OnClosed(e);
    }
    #endregion

}
