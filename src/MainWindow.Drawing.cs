/*
 * Manages the drawing lifecycle of the main window: creating styled shapes, loading and saving
 * drawings, guarding unsaved changes and building folder trees. LoadFileDispatcher picks a loader
 * by file extension. It restores view state (print area, zoom, grid, rulers, scroll) only for an
 * .mvdx file opened without a drop point, recentres imported content, then wires events and adds
 * the elements to DrawingCanvas. Save, Load, New and window closing all pass through
 * CheckForUnsavedChanges, which depends on a successful save clearing _isModified. The explorer
 * refreshes rebuild TreeviewHaut and TreeviewBas from disk and reapply expansion state from sets
 * of normalized paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using AutoUpdaterDotNET;
using Path = System.IO.Path;

namespace MiniVectorDraw
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a multi-line text description of an element: its identity, Canvas position, size,
        /// rotation and bounds in DrawingCanvas coordinates. For a Canvas it adds one line per
        /// child with type-specific details. A null element yields a single marker line. Every
        /// exception from layout or transform queries is swallowed, so this method never throws.
        /// </summary>
        private void LogConstruction(string prefix, FrameworkElement? element = null)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine($"[Construction] {prefix}");

                if (element == null)
                {
                    sb.AppendLine("  element = null");
                }
                else
                {
                    sb.AppendLine($"  Type={element.GetType().Name}, Name={element.Name}, Tag={element.Tag}, Visibility={element.Visibility}");

                    // Canvas.GetLeft and GetTop return NaN when the attached property was never
                    // set on the element, and NaN is printed as such.
                    var left = Canvas.GetLeft(element);
                    if (double.IsNaN(left)) left = double.NaN;
                    var top = Canvas.GetTop(element);
                    if (double.IsNaN(top)) top = double.NaN;

                    sb.AppendLine($"  Left={left}, Top={top}, Width={element.Width}, Height={element.Height}, ActualWidth={element.ActualWidth}, ActualHeight={element.ActualHeight}");
                    // A null angle prints as n/a. A value is formatted with the invariant culture,
                    // so the decimal separator is always a dot.
                    var rot = GetRotationAngle(element);
                    sb.AppendLine($"  RotationAngle={(rot.HasValue ? rot.Value.ToString(CultureInfo.InvariantCulture) + "°" : "n/a")}");

                    // Bounds transformed into canvas coordinates
                    if (DrawingCanvas != null)
                    {
                        try
                        {
                            // ActualWidth and ActualHeight are zero before the first layout pass,
                            // so the declared Width and Height serve as fallback; if those are
                            // unset (NaN) the size becomes 0. Example: an unmeasured element with
                            // Width=80 and no Height gives Rect(0,0,80,0), whose transformed
                            // position still shows where it sits.
                            var localW = element.ActualWidth > 0 ? element.ActualWidth : element.Width;
                            var localH = element.ActualHeight > 0 ? element.ActualHeight : element.Height;
                            if (double.IsNaN(localW)) localW = 0;
                            if (double.IsNaN(localH)) localH = 0;
                            var local = new Rect(0, 0, localW, localH);
                            // TransformToAncestor throws when the element is not a descendant of
                            // DrawingCanvas; the catch then reports the bounds as unavailable
                            // instead of ending the report.
                            var trans = element.TransformToAncestor(DrawingCanvas);
                            var boundsOnCanvas = trans.TransformBounds(local);
                            sb.AppendLine($"  TransformedBoundsOnCanvas={boundsOnCanvas}");
                        }
                        catch { sb.AppendLine("  TransformedBoundsOnCanvas=unavailable"); }
                    }

                    // A Canvas is described as a group. idx advances for every child, including
                    // non-FrameworkElement ones, so the printed indices match positions in
                    // Children.
                    if (element is Canvas logCanvas)
                    {
                        sb.AppendLine($"  Canvas children count = {logCanvas.Children.Count}");
                        int idx = 0;
                        foreach (var ch in logCanvas.Children)
                        {
                            if (ch is FrameworkElement fe)
                            {
                                var cLeft = Canvas.GetLeft(fe);
                                var cTop = Canvas.GetTop(fe);
                                var cLeftStr = double.IsNaN(cLeft) ? "NaN" : cLeft.ToString(CultureInfo.InvariantCulture);
                                var cTopStr = double.IsNaN(cTop) ? "NaN" : cTop.ToString(CultureInfo.InvariantCulture);
                                var cRot = GetRotationAngle(fe);
                                var cRotStr = cRot.HasValue ? cRot.Value.ToString(CultureInfo.InvariantCulture) + "°" : "n/a";

                                // Each shape type reports its own geometry: endpoints for lines,
                                // point counts for polygons and polylines, and geometry bounds for
                                // paths. Any other FrameworkElement falls to the generic line at
                                // the end.
                                if (fe is Line ln)
                                {
                                    sb.AppendLine($"    [{idx}] Line: X1={ln.X1}, Y1={ln.Y1}, X2={ln.X2}, Y2={ln.Y2}, CanvasLeft={cLeftStr}, CanvasTop={cTopStr}, StrokeTh={ln.StrokeThickness}, Rotation={cRotStr}");
                                }
                                else if (fe is Polygon pg)
                                {
                                    sb.AppendLine($"    [{idx}] Polygon: Points={pg.Points.Count}, CanvasLeft={cLeftStr}, CanvasTop={cTopStr}, StrokeTh={pg.StrokeThickness}, Rotation={cRotStr}");
                                }
                                else if (fe is Polyline pl)
                                {
                                    sb.AppendLine($"    [{idx}] Polyline: Points={pl.Points.Count}, CanvasLeft={cLeftStr}, CanvasTop={cTopStr}, StrokeTh={pl.StrokeThickness}, Rotation={cRotStr}");
                                }
                                else if (fe is System.Windows.Shapes.Path p)
                                {
                                    // A path without Data reports Rect.Empty. When its geometry
                                    // carries a TranslateTransform, that X and Y are added to the
                                    // rect so the reported bounds show the shifted position.
                                    Rect db = p.Data?.Bounds ?? Rect.Empty;
                                    if (p.Data?.Transform is TranslateTransform tt) db.Offset(tt.X, tt.Y);
                                    sb.AppendLine($"    [{idx}] Path: DataBounds={db}, CanvasLeft={cLeftStr}, CanvasTop={cTopStr}, StrokeTh={p.StrokeThickness}, Rotation={cRotStr}");
                                }
                                else if (fe is Rectangle || fe is Ellipse)
                                {
                                    // Rectangle and Ellipse are both Shapes, so the cast always
                                    // succeeds here and StrokeThickness is always printed.
                                    sb.AppendLine($"    [{idx}] Shape: Type={ch.GetType().Name}, CanvasLeft={cLeftStr}, CanvasTop={cTopStr}, W={fe.Width}, H={fe.Height}, StrokeTh={(fe as Shape)?.StrokeThickness}, Rotation={cRotStr}");
                                }
                                else if (fe is TextBlock tb)
                                {
                                    // Text blocks get their canvas-space bounds with the same
                                    // ActualWidth/Width fallback as above. Any failure leaves the
                                    // value as n/a.
                                    string bounds = "n/a";
                                    try
                                    {
                                        var localW = tb.ActualWidth > 0 ? tb.ActualWidth : tb.Width;
                                        var localH = tb.ActualHeight > 0 ? tb.ActualHeight : tb.Height;
                                        if (double.IsNaN(localW)) localW = 0;
                                        if (double.IsNaN(localH)) localH = 0;
                                        var local = new Rect(0, 0, localW, localH);
                                        var trans = tb.TransformToAncestor(DrawingCanvas);
                                        var boundsOnCanvas = trans.TransformBounds(local);
                                        bounds = boundsOnCanvas.ToString();
                                    }
                                    catch { }
                                    sb.AppendLine($"    [{idx}] TextBlock: Text='{tb.Text}', CanvasLeft={cLeftStr}, CanvasTop={cTopStr}, Rotation={cRotStr}, BoundsOnCanvas={bounds}");
                                }
                                else
                                {
                                    sb.AppendLine($"    [{idx}] Type={ch.GetType().Name}, Tag={fe.Tag}, Vis={fe.Visibility}, CanvasLeft={cLeftStr}, CanvasTop={cTopStr}, Rotation={cRotStr}");
                                }
                            }
                            else
                            {
                                // Children that are not FrameworkElements get only their type
                                // name, with no position or rotation.
                                sb.AppendLine($"    [{idx}] Non-FrameworkElement child: {ch?.GetType().Name}");
                            }
                            idx++;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates a new shape of type T styled from the current pen settings: a generated name,
        /// stroke brush, thickness, dash array and both line caps. useFill chooses between
        /// GetRealFill() and a null Fill, so callers can ask for an unfilled outline.
        /// </summary>
        private T CreateBaseShape<T>(string prefixName, bool useFill) where T : Shape, new()
        {
            T shape = new T();
            shape.Name = GenerateName(prefixName);
            shape.Stroke = _currentStrokeBrush;
            shape.StrokeThickness = _currentThickness;
            shape.StrokeDashArray = _currentDashArray;

            // Synchro des Caps à la création
            if (Enum.TryParse(_currentStartCapTag, out PenLineCap startCap))
                shape.StrokeStartLineCap = startCap;
            else
                shape.StrokeStartLineCap = PenLineCap.Round;

            if (Enum.TryParse(_currentEndCapTag, out PenLineCap endCap))
                shape.StrokeEndLineCap = endCap;
            else
                shape.StrokeEndLineCap = PenLineCap.Round;

            if (useFill)
            {
                shape.Fill = GetRealFill();
            }
            else
            {
                shape.Fill = null;
            }
            return shape;
        }

        /// <summary>
        /// Builds a report with one four-line block per child of myCanvas, in Children order: type,
        /// name and tag; Z-index, position and size; fill, opacity and visibility; then a
        /// separator. "SansNom" appears only for elements that are not FrameworkElements, because
        /// an unnamed FrameworkElement has an empty Name. "PasDeTag" marks a missing tag.
        /// </summary>
        public void RunCanvasDiagnostics(Canvas myCanvas)
        {
            StringBuilder rapport = new StringBuilder();
            rapport.AppendLine("--- DIAGNOSTIC DU CANVAS ---");
            rapport.AppendLine($"Nombre d'éléments : {myCanvas.Children.Count}");

            for (int i = 0; i < myCanvas.Children.Count; i++)
            {
                UIElement element = myCanvas.Children[i];
                FrameworkElement? fElement = element as FrameworkElement;

                int zIndex = Canvas.GetZIndex(element);
                string nom = fElement?.Name ?? "SansNom";
                string tag = fElement?.Tag?.ToString() ?? "PasDeTag";
                string type = element.GetType().Name;

                // Unset Left or Top prints as NaN; the F1 format used below keeps one decimal.
                double left = Canvas.GetLeft(element);
                double top = Canvas.GetTop(element);
                // A positive explicit Width or Height wins; otherwise the laid-out ActualWidth or
                // ActualHeight is used, and 0 for non-FrameworkElements. Example: Width unset
                // (NaN) with ActualWidth 120 gives 120.0, because NaN > 0 is false.
                double width = fElement?.Width > 0 ? fElement.Width : (fElement?.ActualWidth ?? 0);
                double height = fElement?.Height > 0 ? fElement.Height : (fElement?.ActualHeight ?? 0);

                string couleur = "N/A";
                var visibilite = element.Visibility.ToString();
                var opacite = element.Opacity;


                // On essaie de récupérer la propriété Fill ou Background selon le type
                if (element is Shape s && s.Fill != null) couleur = s.Fill.ToString();
                else if (element is Control c && c.Background != null) couleur = c.Background.ToString();
                else if (element is Panel p && p.Background != null) couleur = p.Background.ToString();

                rapport.AppendLine($"[Index {i}] {type} | Name: {nom} | Tag: {tag}");
                rapport.AppendLine($"   -> Z-Index: {zIndex} | Pos: ({left:F1}, {top:F1}) | Size: {width:F1}x{height:F1}");
                rapport.AppendLine($"   -> Visual: Fill={couleur} | Opacity={opacite} | Vis={visibilite}");
                rapport.AppendLine("------------------------------------");
            }
        }

        /// <summary>
        /// Finds the TextBlock behind a text element: the element itself, or the direct child of a
        /// Border wrapper. Any other element, including a Border whose child is not a TextBlock,
        /// gives null.
        /// </summary>
        private TextBlock? GetTargetTextBlock(UIElement element)
        {
            if (element is TextBlock tb) return tb;
            if (element is Border b && b.Child is TextBlock innerTb) return innerTb;
            return null;
        }

        /// <summary>
        /// Loads a drawing file and adds its elements to DrawingCanvas without clearing it; callers
        /// that replace the drawing clear the canvas first. SaveState runs before anything is
        /// touched. With no dropPosition, an .mvdx model also restores the saved print area, zoom,
        /// grid, rulers and scroll. With a dropPosition the file's content is centred on that point
        /// and the view settings are left alone.
        /// </summary>
        private void LoadFileDispatcher(string filePath, Point? dropPosition = null)
        {
            SaveState();
            List<FrameworkElement> loadedElements = new List<FrameworkElement>();
            // The extension is lowercased, so .MVDX and .Svg also match. Any other extension
            // leaves the list empty, and the method returns at the empty check without changing
            // the canvas.
            string ext = Path.GetExtension(filePath).ToLower();
            MvdxService.MvdxModel? loadedModel = null;

            if (ext == ".mvdx")
            {
                loadedElements = MvdxService.Load(filePath, out loadedModel);
                // View state is restored only on a plain open. A dropped .mvdx file is merged in
                // as content and keeps the current print area, zoom and grid.
                if (loadedModel != null && !dropPosition.HasValue)
                {
                    // A file saved with a print area shows it, creating the frame when none exists
                    // yet, at the saved size and Canvas position. A file saved without one (0x0)
                    // leaves the current frame as it is.
                    if (loadedModel.PrintAreaWidth > 0 && loadedModel.PrintAreaHeight > 0)
                    {
                        ShowOrUpdatePrintArea(loadedModel.PrintAreaWidth, loadedModel.PrintAreaHeight);
                        if (_printAreaRect != null)
                        {
                            Canvas.SetLeft(_printAreaRect, loadedModel.PrintAreaLeft);
                            Canvas.SetTop(_printAreaRect, loadedModel.PrintAreaTop);
                        }
                    }
                    // A non-positive ZoomLevel keeps the current zoom. Example: 1.5 sets both
                    // scales to 1.5 and shows 150%. A value of 0.125 shows 12%, because Math.Round
                    // rounds halves to even.
                    if (loadedModel.ZoomLevel > 0)
                    {
                        _currentZoomLevel = loadedModel.ZoomLevel;

                        // Sécurité : on vérifie que CanvasScale n'est pas null
                        if (CanvasScale != null)
                        {
                            CanvasScale.ScaleX = _currentZoomLevel;
                            CanvasScale.ScaleY = _currentZoomLevel;
                        }

                        // Sécurité : on vérifie que TxtZoomLevel n'est pas null
                        if (TxtZoomLevel != null)
                        {
                            TxtZoomLevel.Text = $"{Math.Round(_currentZoomLevel * 100)}%";
                        }
                    }


                    // The toggle buttons and _gridManager are updated together so the buttons
                    // match the grid. A visible iso grid checks BtnGridIso, and a visible square
                    // grid checks BtnGridSquare. A hidden grid unchecks both and always passes
                    // false for the magnet, whatever was saved.
                    bool magnetOn = loadedModel.GridIsMagnetActive;
                    if (loadedModel.GridIsVisible)
                    {
                        if (loadedModel.GridIsIsometric)
                        {
                            if (BtnGridIso != null)
                                BtnGridIso.IsChecked = true;
                            if (BtnGridSquare != null)
                                BtnGridSquare.IsChecked = false;
                            _gridManager.SetIsoGrid(true, magnetOn);
                        }
                        else
                        {
                            if (BtnGridSquare != null)
                                BtnGridSquare.IsChecked = true;
                            if (BtnGridIso != null)
                                BtnGridIso.IsChecked = false;
                            _gridManager.SetSquareGrid(true, magnetOn);
                        }
                    }
                    else
                    {
                        if (BtnGridSquare != null)
                            BtnGridSquare.IsChecked = false;
                        if (BtnGridIso != null)
                            BtnGridIso.IsChecked = false;
                        _gridManager.SetSquareGrid(false, false);
                    }
                    // UpdateRulersVisibility runs only when the saved ruler flag differs from the
                    // current one.
                    if (loadedModel.RulersAreVisible != _areRulersVisible)
                    {
                        _areRulersVisible = loadedModel.RulersAreVisible;
                        UpdateRulersVisibility();
                    }
                    UpdateCanvasBackground();
                    // Scrolling is deferred at Loaded priority, so it runs after the new zoom has
                    // been laid out and the ScrollViewer has the matching extent for these
                    // offsets.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CanvasScroll.ScrollToHorizontalOffset(loadedModel.ScrollX);
                        CanvasScroll.ScrollToVerticalOffset(loadedModel.ScrollY);
                    }), DispatcherPriority.Loaded);
                }
            }
            else if (ext == ".svg") { loadedElements = SvgService.LoadFromSvg(filePath); }
            else if (ext == ".vsdx") { loadedElements = VsdxService.Load(filePath); }

            // The background is restored whenever the model carries base64 image data, and this
            // also holds for a dropped .mvdx file.
            if (loadedModel != null && !string.IsNullOrEmpty(loadedModel.BackgroundBase64))
            {
                SetCanvasBackgroundFromBase64(loadedModel.BackgroundBase64, loadedModel.BackgroundOpacity, loadedModel.BackgroundIsLocked, loadedModel.BackgroundWidth, loadedModel.BackgroundHeight, loadedModel.BackgroundLeft, loadedModel.BackgroundTop);
            }

            // An empty result ends here. For an .mvdx file the view settings above have already
            // been applied, and its background restored, but no elements or modified flag are changed.
            if (loadedElements.Count == 0) return;

            // The combined bounds of the loaded set drive the recentring below. The flag passed is
            // true only for .mvdx files.
            Rect bounds = CalculateElementsBounds(loadedElements, ext == ".mvdx");

            // A drop moves the whole set so the centre of its bounds lands on the drop point.
            // Example: bounds (100,100,200,50) have centre (200,125); a drop at (500,300) gives
            // offset (300,175), which is applied to every element.
            if (dropPosition.HasValue)
            {
                Vector offset = new Vector(dropPosition.Value.X - (bounds.X + (bounds.Width / 2)), dropPosition.Value.Y - (bounds.Y + (bounds.Height / 2)));
                foreach (var el in loadedElements) ApplyOffsetToElement(el, offset);
            }
            else if (loadedModel == null)
            {
                // Loads without a model (SVG, Visio) are centred in the visible viewport. An .mvdx
                // file opened normally keeps its saved coordinates.
                Point canvasCenter;
                try
                {
                    // The viewport centre in scroll pixels is divided by the zoom to get canvas
                    // units. Example: HorizontalOffset 400, ViewportWidth 800 and zoom 2 give (400
                    // + 400) / 2 = 400.
                    if (CanvasScroll != null && _currentZoomLevel > 0)
                    {
                        double midX = CanvasScroll.HorizontalOffset + (CanvasScroll.ViewportWidth / 2);
                        double midY = CanvasScroll.VerticalOffset + (CanvasScroll.ViewportHeight / 2);
                        canvasCenter = new Point(midX / _currentZoomLevel, midY / _currentZoomLevel);
                    }
                    else
                    {
                        // Without a scroll viewer or a positive zoom, the canvas centre is used,
                        // and an unmeasured canvas counts as 2000 wide and high, giving
                        // (1000,1000). Any exception falls back to that same point.
                        double w = DrawingCanvas.ActualWidth > 0 ? DrawingCanvas.ActualWidth : 2000;
                        double h = DrawingCanvas.ActualHeight > 0 ? DrawingCanvas.ActualHeight : 2000;
                        canvasCenter = new Point(w / 2, h / 2);
                    }
                }
                catch { canvasCenter = new Point(1000, 1000); }

                // Bounds with zero or negative width or height, such as a single horizontal line
                // or Rect.Empty, skip centring, so no infinite offset is applied.
                if (bounds.Width > 0 && bounds.Height > 0)
                {
                    Vector offset = new Vector(canvasCenter.X - (bounds.X + (bounds.Width / 2)), canvasCenter.Y - (bounds.Y + (bounds.Height / 2)));
                    foreach (var el in loadedElements) ApplyOffsetToElement(el, offset);
                }
            }

            // Events are attached before each element joins the canvas. Elements are added in file
            // order, which also sets their stacking order among equal Z-indexes.
            foreach (var element in loadedElements)
            {
                AttachEventsToElement(element);
                DrawingCanvas.Children.Add(element);
            }

            // A drop adds to an existing drawing, so the document becomes modified. A plain open
            // matches the file on disk and is marked clean.
            if (dropPosition.HasValue) _isModified = true;
            else _isModified = false;

            // If the background window is open, its controls are refreshed from the current
            // background opacity, lock state, images folder and size.
            if (_backgroundWindow != null && _backgroundWindow.IsVisible)
            {
                var size = GetBackgroundSize();
                _backgroundWindow.InitValues("", _backgroundImageOpacity, _isBackgroundLocked, _imagesDirectoryPath, size.Width, size.Height);
            }
            UpdateSelectionInfo();
            UpdateHistoryButtons();
        }

        /// <summary>
        /// Asks for a target file and saves according to its extension: .mvdx stores the canvas
        /// together with print area, zoom, scroll, grid and ruler state, and any other choice goes
        /// to SVG. The suggested name depends on whether the grid is isometric. Cancelling the
        /// dialog changes nothing and leaves _isModified set, which CheckForUnsavedChanges relies
        /// on. The handler reads neither argument.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "MiniDraw (*.mvdx)|*.mvdx|SVG (*.svg)|*.svg",
                FileName = _gridManager.IsIsometric ? "Iso" : "Dessin",
                DefaultExt = ".mvdx",
                FilterIndex = 1,
                AddExtension = true
            };
            // The dialog starts in the models folder only when that folder exists.
            if (Directory.Exists(_modelsDirectoryPath)) sfd.InitialDirectory = _modelsDirectoryPath;

            if (sfd.ShowDialog() == true)
            {
                // Any extension other than .mvdx, including .svg, takes the SVG branch.
                if (Path.GetExtension(sfd.FileName).ToLower() == ".mvdx")
                {
                    var context = new MvdxService.SaveContext
                    {
                        PrintArea = _printAreaRect,
                        Zoom = _currentZoomLevel,
                        ScrollOffset = new Point(CanvasScroll.HorizontalOffset, CanvasScroll.VerticalOffset),
                        GridVisible = _gridManager.IsVisible,
                        GridIso = _gridManager.IsIsometric,
                        Magnet = _gridManager.IsMagnetActive,
                        ShowRulers = _areRulersVisible
                    };
                    MvdxService.Save(DrawingCanvas, sfd.FileName, context);
                }
                else
                {
                    SvgService.SaveToSvg(DrawingCanvas, sfd.FileName);
                }
                // Clearing the flag, updating the title and rebuilding the models tree happen only
                // after a confirmed save, so a newly created file appears in the explorer at once.
                _isModified = false;
                UpdateWindowTitle(Path.GetFileName(sfd.FileName));
                RefreshModelExplorer();
            }
        }

        /// <summary>
        /// Opens a file that replaces the current drawing. Unsaved changes are resolved first, and
        /// the canvas is cleared only after a file has been chosen, so cancelling either dialog
        /// keeps the drawing.
        /// </summary>
        private void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckForUnsavedChanges()) return;
            var openDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "MiniDraw (*.mvdx)|*.mvdx|SVG (*.svg)|*.svg|Visio (*.vsdx)|*.vsdx"
            };
            if (openDialog.ShowDialog() == true)
            {
                ClearCanvas();
                LoadFileDispatcher(openDialog.FileName);
                UpdateWindowTitle(Path.GetFileName(openDialog.FileName));
            }
        }

        /// <summary>
        /// Clears the canvas only when CheckForUnsavedChanges allows the current drawing to be
        /// discarded.
        /// </summary>
        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            if (CheckForUnsavedChanges())
            {
                ClearCanvas();
                UpdateWindowTitle("Nouveau fichier");
            }
        }

        /// <summary>
        /// Returns true when the caller may discard the drawing; a clean drawing passes without a
        /// prompt. Yes runs the save handler and returns true only if the save cleared _isModified,
        /// so cancelling the save dialog counts as Cancel. No returns true without saving. Cancel,
        /// or closing the message box, returns false.
        /// </summary>
        private bool CheckForUnsavedChanges()
        {
            if (!_isModified) return true;
            var result = MessageBox.Show("Le dessin actuel n'est pas sauvegardé. Voulez-vous l'enregistrer ?", "Sauvegarder le dessin ?", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes) { BtnSave_Click(null!, null!); return !_isModified; }
            return result == MessageBoxResult.No;
        }

        /// <summary>
        /// Cancels closing when the user backs out of the unsaved-changes prompt; otherwise the
        /// base handler raises the Closing event as usual.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!CheckForUnsavedChanges())
            {
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Turns a path into a comparable set key: the full path with trailing separators removed,
        /// so a folder path written with or without a final separator gives one key. A path that
        /// GetFullPath rejects is returned unchanged instead of throwing.
        /// </summary>
        private static string NormalizePath(string path)
        {
            try
            {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Rebuilds the models tree from disk: a root folder node, then its subfolders and
        /// .svg/.mvdx files. The open folders of the current tree (the saved paths before the first
        /// build) are copied into a normalized set before the tree is cleared and reapplied after
        /// the rebuild, so a refresh keeps open folders open. A
        /// missing models folder leaves the tree empty.
        /// </summary>
        private void RefreshModelExplorer()
        {
            if (TreeviewHaut == null) return;

            // OrdinalIgnoreCase makes paths that differ only in letter case match.
            HashSet<string> expandedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (TreeviewHaut.Items.Count > 0) { var live = new HashSet<string>(); SaveExpansionState(TreeviewHaut.Items, live); _treeExpandedPaths = live.ToList(); }
            if (_treeExpandedPaths != null)
            {
                foreach (var path in _treeExpandedPaths)
                {
                    expandedPaths.Add(NormalizePath(path));
                }
            }

            TreeviewHaut.Items.Clear();
            if (!Directory.Exists(_modelsDirectoryPath)) return;

            string rootPath = NormalizePath(_modelsDirectoryPath);
            // The root Tag holds the normalized path, the same form as the set keys, so the
            // expansion check compares like with like.
            TreeViewItem rootNode = new TreeViewItem
            {
                Header = new TextBlock { Text = "📁 " + new DirectoryInfo(_modelsDirectoryPath).Name, FontWeight = FontWeights.Bold },
                Tag = rootPath,
                IsExpanded = expandedPaths.Contains(rootPath)
            };
            LoadDirectory(rootNode, _modelsDirectoryPath);
            TreeviewHaut.Items.Add(rootNode);

            RestoreExpansionState(TreeviewHaut.Items, expandedPaths);
        }

        /// <summary>
        /// Does the same rebuild as RefreshModelExplorer for the images folder and TreeviewBas,
        /// with its own expanded-path set.
        /// </summary>
        private void RefreshImagesExplorer()
        {
            if (TreeviewBas == null) return;

            HashSet<string> expandedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (TreeviewBas.Items.Count > 0) { var live = new HashSet<string>(); SaveExpansionState(TreeviewBas.Items, live); _treeImagesExpandedPaths = live.ToList(); }
            if (_treeImagesExpandedPaths != null)
            {
                foreach (var path in _treeImagesExpandedPaths)
                {
                    expandedPaths.Add(NormalizePath(path));
                }
            }

            TreeviewBas.Items.Clear();
            if (!Directory.Exists(_imagesDirectoryPath)) return;

            string rootPath = NormalizePath(_imagesDirectoryPath);
            TreeViewItem rootNode = new TreeViewItem
            {
                Header = new TextBlock { Text = "🖼️ " + new DirectoryInfo(_imagesDirectoryPath).Name, FontWeight = FontWeights.Bold },
                Tag = rootPath,
                IsExpanded = expandedPaths.Contains(rootPath)
            };
            LoadImagesDirectory(rootNode, _imagesDirectoryPath);
            TreeviewBas.Items.Add(rootNode);

            RestoreExpansionState(TreeviewBas.Items, expandedPaths);
        }

        /// <summary>
        /// Recursively fills parent with one node per subfolder, each filled before it is added,
        /// and then one node per .svg or .mvdx file, so folders list before files. Extension
        /// matching ignores case. An I/O error stops only the current level, keeping the nodes
        /// already added; an error inside a subfolder is caught by that recursive call, so its
        /// siblings still load.
        /// </summary>
        private void LoadDirectory(TreeViewItem parent, string path)
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(path))
                {
                    var node = CreateStyledItem(dir, true);
                    LoadDirectory(node, dir);
                    parent.Items.Add(node);
                }
                // "*.*" returns every file; the Where filter keeps only the two drawing
                // extensions.
                foreach (var file in Directory.GetFiles(path, "*.*").Where(s => s.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".mvdx", StringComparison.OrdinalIgnoreCase)))
                {
                    var node = CreateStyledItem(file, false);
                    parent.Items.Add(node);
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills the images tree the same way as LoadDirectory, keeping png, jpg, jpeg, bmp, gif,
        /// tif and tiff files, with folders first and errors stopping only the current level.
        /// </summary>
        private void LoadImagesDirectory(TreeViewItem parent, string path)
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(path))
                {
                    var node = CreateStyledItem(dir, true);
                    LoadImagesDirectory(node, dir);
                    parent.Items.Add(node);
                }
                foreach (var file in Directory.GetFiles(path, "*.*").Where(s => s.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase)))
                {
                    var node = CreateStyledItem(file, false);
                    parent.Items.Add(node);
                }
            }
            catch { }
        }
    }
}
