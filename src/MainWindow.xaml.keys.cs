/*
 * Routes key presses on the main window to editing actions and holds the copy, paste, undo and
 * redo steps they use. Escape checks a fixed sequence of in-progress states and cancels only the
 * first one it finds. Copies are kept in _internalClipboardList. PasteElement reads that list,
 * offsets the new elements and then refills the list from what it pasted. Undo and redo call
 * SelectElement(null) before asking _historyManager for a canvas state to rebuild.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MiniVectorDraw
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Checks run in a fixed order and each branch returns. Only some branches set e.Handled,
        /// so the other keys continue to route.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Ignore si focus textbox
            if (e.OriginalSource is System.Windows.Controls.TextBox) return;

            // Ctrl+A is tested before Escape and Delete and returns without setting e.Handled.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
                && e.Key == Key.A)
            {
                SelectAll();
                return;
            }

            // The branches below run in priority order, and the first state that matches is the
            // only one cancelled. One press of Escape undoes one level: a second press can reach
            // panning or the selection. The outer catch swallows any exception, so Escape never
            // throws out of this handler.
            if (e.Key == Key.Escape)
            {
                try
                {
                    // Arc progress is tracked by _arcStep rather than by the preview element.
                    // Resetting it to 0 makes the next click start a new arc, and releasing
                    // capture stops the canvas from keeping mouse input.
                    if (_activeToolName == "Arc" && _arcStep > 0)
                    {
                        if (_currentDrawingElement != null)
                        {
                            DrawingCanvas.Children.Remove(_currentDrawingElement);
                            _currentDrawingElement = null;
                        }
                        _arcStep = 0;
                        _isDrawingActive = false;
                        if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
                        e.Handled = true;
                        return;
                    }
                    // The step test is nested, so a Bezier tool at step 0 falls through to the
                    // generic checks below.
                    if (_activeToolName == "BezierQuad" || _activeToolName == "BezierCubic")
                    {
                        if (_bezierStep > 0)
                        {
                            if (_currentDrawingElement != null)
                            {
                                DrawingCanvas.Children.Remove(_currentDrawingElement);
                                _currentDrawingElement = null;
                            }
                            _bezierStep = 0;
                            _isDrawingActive = false;
                            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
                            e.Handled = true;
                            return;
                        }
                    }
                    // ConcentricArc has no step counter and relies on _isDrawingActive alone.
                    if (_activeToolName == "ConcentricArc" && _isDrawingActive)
                    {
                        if (_currentDrawingElement != null)
                        {
                            DrawingCanvas.Children.Remove(_currentDrawingElement);
                            _currentDrawingElement = null;
                        }
                        _isDrawingActive = false;
                        if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
                        e.Handled = true;
                        return;
                    }
                    // Dimension tools keep their preview in _tempDimGroup, not
                    // _currentDrawingElement. The generic branch below would therefore leave that
                    // preview on the canvas. Failures inside the inner try are ignored, and the
                    // key is still marked handled.
                    if (_activeToolName == "DimLinear" || _activeToolName == "DimProjected")
                    {
                        if (_dimStep > 0)
                        {
                            try
                            {
                                if (_tempDimGroup != null) { DrawingCanvas.Children.Remove(_tempDimGroup); _tempDimGroup = null; }
                                _dimStep = 0;
                                _isDrawingActive = false;
                                if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
                            }
                            catch { }
                            e.Handled = true;
                            return;
                        }
                    }
                    // The angular dimension also has a guide line, and it is removed together with
                    // the preview group.
                    if (_activeToolName == "DimAngular" && _dimStep > 0)
                    {
                        try
                        {
                            if (_tempGuideLine != null) { DrawingCanvas.Children.Remove(_tempGuideLine); _tempGuideLine = null; }
                            if (_tempDimGroup != null) { DrawingCanvas.Children.Remove(_tempDimGroup); _tempDimGroup = null; }
                            _dimStep = 0;
                            _isDrawingActive = false;
                            if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
                        }
                        catch { }
                        e.Handled = true;
                        return;
                    }
                    // Covers any other tool whose preview lives in _currentDrawingElement.
                    if (_isDrawingActive && _currentDrawingElement != null)
                    {
                        DrawingCanvas.Children.Remove(_currentDrawingElement);
                        _currentDrawingElement = null;
                        _isDrawingActive = false;
                        if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
                        e.Handled = true;
                        return;
                    }
                    // Removes the rubber-band rectangle of a zone selection still being dragged.
                    if (_isDrawingActive && _activeToolName == "SelectionZone" && _selectionRectVisuel != null)
                    {
                        DrawingCanvas.Children.Remove(_selectionRectVisuel);
                        _selectionRectVisuel = null;
                        _isDrawingActive = false;
                        if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
                        e.Handled = true;
                        return;
                    }
                    // An open polyline is dropped here without changing _isDrawingActive or mouse
                    // capture.
                    if (_activePolyline != null)
                    {
                        DrawingCanvas.Children.Remove(_activePolyline);
                        _activePolyline = null;
                        e.Handled = true;
                        return;
                    }
                    // Ends an active pan and puts the cursor back to Hand.
                    if (_isPanningActive)
                    {
                        _isPanningActive = false;
                        if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
                        DrawingCanvas.Cursor = Cursors.Hand;
                        e.Handled = true;
                        return;
                    }
                    // Only when nothing was in progress does Escape call SelectElement(null) to
                    // drop the selection.
                    if (_selectedElement != null || _multiSelectionList.Count > 0)
                    {
                        SelectElement(null);
                    }
                    // Escape is marked handled even when there was nothing to cancel.
                    e.Handled = true;
                }
                catch { }
                return;
            }
            // Delete calls DeleteSelection unconditionally and leaves e.Handled unset.
            if (e.Key == Key.Delete)
            {
                DeleteSelection();
                return;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // The click handlers are reused with null sender and args, so they must not
                // dereference either one.
                if (e.Key == Key.Z)
                {
                    BtnUndo_Click(null, null);
                }
                else if (e.Key == Key.Y)
                {
                    BtnRedo_Click(null, null);
                }
                else if (e.Key == Key.C)
                {
                    // Copy runs when _selectedElement is set or _multiSelectionList is filled. A non-empty
                    // _multiSelectionList takes precedence over the single element.
                    if (_selectedElement != null || _multiSelectionList.Count > 0)
                    {
                        var elementsToCopy = new List<FrameworkElement>();
                        if (_multiSelectionList.Count > 0)
                        {
                            elementsToCopy.AddRange(_multiSelectionList);
                        }
                        else if (_selectedElement != null)
                        {
                            elementsToCopy.Add(_selectedElement);
                        }

                        if (elementsToCopy.Count > 0)
                        {
                            // The previous copy is discarded only once there is something new to
                            // copy.
                            _internalClipboardList.Clear();
                            foreach (var el in elementsToCopy)
                            {
                                var clone = ElementHelper.CloneElement(el);
                                // Elements for which CloneElement returns null are skipped, so the
                                // internal list can hold fewer items than were copied.
                                if (clone != null) _internalClipboardList.Add(clone);
                            }

                            try
                            {
                                // The SVG is generated from the live elements and their combined
                                // bounds, not from the clones.
                                Rect bounds = CalculateElementsBounds(elementsToCopy);
                                string svg = SvgService.GenerateSvgString(elementsToCopy, bounds);
                                DataObject dataObj = new DataObject();
                                var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(svg));
                                // The same SVG goes on the clipboard twice: as a UTF-8 stream
                                // under the image/svg+xml format and as plain text, so apps that
                                // only read text still receive it.
                                dataObj.SetData("image/svg+xml", ms);
                                dataObj.SetText(svg);
                                // Passing true asks the system to keep the data after this
                                // application exits.
                                Clipboard.SetDataObject(dataObj, true);
                            }
                            catch (Exception)
                            {
                                // Silently fail - clipboard copy is optional
                            }
                        }
                    }
                }
                else if (e.Key == Key.V && _internalClipboardList.Count > 0)
                {
                    // Coller : l'état est sauvegardé d'abord pour que Ctrl+Z annule le collage
                    SaveState();
                    PasteElement();
                }
            }
        }

        /// <summary>
        /// Pastes everything in _internalClipboardList as new canvas elements, each offset by 100,
        /// 100, and makes the pasted set the multi-selection.
        /// </summary>
        private void PasteElement()
        {
            // SelectElement(null) empties the list, so the new selection holds only the pasted
            // elements.
            SelectElement(null);

            foreach (var item in _internalClipboardList)
            {
                var newElement = ElementHelper.CloneElement(item);
                if (newElement != null)
                {
                    // The offset is applied to a fresh clone, so the entries in
                    // _internalClipboardList keep their positions for the rebuild below.
                    OffsetElement(newElement, 100, 100);
                    DrawingCanvas.Children.Add(newElement);
                    // Each pasted element needs the same handlers as other canvas elements before
                    // it can be selected or edited.
                    AttachEventsToElement(newElement);
                    _multiSelectionList.Add(newElement);
                }
            }
            RefreshToolbarUi();

            // Update internal clipboard for successive pastes
            _internalClipboardList.Clear();
            // Re-clones the pasted elements into the clipboard list, so each later paste starts
            // from the previous paste's positions. Example: a second paste lands another 100, 100
            // further than the first.
            foreach (var item in _multiSelectionList)
            {
                var cloneForClipboard = ElementHelper.CloneElement(item);
                if (cloneForClipboard != null) _internalClipboardList.Add(cloneForClipboard);
            }
        }

        /// <summary>
        /// Called both from the toolbar and from Ctrl+Z. The selection is dropped first because the
        /// restored canvas may no longer contain the selected elements.
        /// </summary>
        private void BtnUndo_Click(object sender, RoutedEventArgs e)
        {
            SelectElement(null);
            var restoredPaths = _historyManager.Undo(DrawingCanvas);
            // A null result means there was no state to return to, and the canvas is left
            // untouched.
            if (restoredPaths != null)
            {
                RestoreCanvasState(restoredPaths);
            }
        }

        /// <summary>
        /// Mirrors BtnUndo_Click and is called both from the toolbar and from Ctrl+Y.
        /// </summary>
        private void BtnRedo_Click(object sender, RoutedEventArgs e)
        {
            SelectElement(null);
            var restoredPaths = _historyManager.Redo(DrawingCanvas);
            if (restoredPaths != null)
            {
                RestoreCanvasState(restoredPaths);
            }
        }

    }
}
