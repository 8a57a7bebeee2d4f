/*
 * Manages the reference image behind the drawing, the grid toggle buttons, undo history and the
 * style pickers for a partial MainWindow. The reference image is rebuilt by
 * SetCanvasBackgroundImage from stored path, opacity and lock fields, and RestoreCanvasState
 * reuses those fields whenever undo or redo clears the canvas. UpdateBackgroundImageLayout fits
 * and centres the image, and the drag handlers then move it with the mouse. SaveState must run
 * before any edit so the snapshot holds the state before the change. The picker handlers update
 * the current stroke, fill or line style, apply it to the selected element, and persist it with
 * SaveConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Input;

namespace MiniVectorDraw
{
    public partial class MainWindow
    {
        /// <summary>
        /// Scales the image down to fit the canvas and centres it, but never enlarges it. Example:
        /// a 4000x3000 bitmap on a 1000x800 canvas gives scale min(0.25, 0.2667) = 0.25, a size of
        /// 1000x750, left 0 and top round(25) = 25.
        /// </summary>
        private void UpdateBackgroundImageLayout()
        {
            if (_backgroundImageElement == null || DrawingCanvas == null) return;

            var bmp = _backgroundImageElement.Source as System.Windows.Media.Imaging.BitmapSource;
            if (bmp == null) return;

            // Sizes use bitmap pixels, not DPI-adjusted units, so the natural size is the pixel
            // count.
            double imgW = bmp.PixelWidth;
            double imgH = bmp.PixelHeight;

            double canvasWidth = DrawingCanvas.ActualWidth;
            double canvasHeight = DrawingCanvas.ActualHeight;

            // Before the first layout pass, ActualWidth and ActualHeight are 0, so the window size
            // is used instead, with at least 100 on each side.
            if (canvasWidth <= 1 || canvasHeight <= 1)
            {
                canvasWidth = Math.Max(100, this.ActualWidth);
                canvasHeight = Math.Max(100, this.ActualHeight);
            }

            double scale = Math.Min(canvasWidth / imgW, canvasHeight / imgH);
            if (scale > 1d) scale = 1d; // only reduce 

            // The Math.Max floor keeps both sides at least 1 for very small scales.
            double newWidth = Math.Max(1d, imgW * scale);
            double newHeight = Math.Max(1d, imgH * scale);

            _backgroundImageElement.Width = newWidth;
            _backgroundImageElement.Height = newHeight;
            
            ((Image)_backgroundImageElement).Stretch = Stretch.Uniform;

            // Rounding keeps the image on whole units; the NaN checks below fall back to 0.
            var left = Math.Round((canvasWidth - newWidth) / 2d);
            var top = Math.Round((canvasHeight - newHeight) / 2d);

            if (double.IsNaN(left)) left = 0;
            if (double.IsNaN(top)) top = 0;

            Canvas.SetLeft(_backgroundImageElement, left);
            Canvas.SetTop(_backgroundImageElement, top);
        }

        /// <summary>
        /// The fields are stored first, even when the path is empty or missing, because
        /// RestoreCanvasState rebuilds the image from them later.
        /// </summary>
        public void SetCanvasBackgroundImage(string path, double opacity, bool isLocked)
        {
            _backgroundImagePath = path;
            _backgroundImageOpacity = opacity;
            _isBackgroundLocked = isLocked;

            // The old element is detached from the canvas and its handlers are removed before a
            // new one is made. Otherwise repeated calls would leave stale images and handlers that
            // fire twice.
            if (_backgroundImageElement != null)
            {
                if (DrawingCanvas != null && DrawingCanvas.Children.Contains(_backgroundImageElement))
                {
                    DrawingCanvas.Children.Remove(_backgroundImageElement);
                }
                if (DrawingCanvas != null) DrawingCanvas.SizeChanged -= DrawingCanvas_BackgroundSizeChanged;

                _backgroundImageElement.MouseLeftButtonDown -= BackgroundImage_MouseLeftButtonDown;
                _backgroundImageElement.MouseMove -= BackgroundImage_MouseMove;
                _backgroundImageElement.MouseLeftButtonUp -= BackgroundImage_MouseLeftButtonUp;
                _backgroundImageElement.MouseRightButtonDown -= BackgroundImage_MouseRightButtonDown;

                _backgroundImageElement = null;
            }

            // An empty or missing path leaves no background element; the settings stay stored.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

            try
            {

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path);
                // OnLoad decodes the whole image during EndInit, so the bitmap does not keep
                // reading from the file later.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                _backgroundImageElement = new System.Windows.Controls.Image
                {
                    Tag = "BACKGROUND",
                    Name = "BACKGROUND",
                    Source = bitmap,
                    Opacity = opacity,
                    IsHitTestVisible = !isLocked,
                    Stretch = Stretch.Uniform
                };

                // The lowest Z-index together with insertion at index 0 keeps the image behind
                // every shape, including ones added later.
                Panel.SetZIndex(_backgroundImageElement, int.MinValue);

                DrawingCanvas.Children.Insert(0, _backgroundImageElement);

                _backgroundImageElement.MouseLeftButtonDown += BackgroundImage_MouseLeftButtonDown;
                _backgroundImageElement.MouseMove += BackgroundImage_MouseMove;
                _backgroundImageElement.MouseLeftButtonUp += BackgroundImage_MouseLeftButtonUp;
                _backgroundImageElement.MouseRightButtonDown += BackgroundImage_MouseRightButtonDown;

                UpdateBackgroundImageLayout();

                if (DrawingCanvas != null)
                {
                    // The handler is removed before it is added, so it is subscribed exactly once
                    // even if it was already attached.
                    DrawingCanvas.SizeChanged -= DrawingCanvas_BackgroundSizeChanged;
                    DrawingCanvas.SizeChanged += DrawingCanvas_BackgroundSizeChanged;
                }

                UpdateBackgroundCursor();
            }
            catch (Exception ex)
            {
                // Load or decode failures are shown in a message box instead of being rethrown to
                // the caller.
                MessageBox.Show("Erreur chargement image : " + ex.Message);
            }
        }

        /// <summary>
        /// Re-centres and refits the image whenever the canvas is resized, while this handler is
        /// attached.
        /// </summary>
        private void DrawingCanvas_BackgroundSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateBackgroundImageLayout();
        }

        /// <summary>
        /// The SizeAll cursor shows that an unlocked image can be dragged; a locked image shows the
        /// arrow.
        /// </summary>
        private void UpdateBackgroundCursor()
        {
            if (_backgroundImageElement == null) return;
            if (_isBackgroundLocked)
                _backgroundImageElement.Cursor = Cursors.Arrow; 
            else
                _backgroundImageElement.Cursor = Cursors.SizeAll; 
        }

        /// <summary>
        /// Starts a drag by recording the mouse position and the image's starting offsets.
        /// MouseMove then computes positions from these, and mouse capture keeps events coming even
        /// when the pointer leaves the image.
        /// </summary>
        private void BackgroundImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_backgroundImageElement == null || DrawingCanvas == null) return;
            if (_isBackgroundLocked) return; // Propagate event if locked so we can interact with shapes below


            // Suspend layout updates during drag
            if (DrawingCanvas != null)
                DrawingCanvas.SizeChanged -= DrawingCanvas_BackgroundSizeChanged;

            // The size handler is not re-attached when the drag ends. Only
            // SetCanvasBackgroundImage re-attaches it, so a dragged position is not re-centred on
            // resize.
            _isBackgroundDragging = true;
            _backgroundDragStartMouse = e.GetPosition(DrawingCanvas);
            _backgroundDragStartLeft = Canvas.GetLeft(_backgroundImageElement);
            _backgroundDragStartTop = Canvas.GetTop(_backgroundImageElement);
            // Canvas.GetLeft and GetTop return NaN when no offset was set, which would make every
            // later position NaN.
            if (double.IsNaN(_backgroundDragStartLeft)) _backgroundDragStartLeft = 0;
            if (double.IsNaN(_backgroundDragStartTop)) _backgroundDragStartTop = 0;

            _backgroundImageElement.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Each position is worked out from the drag start plus the total mouse delta, not step by
        /// step, so errors don't build up. Example: start left 25 and top 40, mouse moved from
        /// (100,100) to (130,90), giving left 55 and top 30.
        /// </summary>
        private void BackgroundImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isBackgroundDragging || _backgroundImageElement == null || DrawingCanvas == null) return;
            var mousePos = e.GetPosition(DrawingCanvas);
            var delta = mousePos - _backgroundDragStartMouse;
            var newLeft = _backgroundDragStartLeft + delta.X;
            var newTop = _backgroundDragStartTop + delta.Y;
            Canvas.SetLeft(_backgroundImageElement, newLeft);
            Canvas.SetTop(_backgroundImageElement, newTop);
            e.Handled = true;
        }

        /// <summary>
        /// Ends the drag and releases capture; the image stays where it was dropped.
        /// </summary>
        private void BackgroundImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isBackgroundDragging || _backgroundImageElement == null) return;
            _isBackgroundDragging = false;
            try { _backgroundImageElement.ReleaseMouseCapture(); } catch { }
            e.Handled = true;
        }
        
        /// <summary>
        /// A right click during a drag stops the drag at its current position; it does not move the
        /// image back to the start. Outside a drag the event is left unhandled.
        /// </summary>
        private void BackgroundImage_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isBackgroundDragging)
            {
                _isBackgroundDragging = false;
                if (_backgroundImageElement != null)
                {
                    try { _backgroundImageElement.ReleaseMouseCapture(); } catch { }
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Stores the settings even when there is no image, so the next rebuild uses them. Locking
        /// turns off hit testing, so clicks pass through to the shapes beneath.
        /// </summary>
        public void UpdateBackgroundProperties(double opacity, bool isLocked)
        {
            _backgroundImageOpacity = opacity;
            _isBackgroundLocked = isLocked;

            if (_backgroundImageElement != null)
            {
                _backgroundImageElement.Opacity = opacity;
                _backgroundImageElement.IsHitTestVisible = !isLocked;
                UpdateBackgroundCursor();
            }
        }
        #region Inspector State

        /// <summary>
        /// Redraws the grid through the grid manager, then syncs both grid toggle buttons. Each
        /// button is checked and green when its grid is active with the magnet off, indeterminate
        /// (null) and pale green when the magnet is on, and unchecked and red when its grid is off.
        /// </summary>
        private void UpdateCanvasBackground()
        {
             _gridManager.UpdateCanvasBackground(DrawingCanvas);

                        var colorOn = new SolidColorBrush(System.Windows.Media.Colors.LimeGreen);
                        var colorOff = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 100, 100));
            // Lighter yellow for Magnet Active
            var colorMagnetActive = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 230, 140));
            // Suppress Checked/Unchecked handlers while we programmatically
            // update the toggle states to avoid re-entering this method
            // recursively (which can freeze the UI).
            _suppressGridToggleEvents = true;
            try
            {
                // Update Buttons
                if (BtnGridSquare != null)
                {
                    if (_gridManager.IsSquareGridActive)
                    {
                        BtnGridSquare.IsChecked = !_gridManager.IsMagnetActive ? true : (bool?)null;
                        BtnGridSquare.Background = _gridManager.IsMagnetActive ? colorMagnetActive : colorOn;
                    }
                    else
                    {
                        BtnGridSquare.IsChecked = false;
                        BtnGridSquare.Background = colorOff;
                    }
                }

                if (BtnGridIso != null)
                {
                    if (_gridManager.IsIsoGridActive)
                    {
                        BtnGridIso.IsChecked = !_gridManager.IsMagnetActive ? true : (bool?)null;
                        BtnGridIso.Background = _gridManager.IsMagnetActive ? colorMagnetActive : colorOn;
                    }
                    else
                    {
                        BtnGridIso.IsChecked = false;
                        BtnGridIso.Background = colorOff;
                    }
                }
            }
            finally
            {
                // The finally block clears the flag even if a button update throws, so later user
                // toggles are not ignored.
                _suppressGridToggleEvents = false;
            }
        }
        /// <summary>
        /// Saves the position and size only in the Normal state, so maximized or minimized bounds
        /// are not kept as the restore size. The selected tab is always saved.
        /// </summary>
        private void SaveInspectorState(InspectorWindow window)
        {
            if (window.WindowState == WindowState.Normal)
            {
                _inspectorLeft = window.Left;
                _inspectorTop = window.Top;
                _inspectorWidth = window.Width;
                _inspectorHeight = window.Height;
            }
            _inspectorTabIndex = window.SelectedTabIndex;
        }
        #endregion

        #region History & State Management


        /// <summary>
        /// Called externally (e.g. from dialogs) to snapshot state before a change,
        /// so the user can Undo the modification.
        /// </summary>
        public void RegisterChangeForUndo()
        {
            SaveState();
        }

        /// <summary>
        /// Any open floating text box is finalized first so its text is part of the snapshot. The
        /// snapshot is then taken, the undo and redo buttons are refreshed, and the document is
        /// marked as modified.
        /// </summary>
        private void SaveState()
        {
            if (_activeFloatingTextBox != null) FinalizeTextCreation();

            _historyManager.SaveState(DrawingCanvas);
            UpdateHistoryButtons();
            _isModified = true;
        }

        /// <summary>
        /// Both buttons are null-checked because this can run before those controls exist.
        /// </summary>
        private void UpdateHistoryButtons()
        {
            if (BtnUndo != null) BtnUndo.IsEnabled = _historyManager.CanUndo;
            if (BtnRedo != null) BtnRedo.IsEnabled = _historyManager.CanRedo;
        }

        /// <summary>
        /// Clearing the canvas also removes the background image and the print-area rectangle,
        /// since neither is in the saved list. Both are put back before the restored elements are
        /// added.
        /// </summary>
        private void RestoreCanvasState(List<FrameworkElement> elements)
        {
            // Preserve background image properties across undo/redo
            double savedBgW = double.NaN, savedBgH = double.NaN;
            double savedBgL = 0, savedBgT = 0;

            // The size and position are read before clearing, because SetCanvasBackgroundImage
            // would otherwise re-fit and re-centre the image and lose a manual drag.
            if (_backgroundImageElement != null)
            {
                savedBgW = _backgroundImageElement.Width;
                savedBgH = _backgroundImageElement.Height;
                savedBgL = Canvas.GetLeft(_backgroundImageElement);
                savedBgT = Canvas.GetTop(_backgroundImageElement);
            }

            // Keep a reference to the print-area rect before the canvas is cleared
            var printAreaToKeep = _printAreaRect;

            DrawingCanvas.Children.Clear();

            // A chosen image is rebuilt from the stored path and an embedded one (opened from an
            // .mvdx, no path) is put back as it is, so undo or redo never removes or swaps the
            // background image.
            if (!string.IsNullOrEmpty(_backgroundImagePath))
            {
                SetCanvasBackgroundImage(_backgroundImagePath, _backgroundImageOpacity, _isBackgroundLocked);

                // Re-apply size/position
                if (_backgroundImageElement != null && !double.IsNaN(savedBgW))
                {
                    // The size handler, just attached by SetCanvasBackgroundImage, is removed so
                    // the restored position is not re-centred on the next resize.
                    if (DrawingCanvas != null)
                        DrawingCanvas.SizeChanged -= DrawingCanvas_BackgroundSizeChanged;

                    _backgroundImageElement.Width = savedBgW;
                    _backgroundImageElement.Height = savedBgH;
                    Canvas.SetLeft(_backgroundImageElement, double.IsNaN(savedBgL) ? 0 : savedBgL);
                    Canvas.SetTop(_backgroundImageElement, double.IsNaN(savedBgT) ? 0 : savedBgT);
                }
            }
            else if (_backgroundImageElement != null)
            {
                DrawingCanvas.Children.Insert(0, _backgroundImageElement);
            }

            // Reattach print-area rect so it survives undo/redo
            if (printAreaToKeep != null)
            {
                // A WPF element can have only one parent panel, so the rectangle is detached from
                // any parent it still has before it is added here.
                var oldParent = printAreaToKeep.Parent as Panel;
                if (oldParent != null) oldParent.Children.Remove(printAreaToKeep);

                if (string.IsNullOrEmpty(printAreaToKeep.Name)) printAreaToKeep.Name = "PRINTAREA";
                printAreaToKeep.Tag = "UI";
                printAreaToKeep.Stroke = System.Windows.Media.Brushes.Red;
                printAreaToKeep.StrokeThickness = 1;
                printAreaToKeep.StrokeDashArray = null;
                printAreaToKeep.Fill = System.Windows.Media.Brushes.Transparent;
                printAreaToKeep.IsHitTestVisible = false;
                DrawingCanvas.Children.Add(printAreaToKeep);
                // The top Z-index keeps the print area above all shapes, and disabled hit testing
                // stops it from blocking clicks.
                System.Windows.Controls.Panel.SetZIndex(printAreaToKeep, int.MaxValue);
                _printAreaRect = printAreaToKeep;
            }

            // Each restored element gets its interaction handlers attached before it goes back
            // onto the canvas.
            foreach (var element in elements)
            {
                AttachEventsToElement(element);
                DrawingCanvas.Children.Add(element);
            }
            UpdateHistoryButtons();
        }
        #endregion
        /// <summary>
        /// A null or fully transparent solid brush is shown as the hatched brush, so a fill of
        /// "none" stays visible in the UI. Any other brush is returned as it is.
        /// </summary>
        private Brush GetVisualFillBrush(Brush brush)
        {
            if (brush == null) return GetHatchedBrush(); // Fallback to hatch if transparent
            if (brush is SolidColorBrush scb && scb.Color.A == 0) return GetHatchedBrush();
            return brush;
        }

        #region Additional Features
        /// <summary>
        /// Scrolls so the centre of the canvas is at the centre of the viewport. Example: a
        /// 2000x1000 canvas at zoom 1.5 with an 800x600 viewport gives offsets 1000*1.5-400 = 1100
        /// and 500*1.5-300 = 450. Each offset is then clamped between 0 and the extent minus the
        /// viewport.
        /// </summary>
        public void CenterCanvasInView()
        {
            if (CanvasScroll == null || DrawingCanvas == null) return;

            // Execute AFTER layout update to ensure ScrollViewer has correct extents
            // and current Zoom is applied (in case it was called before this update).
            Dispatcher.BeginInvoke(new System.Action(() => 
            {
                // A zoom of zero or less would put the offsets at the origin, so 1.0 is used in
                // that case.
                double scale = _currentZoomLevel > 0 ? _currentZoomLevel : 1.0;

                // Center of the canvas
                double centerX = DrawingCanvas.ActualWidth / 2.0;
                double centerY = DrawingCanvas.ActualHeight / 2.0;

                // Viewport dimensions
                double vw = CanvasScroll.ViewportWidth;
                double vh = CanvasScroll.ViewportHeight;

                // A zero viewport means layout hasn't measured the ScrollViewer yet, so a layout
                // pass is forced once before reading it again.
                if (vw <= 0 || vh <= 0)
                {
                    CanvasScroll.UpdateLayout();
                    vw = CanvasScroll.ViewportWidth;
                    vh = CanvasScroll.ViewportHeight;
                }

                // Calculate offsets to center the point (centerX, centerY)
                // The DrawingCanvas has LayoutTransform applied, so we have to manage this in coordinates of the scaled canvas.
                // Center point on screen (scaled): (centerX * scale, centerY * scale)
                // Viewport center (unscaled): (vw / 2, vh / 2)
                // Target offset: (CenterPoint - ViewportCenter)
                double offsetX = (centerX * scale) - (vw / 2.0);
                double offsetY = (centerY * scale) - (vh / 2.0);

                // Clamp to valid scroll range
                double maxH = Math.Max(0, CanvasScroll.ExtentWidth - vw);
                double maxV = Math.Max(0, CanvasScroll.ExtentHeight - vh);
                
                offsetX = Math.Max(0, Math.Min(offsetX, maxH));
                offsetY = Math.Max(0, Math.Min(offsetY, maxV));

                CanvasScroll.ScrollToHorizontalOffset(offsetX);
                CanvasScroll.ScrollToVerticalOffset(offsetY);

            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Opens the colour dialog with the current stroke colour. On OK it snapshots for undo only
        /// when a shape is selected, sets the new stroke brush and shows it on the button, and
        /// applies it to the selection. SaveConfig runs even when the dialog is cancelled.
        /// </summary>
        private void BtnColorPicker_Click(object sender, RoutedEventArgs e)
        {
            var picker = new ColorPickerWindow(_currentStrokeBrush.Color);
            picker.Owner = this;
            if (picker.ShowDialog() == true)
            {
                // Apply to selection first if present, so Undo stack has the 'Before' state
                if (_selectedElement != null) SaveState();

                _currentStrokeBrush = new SolidColorBrush(picker.SelectedColor);
                BtnColorPicker.Background = _currentStrokeBrush;

                // Apply to selected
                if (_selectedElement != null)
                {
                    UpdatePropertiesFromSelection(true);
                }
                // Refreshes the line-style button preview so it shows the new stroke colour.
                UpdateLineStyleButton(_currentThickness, _currentDashArray, _currentStartCapTag, _currentEndCapTag);
            }
            SaveConfig();
        }

        /// <summary>
        /// A transparent fill opens the picker at white instead of an invisible colour. The button
        /// shows the hatched brush when the chosen colour has alpha 0.
        /// </summary>
        private void BtnFillColor_Click(object sender, RoutedEventArgs e)
        {
            var picker = new ColorPickerWindow(_currentFillBrush.Color.A == 0 ? Colors.White : _currentFillBrush.Color);
            picker.Owner = this;
            if (picker.ShowDialog() == true)
            {
                // The snapshot is taken before the fill changes, so one undo restores the old fill
                // of the selected shape.
                if (_selectedElement != null) SaveState();

                _currentFillBrush = new SolidColorBrush(picker.SelectedColor);
                BtnFillColor.Background = _currentFillBrush.Color.A == 0 ? GetHatchedBrush() : _currentFillBrush;

                // Apply to selected
                if (_selectedElement != null)
                {
                    UpdatePropertiesFromSelection(true);
                }
            }
            SaveConfig();
        }
        /// <summary>
        /// Starts from the current default style, then overrides thickness, dashes and caps with
        /// those of the selected shape, so the dialog opens showing what is selected. On OK the
        /// result becomes the new default and is applied to the selection.
        /// </summary>
        private void BtnLineStyle_Click(object sender, RoutedEventArgs e)
        {
            // Prepare parameters from current state
            var p = new LineStyleParameters
            {
                Thickness = _currentThickness,
                DashArray = _currentDashArray,
                StartCapTag = _currentStartCapTag,
                EndCapTag = _currentEndCapTag,
                Smoothing = _currentSmoothingTolerance
            };

            if (_selectedElement is System.Windows.Shapes.Shape s)
            {
                p.Thickness = s.StrokeThickness;
                p.DashArray = s.StrokeDashArray;

                // A Path whose Tag is a Point array is shown as arrows at both ends, whatever its
                // stroke caps are.
                if (_selectedElement is System.Windows.Shapes.Path path && path.Tag is System.Windows.Point[])
                {
                    p.StartCapTag = "Arrow";
                    p.EndCapTag = "Arrow"; // Currently dual-arrow model
                }
                else if (_selectedElement is System.Windows.Shapes.Line l)
                {
                    // Cap tags are the LineCap enum names, such as "Flat" or "Round".
                    p.StartCapTag = l.StrokeStartLineCap.ToString();
                    p.EndCapTag = l.StrokeEndLineCap.ToString();
                }
                else
                {
                    p.StartCapTag = s.StrokeStartLineCap.ToString();
                    p.EndCapTag = s.StrokeEndLineCap.ToString();
                }
            }

            var dlg = new LineStylePickerWindow(p);
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                // The snapshot is taken only when a shape will change; changing the default style
                // alone does not add an undo step.
                if (_selectedElement != null) SaveState();

                var result = dlg.Parameters;
                _currentThickness = result.Thickness;
                _currentDashArray = result.DashArray;
                _currentStartCapTag = result.StartCapTag;
                _currentEndCapTag = result.EndCapTag;
                _currentSmoothingTolerance = result.Smoothing;

                if (_selectedElement != null)
                {
                    ApplyLineStyleWithParams(_selectedElement, result);

                    // Manual Recalculation for Smoothing
                    if (_selectedElement is System.Windows.Shapes.Path path && path.Tag is System.Windows.Media.PointCollection nodes)
                    {
                        // Check if it was a polyline type (smoothing enabled)
                        var orig = (path.ToolTip as string);
                        // A path counts as a smoothed polyline when its Tag holds the node points
                        // and its ToolTip parses as an invariant-culture number. Its geometry is
                        // then rebuilt from the nodes with the current smoothing tolerance.
                        if (orig != null && double.TryParse(orig, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _))
                        {
                            path.Data = GeometryProvider.ConvertPolylineToSmoothPath(nodes, _currentSmoothingTolerance).Data;
                        }
                    }
                }
                UpdateLineStyleButton(result.Thickness, result.DashArray, result.StartCapTag, result.EndCapTag);
            }

            // SaveConfig runs whether the dialog was accepted or cancelled.
            SaveConfig();
        }
        #endregion
    }
}
