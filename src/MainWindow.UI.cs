/*
 * Handles the editor's view and selection. Ctrl plus the mouse wheel changes `_currentZoomLevel`
 * and the canvas scale, and the scroll offsets are moved so the point under the cursor stays
 * fixed. The rulers are drawn relative to the print-area frame's top-left corner in scroll-viewer
 * space, so every zoom, scroll, ruler toggle or frame change calls `UpdateRulers` again, which
 * also places the red cursor markers. `SelectElement` clears the old adorners and highlight,
 * applies a glow, and attaches a shape-specific adorner on a later dispatcher pass. The
 * rubber-band selection and the properties sync reuse `_selectedElement` and
 * `_multiSelectionList`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;


namespace MiniVectorDraw;

public partial class MainWindow : Window
{
/// <summary>
/// Only acts when Ctrl is the sole modifier, and then marks the event handled so the ScrollViewer
/// does not also scroll.
/// </summary>
private void CanvasScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
{
if (Keyboard.Modifiers == ModifierKeys.Control)
{
e.Handled = true;

Point mousePos = e.GetPosition(CanvasScroll);

// Converts the cursor into unscaled canvas coordinates. For example, offset 100, mouse X 50 and
// zoom 1.0 give relativeX 150.
double relativeX = (CanvasScroll.HorizontalOffset + mousePos.X) / _currentZoomLevel;
double relativeY = (CanvasScroll.VerticalOffset + mousePos.Y) / _currentZoomLevel;

double step = 0.1;
double newZoom = e.Delta > 0 ? _currentZoomLevel + step : _currentZoomLevel - step;
newZoom = System.Math.Clamp(newZoom, 0.2, 5.0); // Limites du scale

// Returns early when the clamp leaves the zoom unchanged. For example, a wheel-down at 0.2 gives
// 0.1, which clamps back to 0.2.
if (System.Math.Abs(newZoom - _currentZoomLevel) < 0.001) return;

_currentZoomLevel = newZoom;
CanvasScale.ScaleX = _currentZoomLevel;
CanvasScale.ScaleY = _currentZoomLevel;

if (TxtZoomLevel != null) TxtZoomLevel.Text = $"{System.Math.Round(_currentZoomLevel * 100)}%";

// Rescales the saved canvas point and subtracts the cursor offset. Continuing the example at zoom
// 1.1, the offset becomes 150*1.1-50 = 115, so canvas point 150 stays under the cursor.
CanvasScroll.ScrollToHorizontalOffset(relativeX * _currentZoomLevel - mousePos.X);
CanvasScroll.ScrollToVerticalOffset(relativeY * _currentZoomLevel - mousePos.Y);

if (_areRulersVisible) UpdateRulers();
}
}

/// <summary>
/// Makes the square and isometric grid buttons mutually exclusive and forwards the chosen state to
/// `_gridManager`.
/// </summary>
private void BtnGridToggle_Click(object sender, RoutedEventArgs e)
{
// The flag blocks re-entrant calls while the other button's IsChecked is changed inside the try
// block. The finally block always resets it.
if (_suppressGridToggleEvents) return;
if (!(sender is ToggleButton btn)) return;

try
{
_suppressGridToggleEvents = true;

// An indeterminate (null) state counts as checked, with the magnet on (see
// UpdateCanvasBackground, which shows the magnet as null).
bool isChecked = btn.IsChecked ?? true;
bool useDefault = !btn.IsChecked.HasValue;

if (btn == BtnGridSquare)
{
// Applique uniquement au GridManager (argument 2 = magnet)
_gridManager.SetSquareGrid(isChecked, magnet: useDefault);
if (isChecked) BtnGridIso.IsChecked = false;
}
else if (btn == BtnGridIso)
{
_gridManager.SetIsoGrid(isChecked, magnet: useDefault);
if (isChecked) BtnGridSquare.IsChecked = false;
}

// Pour la démo, on peut aussi changer la couleur de fond du Canvas
UpdateCanvasBackground();
}
finally
{
_suppressGridToggleEvents = false;
}
}

/// <summary>
/// Opens the button's context menu on a normal click, anchored under the button.
/// </summary>
private void BtnHelpMenu_Click(object sender, RoutedEventArgs e) { if (BtnHelpMenu.ContextMenu != null) { BtnHelpMenu.ContextMenu.PlacementTarget = BtnHelpMenu; BtnHelpMenu.ContextMenu.IsOpen = true; } }

/// <summary>
/// ShowDialog blocks until the splash closes, and a left click on it closes it early.
/// </summary>
private void BtnAbout_Click(object sender, RoutedEventArgs e)
{
SplashWindow splash = new SplashWindow();

// On ajoute l'événement de clic pour fermer le splash en avance
splash.MouseLeftButtonDown += (s, ev) => { splash.Close(); };

// Le ShowDialog va maintenant attendre que le splash soit fermé (par timer ou par clic)
splash.ShowDialog();
}

private void BtnUserManual_Click(object sender, RoutedEventArgs e)
{
try {
string path = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Manuel MiniVectorDraw.pdf");
// UseShellExecute hands the PDF to the system's default viewer. A missing file or missing viewer
// ends in the message box.
System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
{
FileName = path,
UseShellExecute = true
});
} catch (System.Exception ex) { System.Windows.MessageBox.Show("Impossible d'ouvrir le manuel : " + ex.Message); }
}

private void BtnBackgroundImage_Click(object sender, RoutedEventArgs e) => OpenBackgroundManager();

// Ouvre la boîte de dialogue pour régler la taille du cadre d'impression
private void BtnCanvasSize_Click(object sender, RoutedEventArgs e)
{
// These are the default frame sizes, used only when no frame exists yet or it has no positive
// size.
double initialWidth = 793.7007874015749;
double initialHeight = 1122.5196850393702;
if (_printAreaRect != null && _printAreaRect.Width > 0 && _printAreaRect.Height > 0)
{
initialWidth = _printAreaRect.Width;
initialHeight = _printAreaRect.Height;
}

CanvasSizeDialog dlg = new CanvasSizeDialog(initialWidth, initialHeight);
// Cancelling the dialog leaves the frame unchanged.
if (dlg.ShowDialog() != true) return;

ShowOrUpdatePrintArea(dlg.CanvasWidth, dlg.CanvasHeight);
}

// Affiche ou met à jour le rectangle d'impression
private void ShowOrUpdatePrintArea(double widthPx, double heightPx)
{
if (DrawingCanvas == null) return;

// The frame is created once and reused. Later calls reapply the same style, so restyling and
// resizing cannot create duplicates.
if (_printAreaRect == null)
{
_printAreaRect = new Rectangle
{
Name = "PRINTAREA",
Tag = "UI",
Stroke = GetPrintAreaStrokeBrush(),
StrokeThickness = 1.0,
StrokeDashArray = null,
Fill = Brushes.Transparent,
IsHitTestVisible = false
};
// Tag "UI" and IsHitTestVisible false keep the frame out of zone selection and let clicks pass
// through it. The maximum ZIndex keeps it drawn above every shape.
DrawingCanvas.Children.Add(_printAreaRect);
Panel.SetZIndex(_printAreaRect, int.MaxValue);
}
else
{
_printAreaRect.Stroke = GetPrintAreaStrokeBrush();
_printAreaRect.StrokeThickness = 1.0;
_printAreaRect.StrokeDashArray = null;
_printAreaRect.Fill = Brushes.Transparent;
if (string.IsNullOrEmpty(_printAreaRect.Name)) _printAreaRect.Name = "PRINTAREA";
_printAreaRect.Tag = "UI";
Panel.SetZIndex(_printAreaRect, int.MaxValue);
}

// The size is kept at least 1 pixel in each direction, even for zero or negative input.
_printAreaRect.Width = System.Math.Max(1, widthPx);
_printAreaRect.Height = System.Math.Max(1, heightPx);

// ActualWidth is 0 before the first layout pass, so the explicit Width is used instead. A NaN
// Width becomes 0, and the frame is then placed at the origin.
double canvasW = (DrawingCanvas.ActualWidth > 0) ? DrawingCanvas.ActualWidth : (double.IsNaN(DrawingCanvas.Width) ? 0 : DrawingCanvas.Width);
double canvasH = (DrawingCanvas.ActualHeight > 0) ? DrawingCanvas.ActualHeight : (double.IsNaN(DrawingCanvas.Height) ? 0 : DrawingCanvas.Height);

if (canvasW <= 0 || canvasH <= 0)
{
Canvas.SetLeft(_printAreaRect, 0);
Canvas.SetTop(_printAreaRect, 0);
}
else
{
// Centres the frame on whole pixels. For example, a 1000-wide canvas and an 800-wide frame give
// left = 100.
double left = System.Math.Round((canvasW - _printAreaRect.Width) / 2.0);
double top = System.Math.Round((canvasH - _printAreaRect.Height) / 2.0);
if (double.IsNaN(left)) left = 0; if (double.IsNaN(top)) top = 0;
Canvas.SetLeft(_printAreaRect, left);
Canvas.SetTop(_printAreaRect, top);
}

if (_areRulersVisible)
{
// Forces layout first so that the TranslatePoint call in `UpdateRulers` sees the frame's new
// position.
DrawingCanvas.UpdateLayout();
UpdateRulers();
}
}

// Renvoie le pinceau rouge transparent pour le cadre d'impression
private SolidColorBrush GetPrintAreaStrokeBrush()
{
// Rouge avec alpha (0x60)
var c = Color.FromArgb(0x60, 0xFF, 0x00, 0x00);
// A new brush is returned on every call, so frames never share a brush instance.
return new SolidColorBrush(c);
}

// --- Réglage et affichage des règles dans la barre de boutons ---
private void BtnRulers_Click(object sender, RoutedEventArgs e)
{
_areRulersVisible = !_areRulersVisible;

if (BtnRulers != null)
{
// Light blue means the rulers are shown, and the stronger blue means they are hidden.
BtnRulers.Background = _areRulersVisible
    ? new SolidColorBrush(Color.FromRgb(200, 230, 255))
    : new SolidColorBrush(Color.FromRgb(51, 153, 255));
}

UpdateRulersVisibility();

if (_areRulersVisible)
{
	UpdateRulers();
}
}

// Donjon pour le dessin des règles Centimètres - ScrollChanged pour Scroll et Zoom
private void CanvasScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
{
// Scroll offsets and extent changes from zooming both raise this event, so the rulers follow
// either one.
if (_areRulersVisible) UpdateRulers();
}

private void UpdateRulersVisibility()
{
Visibility vis = _areRulersVisible ? Visibility.Visible : Visibility.Collapsed;
if (RulerTop != null) RulerTop.Visibility = vis;
if (RulerLeft != null) RulerLeft.Visibility = vis;
}

/// <summary>
/// Rebuilds both rulers from scratch. Each tick is one loop step of 3.7795275590551185 times the
/// zoom in screen pixels, counted from the frame origin, so step 0 is always at the frame's corner.
/// </summary>
private void UpdateRulers()
{
if (RulerTop == null || RulerLeft == null || CanvasScroll == null || DrawingCanvas == null) return;

// Clearing also removes the cursor markers, which is why `EnsureRulerMarkers` adds them back at
// the end.
RulerTop.Children.Clear();
RulerLeft.Children.Clear();

double printLeft = 0, printTop = 0;
if (_printAreaRect != null)
{
// An unpositioned frame reports NaN, which is treated as 0.
double l = Canvas.GetLeft(_printAreaRect);
double t = Canvas.GetTop(_printAreaRect);
if (!double.IsNaN(l)) printLeft = l;
if (!double.IsNaN(t)) printTop = t;
}

// origine du cadre dans le ScrollViewer (position du coin supérieur/gauche du cadre dans l'espace du ScrollViewer)
Point origin = DrawingCanvas.TranslatePoint(new Point(printLeft, printTop), CanvasScroll);

// Echelle actuelle (px visuels par pixel canvas)
double currentScale = System.Math.Max(0.0001, _currentZoomLevel);

// On choisit un facteur (1, 2, 5, 10, 50, ...)
int zoomFactor = 1;
if (currentScale < 0.5) zoomFactor = 2;
if (currentScale < 0.25) zoomFactor = 5;
if (currentScale < 0.15) zoomFactor = 10;
if (currentScale < 0.08) zoomFactor = 50;

// === TAILLES DES MARQUES ===
double majorMarkHeight = 15.0;   // marque des centimètres (MAJ/CM)
double mediumMarkHeight = 9.0;   // marque des demi-centimètres
double minorMarkHeight = 4.0;    // sous-marque
var textBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60));
var tickBrush = new SolidColorBrush(Colors.Goldenrod);

// Règle Horizontale (Position canvas X basée sur origine X)
double viewportW = CanvasScroll.ViewportWidth;
// Converts the visible pixel range into step indices relative to the origin. A negative start
// means the viewport begins left of the frame.
double startcmX = System.Math.Floor(((0 - origin.X)) / (Constants.PxPerMm * currentScale));
double endcmX = System.Math.Ceiling(((viewportW - origin.X)) / (Constants.PxPerMm * currentScale));
// Extends the range by one major interval on each side. The pixel filter below then drops any step
// outside the viewport plus a 20-pixel margin.
double x1 = startcmX - zoomFactor * 10;
endcmX = endcmX + zoomFactor * 10;
for (double x = x1; x <= endcmX; x++)
{
int xi= (int)System.Math.Round(x);
double posX = origin.X + x * Constants.PxPerMm * currentScale;

// Filtre pour éviter le rendu en dehors de la zone visible (optimisation)
if (posX < -20 || posX > viewportW + 20) continue;

// With zoomFactor 1, every 10th step is major and every 5th is medium. With zoomFactor 5, they
// fall every 50 and 25 steps. C# remainders of negative multiples are 0, so ticks left of the
// frame classify the same way.
bool isMajor = (xi % (zoomFactor * 10)) == 0; // MAJ/CM (tous les zoomFactor*10)
bool isMedium = (xi % (zoomFactor * 5)) == 0 && !isMajor; // demi-cm (tous les zoomFactor*5)

// En zoom arrière, seules les marques majeures et moyennes sont dessinées
if (!isMajor && !isMedium && currentScale < 0.5)
    continue;

double h = minorMarkHeight;
if (isMajor) { h = majorMarkHeight; }
else if (isMedium) { h = mediumMarkHeight; }

// ligne verticale dans la règle supérieure (axe X)
RulerTop.Children.Add(new Line
{
X1 = posX,
Y1 = 20,
X2 = posX,
Y2 = 20 - h,
Stroke = tickBrush,
StrokeThickness = isMajor ? 1.5 : 1.0,
SnapsToDevicePixels = true
});

// label seulement pour les majors
if (isMajor)
{
// The label is the step index divided by 10, so step 20 shows "2" and step 25 would show "2.5".
var lblX = new TextBlock
{
Text = (xi/10d).ToString("0.#"),
FontSize = 9,
Foreground = textBrush,
FontWeight = FontWeights.SemiBold
};
Canvas.SetLeft(lblX, posX + 4);
Canvas.SetTop(lblX, 0);
RulerTop.Children.Add(lblX);
}
}

// Règle Verticale (Position canvas Y basée sur origine Y)
double viewportH = CanvasScroll.ViewportHeight;
// This applies the same step-index range and margin as the horizontal ruler, on the Y axis.
double startcmY = System.Math.Floor(((0 - origin.Y)) / (Constants.PxPerMm * currentScale));
double endcmY = System.Math.Ceiling(((viewportH - origin.Y)) / (Constants.PxPerMm * currentScale));
double y1 = startcmY - zoomFactor * 10;
endcmY = endcmY + zoomFactor * 10;
for (double y = y1; y <= endcmY; y++)
{
int yi= (int)System.Math.Round(y);
double posY = origin.Y + y * Constants.PxPerMm * currentScale;

if (posY < -20 || posY > viewportH + 20) continue;

bool isMajor = (yi % (zoomFactor * 10)) == 0;
bool isMedium = (yi % (zoomFactor * 5)) == 0 && !isMajor;

// En zoom arrière, seules les marques majeures et moyennes sont dessinées
if (!isMajor && !isMedium && currentScale < 0.5)
    continue;

double h = minorMarkHeight;
if (isMajor) { h = majorMarkHeight; }
else if (isMedium) { h = mediumMarkHeight; }

RulerLeft.Children.Add(new Line
{
X1 = 20,
Y1 = posY,
X2 = 20 - h,
Y2 = posY,
Stroke = tickBrush,
StrokeThickness = isMajor ? 1.5 : 1.0,
SnapsToDevicePixels = true
});

if (isMajor)
{
var lblY = new TextBlock
{
Text = (yi/10d).ToString("0.#"),
FontSize = 9,
Foreground = textBrush,
FontWeight = FontWeights.SemiBold,
// label vertical (few px)
RenderTransform = new RotateTransform(-90)
};
// The -90 rotation turns the text upward around its top-left corner, so it is shifted 8 pixels
// down from the tick to sit beside it.
Canvas.SetLeft(lblY, 4);
Canvas.SetTop(lblY, posY + 8);
RulerLeft.Children.Add(lblY);
}
}

// Après avoir peuplé les labels, recrée/positionne les markers
EnsureRulerMarkers();
// Redraws the markers at the last known mouse position, so they stay correct after a zoom or
// scroll without waiting for the mouse to move.
UpdateRulerMarkersPosition(_lastMousePositionForRulers);
}

/// <summary>
/// Keeps one marker line per ruler across redraws. Each line is created once, then re-added
/// whenever a children clear has removed it.
/// </summary>
private void EnsureRulerMarkers()
{
if (RulerTop == null || RulerLeft == null) return;

// Création des lignes marquées si nécessaires
if (_rulerMarkerTop == null)
{
// 0..20 est la hauteur de la règle horizontale (RulerTop.Height = 20)
_rulerMarkerTop = new Line
{
// X1/X2 seront régis en dynamique
Stroke = System.Windows.Media.Brushes.Red,
StrokeThickness = 1,
Opacity = 0.8,
Y1 = 0,
Y2 = 20
};
}
if (_rulerMarkerLeft == null)
{
// 0..20 est la largeur de la règle verticale (RulerLeft.Width = 20)
_rulerMarkerLeft = new Line
{
Stroke = System.Windows.Media.Brushes.Red,
StrokeThickness = 1,
Opacity = 0.8,
X1 = 0,
X2 = 20
};
}

// S'assurer qu'elles sont bien dans leurs collections
if (!RulerTop.Children.Contains(_rulerMarkerTop))
RulerTop.Children.Add(_rulerMarkerTop);

// The Contains checks prevent adding the same Line twice, which WPF rejects because a visual can
// have only one parent.
if (!RulerLeft.Children.Contains(_rulerMarkerLeft))
RulerLeft.Children.Add(_rulerMarkerLeft);
}

/// <summary>
/// Expects a point in canvas coordinates. TranslatePoint applies the scale and scroll, so the
/// markers line up with the ruler ticks.
/// </summary>
private void UpdateRulerMarkersPosition(Point mousePosInCanvas)
{
if (!_areRulersVisible || RulerTop == null || RulerLeft == null) return;

// S'assurer que les markers sont prêts
if (_rulerMarkerTop == null || _rulerMarkerLeft == null) return;
if (CanvasScroll == null || DrawingCanvas == null) return;

Point posOnScroll = DrawingCanvas.TranslatePoint(mousePosInCanvas, CanvasScroll);
double mouseXOnScroll = posOnScroll.X;
double mouseYOnScroll = posOnScroll.Y;

// Bounds the marker coordinates so that far-off positions do not turn into extreme line
// coordinates.
double clampedX = System.Math.Clamp(mouseXOnScroll, -5000, 5000);
double clampedY = System.Math.Clamp(mouseYOnScroll, -5000, 5000);

_rulerMarkerTop.X1 = clampedX;
_rulerMarkerTop.X2 = clampedX;
_rulerMarkerLeft.Y1 = clampedY;
_rulerMarkerLeft.Y2 = clampedY;
}

// --- SÉLECTION ET ADORNERS CLASSIQUES ---

private void PerformZoneSelection()
{
// Selects every eligible element whose bounds lie entirely inside the rubber-band rectangle, then
// removes that rectangle.
if (_selectionRectVisuel == null) return;
Rect zone = new Rect(Canvas.GetLeft(_selectionRectVisuel), Canvas.GetTop(_selectionRectVisuel), _selectionRectVisuel.Width, _selectionRectVisuel.Height);
// Clearing first removes the old adorners, glows and multi-selection.
SelectElement(null);

foreach (var child in DrawingCanvas.Children)
{
// Skips text boxes, UI and background items, the background image, the rubber band itself and the
// print frame.
if (!(child is FrameworkElement el) || el is TextBox || el.Tag?.ToString() == "UI" || el.Tag?.ToString() == "BACKGROUND" || el == _backgroundImageElement || el == _selectionRectVisuel || el == _printAreaRect) continue;
Rect elBounds = ElementHelper.GetElementBounds(el);
// Rect.Contains(Rect) needs full containment, so partly covered elements are left out.
if (zone.Contains(elBounds))
{
_multiSelectionList.Add(el);
el.Effect = new DropShadowEffect { Color = Colors.DeepSkyBlue, BlurRadius = 15, Opacity = 1.0, ShadowDepth = 0 };
}
}

if (_multiSelectionList.Count > 0)
{
// A single hit goes through the normal path and gets its adorner. Several hits glow but get no
// adorner, and the last one becomes `_selectedElement` for the properties panels.
if (_multiSelectionList.Count == 1) SelectElement(_multiSelectionList[0]);
else { _selectedElement = _multiSelectionList.Last(); UpdateSelectionInfo(); RefreshToolbarUi(); }
}
UpdateSelectionInfo();
DrawingCanvas.Children.Remove(_selectionRectVisuel);
_selectionRectVisuel = null;
}

/// <summary>
/// Passing null clears the selection. Otherwise the element is highlighted and the panels are
/// synced at once, while the adorner is added later.
/// </summary>
private void SelectElement(FrameworkElement element)
{
HandleSelectionClearing(element);
_selectedElement = element;

if (_selectedElement == null)
{
ResetSelectionUi();
return;
}

PrepareSelectedElement(_selectedElement);
SyncToolPreferences(_selectedElement);

// Delay adorner creation until after current dispatcher processing (prevents double adorners)
Application.Current.Dispatcher.InvokeAsync(() =>
{
	// guarder la vérification pour éviter multiples adorners si la sélection a changé
	if (_selectedElement != element) return;
	// Runs at ContextIdle after the current dispatcher work. The earlier identity check skips
	// stale requests when a newer selection has replaced this one.
	ApplyElementAdorners(element);
	_visuallyAdornedElement = element;
	AdornerLayer.GetAdornerLayer(element)?.UpdateLayout();
}, DispatcherPriority.ContextIdle);

FinalizeSelectionUi();
}

/// <summary>
/// Adorners are always removed from the previously adorned element. The multi-selection is kept
/// when Ctrl is held; clearing to null drops it in ResetSelectionUi.
/// </summary>
private void HandleSelectionClearing(FrameworkElement newElement)
{
if (_visuallyAdornedElement != null)
{
var layer = AdornerLayer.GetAdornerLayer(_visuallyAdornedElement);
if (layer != null)
{
// enlever tous les adorners connus
foreach (var a in layer.GetAdorners(_visuallyAdornedElement) ?? Array.Empty<Adorner>())
layer.Remove(a);
}
_visuallyAdornedElement = null;
}

// Without Ctrl, a new selection replaces the group and removes its glows.
if (Keyboard.Modifiers != ModifierKeys.Control && newElement != null)
{
foreach (var el in _multiSelectionList) el.Effect = null;
_multiSelectionList.Clear();
}
}

private void PrepareSelectedElement(FrameworkElement element)
{
// The Contains check keeps Ctrl-clicking an element already in the group from adding it twice.
if (!_multiSelectionList.Contains(element)) _multiSelectionList.Add(element);
ElementHelper.NormalizeShape(element);
element.Effect = new DropShadowEffect { Color = Colors.DeepSkyBlue, BlurRadius = 15, Opacity = 1.0, ShadowDepth = 0 };
}

/// <summary>
/// Records whether the last selected poly shape was a polygon or a polyline, then reapplies that
/// sub-tool's saved preferences.
/// </summary>
private void SyncToolPreferences(FrameworkElement element)
{
if (element is Polygon) _lastPolySubTool = "Polygone";
else if (element is Polyline) _lastPolySubTool = "Polyligne";

if (element is Polygon || element is Polyline)
{
try { ApplySavedSubtoolPreferences(); } catch { }
}
}

/// <summary>
/// Picks one adorner per element kind. The cases are tested in order, so specific tags must come
/// before general ones.
/// </summary>
private void ApplyElementAdorners(FrameworkElement element)
{
var adornerLayer = AdornerLayer.GetAdornerLayer(element);
if (adornerLayer == null) return;

switch (element)
{
case Shape s when s is Polyline || s is Polygon:
// Removing stretch and explicit size lets the shape's points map directly to canvas coordinates,
// which the vertex adorner edits.
s.Stretch = Stretch.None;
s.Width = double.NaN; s.Height = double.NaN;
adornerLayer.Add(new PolylineAdorner(s, _gridManager.SnapToGrid) { IsTooltipVisible = _isTooltipVisible });
return;
// A Point[] tag with three or more points is treated as an arc. Shorter Point[] tags fall through
// to the LineAdorner case below.
case Path p when p.Tag is Point[] points && points.Length >= 3:
adornerLayer.Add(new ArcAdorner(p, null));
return;
// Lines tagged "Profil" get their own point adorner, and other lines fall to the next case.
case Line line when line.Tag?.ToString() == "Profil":
adornerLayer.Add(new MovePointProfilAdorner(line, _gridManager.SnapToGrid));
return;
case Line line:
adornerLayer.Add(new LineAdorner(line, _gridManager.SnapToGrid));
return;
case Path p when p.Tag is Point[]:
adornerLayer.Add(new LineAdorner(p, _gridManager.SnapToGrid));
return;
case Canvas c when c.Tag is DimensionTag || (c.Tag is string s && s.StartsWith("Cotation")):
// Forcer l'outil de sélection pour éviter le double drag-selection + dimension bug
SetActiveTool("Sélectionner");
adornerLayer.Add(new DimensionAdorner(c, _gridManager.SnapToGrid, () => _currentScaleFactor));
return;
// Courbe lissée (Path taggé SmoothPathTag)
case Path p2 when p2.Tag is Tags tag && tag.Kind == "SmoothPath":
adornerLayer.Add(new SmoothPathAdorner(p2, _gridManager.SnapToGrid) { IsTooltipVisible = _isTooltipVisible });
return;
case Path pBezier2 when pBezier2.Tag is Tags bt && (bt.Kind == "BezierQuad" || bt.Kind == "BezierCubic"):
adornerLayer.Add(new BezierAdorner(pBezier2, _gridManager.SnapToGrid));
return;
}
// This fallback adorner reports rotation back to the toolbar. The cast truncates, so 45.7 shows as
// 45.
adornerLayer.Add(new PrimitiveAdorner(element, _gridManager.SnapToGrid, (angle) => {
if (TxtRotationInput != null) TxtRotationInput.Text = $"{(int)angle}";
UpdateSelectionInfo();
}));
}

/// <summary>
/// Resets the rotation box, removes the glows and clears `_multiSelectionList`.
/// </summary>
private void ResetSelectionUi()
{
if (TxtRotationInput != null) TxtRotationInput.Text = "0";
foreach (var el in _multiSelectionList) el.Effect = null;
// Plus rien n'est sélectionné : le cadre pointillé global part avec la liste (RefreshToolbarUi).
_multiSelectionList.Clear();
UpdateInspectorFromSelection();
UpdateSelectionInfo();
RefreshToolbarUi();
}

private void FinalizeSelectionUi()
{
UpdatePropertiesFromSelection(applyToElement: false);
UpdateInspectorFromSelection();
UpdateSelectionInfo();
RefreshToolbarUi();
}

// update ui from the selected element
private void UpdatePropertiesFromSelection(bool applyToElement)
{
// With applyToElement true, copies the current toolbar style onto the selection. With false, only
// the rotation box is refreshed.
if (applyToElement && _selectedElement != null)
{
if (_selectedElement is Shape s)
{
	s.Stroke = _currentStrokeBrush;
	s.StrokeThickness = _currentThickness;
	s.StrokeDashArray = _currentDashArray;
	// "Arrow" is not a PenLineCap value and is skipped. Any other tag that fails to parse leaves
	// the cap unchanged.
	if (_currentStartCapTag != "Arrow" && System.Enum.TryParse<PenLineCap>(_currentStartCapTag, out var cap)) s.StrokeStartLineCap = cap;
	if (_currentEndCapTag != "Arrow" && System.Enum.TryParse<PenLineCap>(_currentEndCapTag, out var capEnd)) s.StrokeEndLineCap = capEnd;

	// A fully transparent fill colour becomes a null Fill instead of a transparent brush.
	if (_currentFillBrush.Color.A == 0) s.Fill = null;
	else s.Fill = _currentFillBrush;
}
else if (GetTargetTextBlock(_selectedElement) is TextBlock tb)
{
tb.Foreground = _currentStrokeBrush;
// Text uses the stroke brush as its foreground and the fill brush as its background, with the same
// transparent-to-null rule; a Border wrapper carries that background itself, as the SVG import does.
if (_currentFillBrush.Color.A == 0)
	tb.Background = null;
else
	tb.Background = _currentFillBrush;
if (_selectedElement is Border bd) { bd.Background = tb.Background ?? Brushes.Transparent; tb.Background = null; }
tb.FontFamily = _currentFontFamily;
tb.FontSize = _currentFontSize;
tb.FontWeight = _currentFontWeight;
tb.FontStyle = _currentFontStyle;
tb.TextDecorations = _currentTextDecorations;
}
// Final: ensure UI inspector reflects the applied element properties
UpdateInspectorFromSelection();
}
else if (_selectedElement != null && TxtRotationInput != null)
{
// The angle is cast to int, so fractional degrees are truncated.
TxtRotationInput.Text = $"{(int)GeometryHelper.GetRotationAngle(_selectedElement)}";
}
}
}
