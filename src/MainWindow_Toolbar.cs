/*
 * Keeps the toolbar in step with the selection and provides a draggable frame for moving a
 * multiple selection. RefreshToolbarUi disables the colour and line-style buttons and paints a
 * hatched brush on them when the selection is a group or several elements. When several elements
 * are selected, it also rebuilds _globalSelectionBorder around their combined bounds and wires the
 * three mouse handlers to it. Those handlers share _lastDragPoint and _isDraggingActive: a press
 * starts a drag at a snapped point, each move shifts the elements and the frame by the snapped
 * delta, and a release ends the drag. State is saved at the press.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public partial class MainWindow
    {
        #region Gestion de l'Interface et Sélections

        /// <summary>
        /// Actualise interface utilisateur barre outils.
        /// </summary>
        private void RefreshToolbarUi()
        {
            // A single group counts as a composite selection just like several selected elements.
            bool isGroup = _selectedElement is Canvas grp && grp.Tag?.ToString() == "Group";
            bool isMulti = _multiSelectionList.Count > 1;

            if (isGroup || isMulti)
            {
                Brush previewBrush = GetHatchedBrush();

                if (BtnColorPicker != null)
                {
                    BtnColorPicker.Background = previewBrush;
                }

                if (BtnFillColor != null)
                {
                    BtnFillColor.Background = previewBrush;
                }

                if (BtnColorPicker != null)
                {
                    BtnColorPicker.IsEnabled = false;
                }

                if (BtnFillColor != null)
                {
                    BtnFillColor.IsEnabled = false;
                }

                if (BtnLineStyle != null)
                {
                    BtnLineStyle.IsEnabled = false;
                }

                // The frame is rebuilt from scratch on every refresh; handlers are detached first
                // so the discarded rectangle keeps no references to this window.
                if (isMulti)
                {
                    if (_globalSelectionBorder != null)
                    {
                        _globalSelectionBorder.MouseLeftButtonDown -= GlobalSelectionBorder_MouseLeftButtonDown;
                        _globalSelectionBorder.MouseMove -= GlobalSelectionBorder_MouseMove;
                        _globalSelectionBorder.MouseLeftButtonUp -= GlobalSelectionBorder_MouseLeftButtonUp;

                        if (DrawingCanvas.Children.Contains(_globalSelectionBorder))
                        {
                            DrawingCanvas.Children.Remove(_globalSelectionBorder);
                        }

                        _globalSelectionBorder = null;
                    }

                    // Union of all element bounds; for elements spanning x 100–200 and y 50–80 the
                    // frame is placed at (94,44) with size 112x42, using a 6-unit padding on every
                    // side.
                    double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                    foreach (var el in _multiSelectionList)
                    {
                        Rect b = ElementHelper.GetElementBounds(el);
                        minX = Math.Min(minX, b.Left);
                        minY = Math.Min(minY, b.Top);
                        maxX = Math.Max(maxX, b.Right);
                        maxY = Math.Max(maxY, b.Bottom);
                    }

                    _globalSelectionBorder = new Rectangle
                    {
                        Stroke = new SolidColorBrush(Color.FromRgb(0, 120, 215)),
                        StrokeThickness = 1.5,
                        StrokeDashArray = new DoubleCollection { 6, 3 },
                        RadiusX = 6,
                        RadiusY = 6,
                        Fill = new SolidColorBrush(Color.FromArgb(40, 0, 120, 215)),
                        Width = Math.Max(1, (maxX - minX) + 12),
                        Height = Math.Max(1, (maxY - minY) + 12),
                        IsHitTestVisible = true,
                        Tag = "UI"
                    };

                    Canvas.SetLeft(_globalSelectionBorder, minX - 6);
                    Canvas.SetTop(_globalSelectionBorder, minY - 6);
                    // Topmost z-order keeps the frame above the selected elements so it gets the
                    // mouse first.
                    Panel.SetZIndex(_globalSelectionBorder, int.MaxValue);

                    _globalSelectionBorder.MouseLeftButtonDown += GlobalSelectionBorder_MouseLeftButtonDown;
                    _globalSelectionBorder.MouseMove += GlobalSelectionBorder_MouseMove;
                    _globalSelectionBorder.MouseLeftButtonUp += GlobalSelectionBorder_MouseLeftButtonUp;

                    DrawingCanvas.Children.Add(_globalSelectionBorder);
                }
                else
                {
                    // A single group gets the hatched toolbar but no drag frame, so any frame left
                    // from a multiple selection is removed.
                    if (_globalSelectionBorder != null)
                    {
                        _globalSelectionBorder.MouseLeftButtonDown -= GlobalSelectionBorder_MouseLeftButtonDown;
                        _globalSelectionBorder.MouseMove -= GlobalSelectionBorder_MouseMove;
                        _globalSelectionBorder.MouseLeftButtonUp -= GlobalSelectionBorder_MouseLeftButtonUp;

                        if (DrawingCanvas.Children.Contains(_globalSelectionBorder))
                        {
                            DrawingCanvas.Children.Remove(_globalSelectionBorder);
                        }

                        _globalSelectionBorder = null;
                    }
                }
            }
            else
            {
                if (BtnColorPicker != null)
                {
                    BtnColorPicker.IsEnabled = true;
                }

                if (BtnFillColor != null)
                {
                    BtnFillColor.IsEnabled = true;
                }

                if (BtnLineStyle != null)
                {
                    BtnLineStyle.IsEnabled = true;
                }

                // Plain selections re-enable the buttons and drop any drag frame.
                if (_globalSelectionBorder != null)
                {
                    _globalSelectionBorder.MouseLeftButtonDown -= GlobalSelectionBorder_MouseLeftButtonDown;
                    _globalSelectionBorder.MouseMove -= GlobalSelectionBorder_MouseMove;
                    _globalSelectionBorder.MouseLeftButtonUp -= GlobalSelectionBorder_MouseLeftButtonUp;

                    if (DrawingCanvas.Children.Contains(_globalSelectionBorder))
                    {
                        DrawingCanvas.Children.Remove(_globalSelectionBorder);
                    }

                    _globalSelectionBorder = null;
                }
            }
        }

        /// <summary>
        /// Gere le l'evenement.
        /// </summary>
        /// <param name="sender">Source de l'evenement.</param>
        /// <param name="e">Donnees de l'evenement.</param>
        private void GlobalSelectionBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_globalSelectionBorder == null || _multiSelectionList.Count == 0)
            {
                return;
            }

            // Recorded once per drag, before anything moves, so one undo puts the set back.
            SaveState();
            // The drag origin is snapped too, so later deltas are differences between snapped
            // positions.
            _lastDragPoint = _gridManager.SnapToGrid(e.GetPosition(DrawingCanvas));
            _isDraggingActive = true;

            try
            {
                // Capturing keeps move and release events coming to the frame even when the cursor
                // leaves it; a failed capture is ignored and the drag still starts.
                _globalSelectionBorder.CaptureMouse();
            }
            catch { }

            // Marks the event handled so handlers further up the route do not also react to the
            // press.
            e.Handled = true;
        }

        /// <summary>
        /// Gere le MouseMove.
        /// </summary>
        /// <param name="sender">Source de l evenement.</param>
        /// <param name="e">Donnees de l evenement.</param>
        private void GlobalSelectionBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingActive || _multiSelectionList.Count == 0 || _globalSelectionBorder == null)
            {
                return;
            }

            Point current = _gridManager.SnapToGrid(e.GetPosition(DrawingCanvas));
            // For example, a last point of (40,40) and a snapped current point of (50,40) move
            // everything by (10,0).
            double deltaX = current.X - _lastDragPoint.X;
            double deltaY = current.Y - _lastDragPoint.Y;

            // Movement that snaps back to the same point produces no change and no update of the
            // last point.
            if (Math.Abs(deltaX) < 0.0001 && Math.Abs(deltaY) < 0.0001)
            {
                return;
            }

            foreach (var el in _multiSelectionList)
            {
                OffsetElement(el, deltaX, deltaY);
            }

            // The frame is moved by the same delta as the elements instead of being recomputed, so
            // it stays aligned during the drag.
            double borderLeft = Canvas.GetLeft(_globalSelectionBorder);
            if (double.IsNaN(borderLeft))
            {
                borderLeft = 0;
            }

            double borderTop = Canvas.GetTop(_globalSelectionBorder);
            if (double.IsNaN(borderTop))
            {
                borderTop = 0;
            }

            Canvas.SetLeft(_globalSelectionBorder, borderLeft + deltaX);
            Canvas.SetTop(_globalSelectionBorder, borderTop + deltaY);

            // Advancing the reference point makes each delta incremental, so elements are never
            // moved twice for the same distance.
            _lastDragPoint = current;
            e.Handled = true;
        }

        /// <summary>
        /// Gere le l'evenement.
        /// </summary>
        /// <param name="sender">Source de l'evenement.</param>
        /// <param name="e">Donnees de l'evenement.</param>
        private void GlobalSelectionBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDraggingActive)
            {
                return;
            }

            // The flag is cleared before capture is released, so any move event raised during
            // release is ignored.
            _isDraggingActive = false;
            try
            {
                _globalSelectionBorder?.ReleaseMouseCapture();
            }
            catch { }

            UpdateSelectionInfo();

            e.Handled = true;
        }
        #endregion

        #region Aides Visuelles Pinceaux Hachurés

        /// <summary>
        /// Cree un pinceau hachure.
        /// </summary>
        private Brush GetHatchedBrush()
        {
            // A 10x10 tile with one diagonal, plus two short corner segments that carry the stroke
            // across the tile edges so the stripes join seamlessly.
            DrawingBrush hatchBrush = new DrawingBrush(new GeometryDrawing
            {
                Geometry = Geometry.Parse("M0,0 L10,10 M-1,9 L1,11 M9,-1 L11,1"),
                Brush = Brushes.Transparent,
                Pen = new Pen(Brushes.Gray, 1)
            })
            {
                // Absolute units keep the tile 10 pixels wide whatever the size of the button it
                // paints; a new brush is created on each call.
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 10, 10),
                ViewportUnits = BrushMappingMode.Absolute
            };
            return hatchBrush;
        }

        #endregion
    }
}
