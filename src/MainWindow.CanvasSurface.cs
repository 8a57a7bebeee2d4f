/*
 * Manages the main drawing surface: it empties the canvas but keeps the print-area marker, adds
 * bitmap images as image-filled rectangles (from a file dialog or a drop), and hands dropped
 * drawing files to the loader. It also prints the whole canvas or only the shapes crossing the
 * print area, restores a background image from Base64, and pans and zooms the view. Drag and drop
 * runs in order: DragEnter builds one preview, DragOver moves it under the cursor at most every 16
 * ms, and Drop or a real DragLeave removes it through ClearDragPreview. These handlers share the
 * preview fields and reset them together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MiniVectorDraw;

public partial class MainWindow : Window
{
    /// <summary>
    /// Empties the drawing in a fixed order. It drops the selection, detaches adorners while the
    /// children are still reachable, and clears the canvas. It then puts the print-area marker back
    /// on top and resets undo history and the modified flag, so the result counts as a fresh,
    /// unmodified drawing.
    /// </summary>
    private void ClearCanvas()
    {
        SelectElement(null);

        // Conserver le rectangle de zone d'impression avant le Clear pour le reinserer ensuite.
        Rectangle? savedPrintAreaRect = _printAreaRect;

        // Unregister all adorners before clearing children.
        foreach (var child in DrawingCanvas.Children)
        {
            // Only FrameworkElement children can have adorners attached here; the loop must run
            // before Clear, because afterwards the children collection is empty and the adorners
            // could no longer be found through it.
            if (child is FrameworkElement fe)
            {
                DetachAdorner(fe);
            }
        }
        // Clear also removes the background image and the print-area rectangle; only the
        // print-area rectangle is reinserted below, which is why it was saved first.
        DrawingCanvas.Children.Clear();
        // The background's path and element are dropped too, so undo cannot bring it back.
        SetCanvasBackgroundImage("", _backgroundImageOpacity, _isBackgroundLocked);

        // Reinserer le rectangle au premier plan
        if (savedPrintAreaRect is not null)
        {
            // The marker keeps an existing name and only gets "PRINTAREA" when it has none. The
            // "UI" tag is what makes BtnPrint_Click skip it when collecting shapes to print.
            if (string.IsNullOrEmpty(savedPrintAreaRect.Name))
            {
                savedPrintAreaRect.Name = "PRINTAREA";
            }
            savedPrintAreaRect.Tag = "UI";
            // A solid, semi-transparent red outline (alpha 96 of 255) with a transparent fill.
            // Disabling hit testing lets clicks reach the shapes underneath.
            savedPrintAreaRect.Stroke = new SolidColorBrush(Color.FromArgb(96, 255, 0, 0));
            savedPrintAreaRect.StrokeThickness = 1;
            savedPrintAreaRect.StrokeDashArray = null;
            savedPrintAreaRect.Fill = System.Windows.Media.Brushes.Transparent;
            savedPrintAreaRect.IsHitTestVisible = false;
            DrawingCanvas.Children.Add(savedPrintAreaRect);
            // The highest Z-index keeps the marker drawn above every shape added later.
            Panel.SetZIndex(savedPrintAreaRect, int.MaxValue);
        }
        // History is emptied so undo cannot bring back removed shapes; the drawing is then treated
        // as unmodified and the undo/redo buttons and selection info are refreshed to match.
        _historyManager.Clear();
        _isModified = false;
        UpdateHistoryButtons();
        UpdateSelectionInfo();
    }

    /// <summary>
    /// Convenience overload that always measures each element before reading its size.
    /// </summary>
    private Rect CalculateElementsBounds(List<FrameworkElement> elements)
    {
        return CalculateElementsBounds(elements, false);
    }

    /// <summary>
    /// Returns the union of the elements' bounds in canvas coordinates. The extremes start inverted
    /// so the first element sets them. A Canvas tagged "Group" is expanded into its children, each
    /// shifted by the group's position. Example: a group at (50,20) with a child at (10,5) sized
    /// 30x40 contributes (60,25) to (90,65).
    /// </summary>
    private Rect CalculateElementsBounds(List<FrameworkElement> elements, bool assumeAbsoluteLayout)
    {
        double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;

        foreach (FrameworkElement el in elements)
        {
            // Force Layout on the element to ensure DesiredSize is correct,
            // unless its layout is assumed to be already correct.
            if (!assumeAbsoluteLayout)
            {
                // Measuring with unlimited space fills DesiredSize, which GetAccurateBounds reads
                // for TextBlocks; callers pass assumeAbsoluteLayout = true when layout is already
                // valid and this pass can be skipped.
                el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }

            if (el is Canvas c && c.Tag?.ToString() == "Group")
            {
                // An unset Canvas.Left or Canvas.Top reads as NaN, so it is treated as 0 to keep
                // the child offsets finite.
                double dx = Canvas.GetLeft(c); if (double.IsNaN(dx)) dx = 0;
                double dy = Canvas.GetTop(c); if (double.IsNaN(dy)) dy = 0;
                foreach (UIElement child in c.Children)
                {
                    if (child is FrameworkElement fe2)
                    {
                        if (!assumeAbsoluteLayout)
                        {
                            fe2.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        }
                        Rect b = GetAccurateBounds(fe2);
                        left = Math.Min(left, b.Left + dx);
                        top = Math.Min(top, b.Top + dy);
                        right = Math.Max(right, b.Right + dx);
                        bottom = Math.Max(bottom, b.Bottom + dy);
                    }
                }
            }
            else
            {
                Rect b = GetAccurateBounds(el);
                left = Math.Min(left, b.Left);
                top = Math.Min(top, b.Top);
                right = Math.Max(right, b.Right);
                bottom = Math.Max(bottom, b.Bottom);
            }
        }

        // Left is still at its start value only when nothing contributed, such as an empty list or
        // groups without FrameworkElement children; a zero-sized rect at the origin is returned
        // then.
        if (left == double.MaxValue) return new Rect(0, 0, 0, 0);
        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// TextBlocks are sized from DesiredSize, which holds a real value only after Measure; that is
    /// why CalculateElementsBounds measures first. Every other element goes through
    /// ElementHelper.GetElementBounds.
    /// </summary>
    private Rect GetAccurateBounds(FrameworkElement element)
    {
        if (element is TextBlock tb)
        {
            double left = Canvas.GetLeft(tb);
            if (double.IsNaN(left)) left = 0;
            double top = Canvas.GetTop(tb);
            if (double.IsNaN(top)) top = 0;
            return new Rect(left, top, tb.DesiredSize.Width, tb.DesiredSize.Height);
        }

        return ElementHelper.GetElementBounds(element);
    }

    /// <summary>
    /// Asks for an image file and decodes it into a frozen bitmap. It then adds a 100-unit-high
    /// rectangle filled with that bitmap, keeping the aspect ratio, centred on the visible canvas,
    /// and records an undo state.
    /// </summary>
    private void BtnInsertImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff",
            Title = "Sélectionnez une image"
        };

        if (dialog.ShowDialog() != true) return;

        byte[] imgBytes;
        try
        {
            // The whole file is read into memory so decoding works from a MemoryStream; a read
            // failure shows a message and nothing is added.
            imgBytes = System.IO.File.ReadAllBytes(dialog.FileName);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Erreur de lecture de l'image : {ex.Message}");
            return;
        }

        var bitmap = new BitmapImage();
        try
        {
            using (var ms = new MemoryStream(imgBytes))
            {
                bitmap.BeginInit();
                // OnLoad decodes all pixels during EndInit, so the stream can be disposed when the
                // using block ends. Freezing makes the bitmap immutable and shareable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
            }
            if (bitmap.CanFreeze) bitmap.Freeze();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Erreur image : {ex.Message}");
            return;
        }

        // A bitmap with no pixels in either dimension is ignored without a message; this also
        // prevents dividing by a zero height below.
        if (bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0) return;

        // Calculer un ratio de base par rapport à une hauteur de 100px
        double ratio = 100 * ((double)bitmap.PixelWidth / (double)bitmap.PixelHeight);
        // Example: a 1600x900 image gives a width of 100 * 1.778 = 177.8 with a height of 100. For
        // a 1x500 image the ratio is 0.2, so Math.Max raises the width to 1.
        double initialWidth = Math.Max(1, ratio);
        double initialHeight = 100;
        // The fill stretches the bitmap over the rectangle, so resizing the shape later scales the
        // image instead of tiling or cropping it.
        var imgRect = new Rectangle
        {
            Width = initialWidth,
            Height = initialHeight,
            Stroke = null,
            StrokeThickness = 0,
            StrokeDashArray = _currentDashArray,
            Fill = new ImageBrush(bitmap)
            {
                Stretch = Stretch.Fill,
                AlignmentX = System.Windows.Media.AlignmentX.Center,
                AlignmentY = System.Windows.Media.AlignmentY.Center
            }
        };

        RenderOptions.SetBitmapScalingMode(imgRect, BitmapScalingMode.HighQuality);

        // ActualWidth is 0 before the first layout pass, so the explicit Width is used instead,
        // and 0 when that is unset (NaN); the same applies to height.
        double canvasWidth = DrawingCanvas.ActualWidth > 0 ? DrawingCanvas.ActualWidth : (double.IsNaN(DrawingCanvas.Width) ? 0 : DrawingCanvas.Width);
        double canvasHeight = DrawingCanvas.ActualHeight > 0 ? DrawingCanvas.ActualHeight : (double.IsNaN(DrawingCanvas.Height) ? 0 : DrawingCanvas.Height);

        // Centrer
        double left = canvasWidth > 0 ? Math.Round((canvasWidth - imgRect.Width) / 2) : 0;
        // Example: an 800x600 canvas and a 178x100 image give left = round(311) = 311 and top =
        // 250. The offset turns negative when the image is wider than the canvas, and an unknown
        // canvas size puts it at 0.
        double top = canvasHeight > 0 ? Math.Round((canvasHeight - imgRect.Height) / 2) : 0;

        Canvas.SetLeft(imgRect, double.IsNaN(left) ? 0 : left);
        Canvas.SetTop(imgRect, double.IsNaN(top) ? 0 : top);
        // The element gets its name and interaction handlers before joining the canvas, and
        // SaveState runs before the add, so one undo removes the image.
        imgRect.Name = GenerateName("ImageRect");
        AttachEventsToElement(imgRect);
        SaveState();
        DrawingCanvas.Children.Add(imgRect);
        UpdateSelectionInfo();
    }

    /// <summary>
    /// Prints after the user confirms the dialog. With a print area of positive size, shapes that
    /// cross it are cloned onto a temporary white canvas the size of the area. Otherwise the
    /// drawing canvas itself is printed with its background briefly set to white. Vector printing
    /// is tried first, then a bitmap render.
    /// </summary>
    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var printDialog = new PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                FrameworkElement? printTarget = DrawingCanvas;
                Brush? originalBackground = DrawingCanvas.Background;

                // A print area of zero width or height is treated as absent, and the whole canvas
                // is printed.
                if (_printAreaRect != null && _printAreaRect.Width > 0 && _printAreaRect.Height > 0)
                {
                    // Create a temporary canvas to hold the clipped elements
                    Canvas printCanvas = new Canvas
                    {
                        Width = _printAreaRect.Width,
                        Height = _printAreaRect.Height,
                        Background = Brushes.White
                    };

                    double prLeft = Canvas.GetLeft(_printAreaRect);
                    double prTop = Canvas.GetTop(_printAreaRect);
                    Rect printArea = new Rect(prLeft, prTop, _printAreaRect.Width, _printAreaRect.Height);

                    foreach (UIElement child in DrawingCanvas.Children)
                    {
                        if (child is FrameworkElement fe)
                        {
                            // Elements tagged "UI", such as the print-area marker, are not
                            // printed. A shape that is only partly inside the area is still copied
                            // whole.
                            if (fe.Tag?.ToString() == "UI") continue; // skip UI elements

                            Rect bounds = ElementHelper.GetElementBounds(fe);
                            if (bounds.IntersectsWith(printArea))
                            {
                                // Clone the element to avoid parent conflicts
                                FrameworkElement? clone = ElementHelper.CloneElement(fe);
                                // Elements for which CloneElement returns null are left out of the
                                // printout without notice.
                                if (clone != null)
                                {
                                    // Offset it relative to the print area
                                    double cLeft = Canvas.GetLeft(clone);
                                    if (double.IsNaN(cLeft)) cLeft = 0;
                                    double cTop = Canvas.GetTop(clone);
                                    if (double.IsNaN(cTop)) cTop = 0;

                                    // Shifts the clone so that the area's top-left corner becomes
                                    // the origin. Example: with the area at (100,50), a shape at
                                    // (130,80) lands at (30,30) on the print canvas.
                                    Canvas.SetLeft(clone, cLeft - prLeft);
                                    Canvas.SetTop(clone, cTop - prTop);
                                    printCanvas.Children.Add(clone);
                                }
                            }
                        }
                    }
                    // The temporary canvas is never added to the window, so its size comes only
                    // from the explicit layout pass below.
                    printTarget = printCanvas;
                }
                else
                {
                    // No print area: print entire drawing with white background
                    DrawingCanvas.Background = Brushes.White;
                }

                // Avoid NaN or Infinity values during PrintVisual
                printTarget.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Arranging at the measured size gives the target real ActualWidth and
                // ActualHeight; a detached canvas would otherwise report 0, and the bitmap
                // fallback depends on those values.
                printTarget.Arrange(new Rect(0, 0, printTarget.DesiredSize.Width, printTarget.DesiredSize.Height));
                printTarget.UpdateLayout();

                try
                {
                    // attempt standard PrintVisual (vector)
                    printDialog.PrintVisual(printTarget, "MiniVectorDraw - Impression");
                }
                catch
                {
                    // Fallback to Bitmap if vector printing fails
                    try
                    {
                        // Uses the arranged size, falling back to RenderSize, with at least 1
                        // unit. Ceiling makes the pixel size whole, so 210.4 becomes 211; at 96
                        // DPI one pixel equals one device-independent unit.
                        double w = Math.Max(1, printTarget.ActualWidth > 0 ? printTarget.ActualWidth : printTarget.RenderSize.Width);
                        double h = Math.Max(1, printTarget.ActualHeight > 0 ? printTarget.ActualHeight : printTarget.RenderSize.Height);

                        var rtb = new RenderTargetBitmap((int)Math.Ceiling(w), (int)Math.Ceiling(h), 96.0, 96.0, PixelFormats.Pbgra32);
                        // RenderTargetBitmap draws the target as a raster image, which is then
                        // wrapped in an Image control and printed instead of the vector visual.
                        rtb.Render(printTarget);

                        var img = new System.Windows.Controls.Image
                        {
                            Source = rtb,
                            Width = w,
                            Height = h
                        };

                        // Commit measure/arrange for the Image wrapper before printing
                        img.Measure(new Size(w, h));
                        // The wrapper Image is also detached, so it is laid out at exactly the
                        // bitmap size before PrintVisual uses it.
                        img.Arrange(new Rect(0, 0, w, h));
                        img.UpdateLayout();

                        printDialog.PrintVisual(img, "MiniVectorDraw - Impression (Bitmap Fallback)");
                    }
                    catch (Exception renderEx)
                    {
                        // A message appears only when both the vector and the bitmap attempts have
                        // failed; errors from the dialog or from building the copy reach the outer
                        // handler instead.
                        System.Windows.MessageBox.Show($"Erreur critique impression : {renderEx.Message}");
                    }
                }
                finally
                {
                    // Only the whole-canvas branch changed the background, so only that case
                    // restores it; the temporary print canvas is simply discarded.
                    if (printTarget == DrawingCanvas)
                    {
                        DrawingCanvas.Background = originalBackground;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Erreur impression : " + ex.Message);
        }
    }

    private void CopyWholeCanvasAsSvg()
    {
        // Passes the whole DrawingCanvas, with all its current children, to
        // ClipboardService.CopyVisual.
        ClipboardService.CopyVisual(DrawingCanvas);
    }

    /// <summary>
    /// Replaces the canvas background image with one decoded from Base64, placed at the given size
    /// and position and drawn behind all shapes. When locked, it does not take mouse hits, so
    /// clicks reach the shapes. The old image is removed only after decoding succeeds, so invalid
    /// Base64 or image data leaves the current background in place and shows a message.
    /// </summary>
    public void SetCanvasBackgroundFromBase64(string base64, double opacity, bool isLocked, double width, double height, double left, double top)
    {
        try
        {
            var bytes = Convert.FromBase64String(base64);
            var bitmap = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
            }
            if (bitmap.CanFreeze) bitmap.Freeze();

            // An empty path stores opacity and lock as a chosen image does, removes the old image
            // and its handlers, and marks the image as embedded (no file to rebuild it from).
            SetCanvasBackgroundImage("", opacity, isLocked);

            _backgroundImageElement = new Image
            {
                Tag = "BACKGROUND",
                Name = "BACKGROUND",
                Source = bitmap,
                Opacity = opacity,
                IsHitTestVisible = !isLocked,
                Stretch = Stretch.Fill,
                Width = width,
                Height = height
            };
            // Stretch.Fill with explicit Width and Height reproduces the saved size exactly, even
            // when it differs from the bitmap's aspect ratio.
            Canvas.SetLeft(_backgroundImageElement, left);
            Canvas.SetTop(_backgroundImageElement, top);
            Panel.SetZIndex(_backgroundImageElement, int.MinValue);
            // The lowest Z-index together with insertion at index 0 keeps the background under
            // every shape.
            DrawingCanvas.Children.Insert(0, _backgroundImageElement);
            // Same drag handlers as SetCanvasBackgroundImage, so an unlocked image can be moved.
            _backgroundImageElement.MouseLeftButtonDown += BackgroundImage_MouseLeftButtonDown;
            _backgroundImageElement.MouseMove += BackgroundImage_MouseMove;
            _backgroundImageElement.MouseLeftButtonUp += BackgroundImage_MouseLeftButtonUp;
            _backgroundImageElement.MouseRightButtonDown += BackgroundImage_MouseRightButtonDown;
            UpdateBackgroundCursor();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erreur lors de la restauration du fond : {ex.Message}");
        }
    }

    /// <summary>
    /// Handles a drop using only the first file. The extension is lowercased first, so ".PNG"
    /// matches. Drawing formats go to LoadFileDispatcher with the drop point, and images become a
    /// rectangle centred under the mouse. The preview is cleared in every case, including
    /// unsupported types and non-file data.
    /// </summary>
    private void Canvas_Drop(object sender, System.Windows.DragEventArgs e)
    {
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            Point dropPos = e.GetPosition(DrawingCanvas);

            if (files.Length > 0)
            {
                string ext = System.IO.Path.GetExtension(files[0]).ToLowerInvariant();
                if (ext == ".svg" || ext == ".mvdx" || ext == ".vsdx")
                {
                    // The drop position is passed on so the loader receives where on the canvas
                    // the file was released.
                    LoadFileDispatcher(files[0], dropPos);
                }
                else if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif" || ext == ".tif" || ext == ".tiff")
                {
                    try
                    {
                        var imgBytes = System.IO.File.ReadAllBytes(files[0]);
                        var bitmap = new BitmapImage();
                        using (var ms = new MemoryStream(imgBytes))
                        {
                            bitmap.BeginInit();
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = ms;
                            bitmap.EndInit();
                        }
                        if (bitmap.CanFreeze) bitmap.Freeze();

                        // The size rule matches BtnInsertImage_Click, a height of 100 and a width
                        // from the aspect ratio, but only PixelWidth is checked here.
                        if (bitmap.PixelWidth > 0)
                        {
                            double ratio = 100 * ((double)bitmap.PixelWidth / (double)bitmap.PixelHeight);
                            double initialWidth = Math.Max(1, ratio);
                            double initialHeight = 100;
                            var imgRect = new Rectangle
                            {
                                Width = initialWidth,
                                Height = initialHeight,
                                StrokeThickness = 0,
                                Fill = new ImageBrush(bitmap)
                                {
                                    Stretch = Stretch.Fill,
                                    AlignmentX = System.Windows.Media.AlignmentX.Center,
                                    AlignmentY = System.Windows.Media.AlignmentY.Center
                                }
                            };

                            RenderOptions.SetBitmapScalingMode(imgRect, BitmapScalingMode.HighQuality);

                            // Drop -> Centre de la forme sous la souris
                            double left = Math.Round(dropPos.X - imgRect.Width / 2);
                            // Example: dropping at (400,300) with a 178x100 image gives left =
                            // round(311) = 311 and top = 250, so the centre sits under the cursor.
                            double top = Math.Round(dropPos.Y - imgRect.Height / 2);

                            Canvas.SetLeft(imgRect, double.IsNaN(left) ? 0 : left);
                            Canvas.SetTop(imgRect, double.IsNaN(top) ? 0 : top);
                            imgRect.Name = GenerateName("ImageRect");
                            AttachEventsToElement(imgRect);
                            // The undo state is recorded before the image is added; read or decode
                            // errors show a message and add nothing.
                            SaveState();
                            DrawingCanvas.Children.Add(imgRect);
                            UpdateSelectionInfo();
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show($"Erreur image : {ex.Message}");
                    }
                }
            }
        }
        // The preview is removed after the real content has been added, so the ghost never stays
        // on the canvas after a drop.
        ClearDragPreview();
        e.Handled = true;
    }

    /// <summary>
    /// Accepts file drags as a copy and moves the preview so its centre follows the cursor,
    /// rounding to whole units and throttling updates to at most one every 16 ms. Non-file data is
    /// refused with no effect.
    /// </summary>
    private void CanvasScroll_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            e.Effects = System.Windows.DragDropEffects.Copy;
            _dragOverEventCount++;

            // Throttle: only update position at most once every 16ms
            long now = DateTime.UtcNow.Ticks;
            // A stored tick value of 0 means the first event after DragEnter or a clear, and that
            // event is never throttled. Ticks are 100 ns, so dividing by TicksPerMillisecond gives
            // milliseconds: an event 10 ms after the last update is skipped.
            if (_lastDragOverUpdateTicks != 0 && (now - _lastDragOverUpdateTicks) / TimeSpan.TicksPerMillisecond < 16)
            {
                // Skipped events are still marked handled with the Copy effect already set, so the
                // cursor keeps showing that the drop is accepted.
                e.Handled = true;
                return;
            }
            _lastDragOverUpdateTicks = now;

            if (_dragPreviewElement != null)
            {
                var dropPos = e.GetPosition(DrawingCanvas);
                // Image previews have their bounds cached by DragEnter. Previews from drawing
                // files have no cached bounds, so they are measured on every update.
                double halfW = (_dragPreviewBoundsCached ?? ElementHelper.GetElementBounds(_dragPreviewElement)).Width / 2;
                double halfH = (_dragPreviewBoundsCached ?? ElementHelper.GetElementBounds(_dragPreviewElement)).Height / 2;
                double left = Math.Round(dropPos.X - halfW);
                double top = Math.Round(dropPos.Y - halfH);
                // A NaN last position forces the first placement. After that, Canvas.Left and Top
                // are set only when the rounded position actually changes, which avoids layout
                // work for tiny mouse moves.
                if (double.IsNaN(_lastPreviewX) || left != _lastPreviewX || top != _lastPreviewY)
                {
                    Canvas.SetLeft(_dragPreviewElement, left);
                    Canvas.SetTop(_dragPreviewElement, top);
                    _lastPreviewX = left;
                    _lastPreviewY = top;
                }
            }
        }
        else
        {
            e.Effects = System.Windows.DragDropEffects.None;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Creates the drag preview once per drag; the null check keeps a repeated DragEnter from
    /// adding a second one. Drawing files get their preview from LoadPreviewElement. Images get a
    /// half-transparent rectangle sized like the final one. It starts at (0,0) until the first
    /// DragOver moves it.
    /// </summary>
    private void CanvasScroll_DragEnter(object sender, System.Windows.DragEventArgs e)
    {
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            if (files.Length > 0)
            {
                string ext = System.IO.Path.GetExtension(files[0]).ToLower();
                if (ext == ".svg" || ext == ".mvdx" || ext == ".vsdx")
                {
                    e.Effects = System.Windows.DragDropEffects.Copy;
                    if (_dragPreviewElement == null)
                    {
                        // The position, throttle and count fields are reset so the first DragOver
                        // places the new preview at once.
                        _dragPreviewElement = LoadPreviewElement(files[0]);
                        _lastPreviewX = double.NaN;
                        _lastPreviewY = double.NaN;
                        _lastDragOverUpdateTicks = 0;
                        _dragOverEventCount = 0;
                        if (_dragPreviewElement != null)
                        {
                            _dragPreviewElement.IsHitTestVisible = false; // juste un fantôme visuel, doit laisser passer les événements Drop
                            Panel.SetZIndex(_dragPreviewElement, int.MaxValue);
                            Canvas.SetLeft(_dragPreviewElement, 0);
                            Canvas.SetTop(_dragPreviewElement, 0);
                            DrawingCanvas.Children.Add(_dragPreviewElement);
                        }
                    }
                    e.Handled = true;
                    return;
                }
                else if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif" || ext == ".tif" || ext == ".tiff")
                {
                    e.Effects = System.Windows.DragDropEffects.Copy;
                    if (_dragPreviewElement == null)
                    {
                        // If the image cannot be read or decoded, no preview is made, but the Copy
                        // effect stays set; the drop is then still accepted and Canvas_Drop
                        // reports the error.
                        try
                        {
                            var imgBytes = System.IO.File.ReadAllBytes(files[0]);
                            var bitmap = new BitmapImage();
                            using (var ms = new MemoryStream(imgBytes))
                            {
                                bitmap.BeginInit();
                                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                bitmap.StreamSource = ms;
                                bitmap.EndInit();
                            }
                            if (bitmap.CanFreeze) bitmap.Freeze();

                            if (bitmap.PixelWidth > 0)
                            {
                                // Same sizing rule as the final image: for example, an 800x400
                                // bitmap gives a width of 200 and a height of 100.
                                double ratio = 100 * ((double)bitmap.PixelWidth / (double)bitmap.PixelHeight);
                            double initialWidth = Math.Max(1, ratio);
                            double initialHeight = 100;
                            var imgRect = new Rectangle
                                {
                                    Width = initialWidth,
                                    Height = initialHeight,
                                    StrokeThickness = 0,
                                    Fill = new ImageBrush(bitmap)
                                    {
                                        Stretch = Stretch.Fill,
                                        AlignmentX = System.Windows.Media.AlignmentX.Center,
                                        AlignmentY = System.Windows.Media.AlignmentY.Center
                                    },
                                    Opacity = 0.5
                                };

                                RenderOptions.SetBitmapScalingMode(imgRect, BitmapScalingMode.HighQuality);
                                // BitmapCache renders the preview once into a cached bitmap, so
                                // moving it does not redraw the image brush on each update.
                                imgRect.CacheMode = new BitmapCache();

                                _dragPreviewElement = imgRect;
                                // Only the width and height of the cached bounds are read by
                                // DragOver, so the origin is left at 0.
                                _dragPreviewBoundsCached = new Rect(0, 0, imgRect.Width, imgRect.Height);
                                _lastPreviewX = double.NaN;
                                _lastPreviewY = double.NaN;
                                _lastDragOverUpdateTicks = 0;
                                _dragOverEventCount = 0;
                                _dragPreviewElement.IsHitTestVisible = false;
                                Panel.SetZIndex(_dragPreviewElement, int.MaxValue);
                                Canvas.SetLeft(_dragPreviewElement, 0);
                                Canvas.SetTop(_dragPreviewElement, 0);
                                DrawingCanvas.Children.Add(_dragPreviewElement);
                            }
                        }
                            catch { }
                    }
                    e.Handled = true;
                    return;
                }
            }
        }
        e.Handled = true;
    }

    /// <summary>
    /// DragLeave is raised even when the pointer moves onto child elements, so the preview is
    /// cleared only when the pointer is really outside the host's rendered area. Example: for an
    /// 800x600 host, (-3,200) clears it, while (120,40) keeps it.
    /// </summary>
    private void CanvasScroll_DragLeave(object sender, System.Windows.DragEventArgs e)
    {
        if (sender is not UIElement host)
        {
            return;
        }

        Point hostPos = e.GetPosition(host);
        if (hostPos.X < 0 || hostPos.X > host.RenderSize.Width || hostPos.Y < 0 || hostPos.Y > host.RenderSize.Height)
        {
            ClearDragPreview();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Does nothing when there is no preview. Otherwise it removes the preview and resets every
    /// shared preview field to the state DragEnter expects for a new drag.
    /// </summary>
    private void ClearDragPreview()
    {
        if (_dragPreviewElement != null)
        {
            DrawingCanvas.Children.Remove(_dragPreviewElement);
            _dragPreviewElement = null;
            _dragPreviewBoundsCached = null;
            _lastPreviewX = double.NaN;
            _lastPreviewY = double.NaN;
            _lastDragOverUpdateTicks = 0;
            _dragOverEventCount = 0;
        }
    }

    /// <summary>
    /// Keeps one BDDWindow at a time. A new one is made when there is none or it is hidden, and the
    /// Closed handler resets the field so the next click creates another. A visible one is only
    /// brought to the front. Owner keeps it above the main window.
    /// </summary>
    private void BtBDDWindow_Click(object sender, RoutedEventArgs e)
    {
        if (BDDWindowInstance == null || !BDDWindowInstance.IsVisible)
        {
            BDDWindowInstance = new BDDWindow(() => SvgService.GetSvgString(DrawingCanvas), () => System.IO.Path.GetFileNameWithoutExtension(_currentFileName));
            BDDWindowInstance.Owner = this;
            BDDWindowInstance.Closed += (s, args) => BDDWindowInstance = null;
            BDDWindowInstance.Show();
        }
        else
        {
            BDDWindowInstance.Activate();
        }
    }

    /// <summary>
    /// Same single-instance pattern for UTWindow, tracked in UtWindowInstance.
    /// </summary>
    private void BtCNDWindow_Click(object sender, RoutedEventArgs e)
    {
        if (UtWindowInstance == null || !UtWindowInstance.IsVisible)
        {
            UtWindowInstance = new UTWindow();
            UtWindowInstance.Owner = this;
            UtWindowInstance.Closed += (s, args) => UtWindowInstance = null;
            UtWindowInstance.Show();
        }
        else
        {
            UtWindowInstance.Activate();
        }
    }


    /// <summary>
    /// Scrolls by the mouse travel since the pan started, using window coordinates, which do not
    /// move as the content scrolls. Example: click at x=500 with scroll offset 200, mouse now at
    /// 450, so delta = 50 and the offset becomes 250, and the content follows the drag.
    /// </summary>
    private void HandlePanning(MouseEventArgs e)
    {
        Point currentPos = e.GetPosition(this);
        double deltaX = _panStartClickPosition.X - currentPos.X;
        double deltaY = _panStartClickPosition.Y - currentPos.Y;

        CanvasScroll.ScrollToHorizontalOffset(_panStartScrollPosition.X + deltaX);
        CanvasScroll.ScrollToVerticalOffset(_panStartScrollPosition.Y + deltaY);
    }

    private void BtnPan_Click(object sender, RoutedEventArgs e)
    {
        // Toggles panning. Turning it on shows a green button and a hand cursor; turning it off
        // shows a red button and lets SetActiveTool restore the cursor of the current tool.
        _isPanningMode = !_isPanningMode;
        if (_isPanningMode)
        {
            BtnPan.Background = new SolidColorBrush(Colors.LimeGreen);
            DrawingCanvas.Cursor = System.Windows.Input.Cursors.Hand;
        }
        else
        {
            BtnPan.Background = new SolidColorBrush(Color.FromRgb(255, 100, 100));
            SetActiveTool(_activeToolName);
        }
    }

    private void ApplyZoom(double delta)
    {
        // The zoom step is added and the result is clamped to 0.2 through 5.0, so 4.95 + 0.1 gives
        // 5.0. Repeated 0.1 steps can leave values such as 1.2000000000000002, which the rounded
        // label shows as "120%".
        _currentZoomLevel = Math.Clamp(_currentZoomLevel + delta, 0.2, 5.0);
        CanvasScale.ScaleX = _currentZoomLevel;
        CanvasScale.ScaleY = _currentZoomLevel;
        if (TxtZoomLevel != null)
        {
            TxtZoomLevel.Text = $"{Math.Round(_currentZoomLevel * 100)}%";
        }

        // The rulers are redrawn only while they are shown, so they match the new scale.
        if (_areRulersVisible)
        {
            UpdateRulers();
        }
    }

    private void BtnZoomPlus_Click(object sender, RoutedEventArgs e)
    {
        // Each click raises the zoom by ten percentage points, up to the 500% limit.
        ApplyZoom(0.1);
    }

    private void BtnZoomMinus_Click(object sender, RoutedEventArgs e)
    {
        // Each click lowers the zoom by ten percentage points, down to the 20% limit.
        ApplyZoom(-0.1);
    }

}
