/*
 * Moves preferences between an AppSettings object and the window's fields and controls, and runs
 * the background-image tool window. LoadSettings copies each setting into a field, swapping
 * out-of-range values for defaults. It then refreshes dependent UI and finally the tool-button
 * icons through ApplySavedSubtoolPreferences and UpdateMainButtonIcon. SaveConfig runs the reverse
 * path: it re-reads the stored JSON so fields it never writes keep their values, overwrites the
 * rest from the current fields, publishes the result as CurrentSettings and writes the file. The
 * background helpers read and resize the background image element while keeping its centre fixed.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.Encodings;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Net.Http;
using AutoUpdaterDotNET;

namespace MiniVectorDraw
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fields are assigned before any UI refresh, because the later calls read them.
        /// ApplySavedSubtoolPreferences is left for last, after the sub-tool fields are restored.
        /// </summary>
        private void LoadSettings(AppSettings settings)
        {
            _modelsDirectoryPath = settings.ModelsDirectoryPath;
            _imagesDirectoryPath = settings.ImagesDirectoryPath;
            _showExplorerPanel = settings.ShowExplorerPanel;
            _isExplorerPinned = settings.IsExplorerPinned;
            _isInspectorEnabled = settings.IsInspectorEnabled;
            _isTooltipVisible = settings.IsToolTipVisible;
            _isPedagogicalMode = settings.IsPedagogicalMode;
            _isExamMode = settings.IsExamMode;
            // The action hints and the debug panel follow the tooltip setting on every load.
            ToolTips.IsDebugModeEnabled = ToolTips.IsInfoModeEnabled = _isTooltipVisible;
            // A missing list in the JSON becomes an empty list, so later code can enumerate it
            // without null checks.
            _treeExpandedPaths = settings.TreeExpandedPaths ?? new List<string>();
            _treeImagesExpandedPaths = settings.TreeImagesExpandedPaths ?? new List<string>();
            _inspectorLeft = settings.InspectorLeft;
            _inspectorTop = settings.InspectorTop;
            // Sizes of 100 or less fall back to the defaults. Example: a stored width of 80 gives
            // 550 and a stored height of 0 gives 400.
            _inspectorWidth = settings.InspectorWidth > 100 ? settings.InspectorWidth : 550;
            _inspectorHeight = settings.InspectorHeight > 100 ? settings.InspectorHeight : 400;
            _inspectorTabIndex = settings.InspectorTabIndex;
            _currentScaleFactor = settings.CurrentScaleFactor;

            // NaN and infinite values are skipped and the window keeps its current position. Such
            // values can reach the file because SaveConfig allows named floating-point literals.
            if (!double.IsNaN(settings.WindowLeft) && !double.IsInfinity(settings.WindowLeft)) Left = settings.WindowLeft;
            if (!double.IsNaN(settings.WindowTop) && !double.IsInfinity(settings.WindowTop)) Top = settings.WindowTop;
            // A restored position overrides the XAML's CenterScreen, which WPF would otherwise apply
            // over it; with none (first start), the window still opens centred.
            if (!double.IsNaN(Left) && !double.IsNaN(Top)) WindowStartupLocation = WindowStartupLocation.Manual;
            // Width and height must also exceed 100 to be applied.
            if (!double.IsNaN(settings.WindowWidth) && !double.IsInfinity(settings.WindowWidth) && settings.WindowWidth > 100) Width = settings.WindowWidth;
            if (!double.IsNaN(settings.WindowHeight) && !double.IsInfinity(settings.WindowHeight) && settings.WindowHeight > 100) Height = settings.WindowHeight;

            // Only a stored Maximized is restored as such. Any other value, including Minimized,
            // opens the window as Normal.
            WindowState = settings.WindowState == (int)System.Windows.WindowState.Maximized ? System.Windows.WindowState.Maximized : System.Windows.WindowState.Normal;
            // Charge Couleur
            try
            {
                // Stroke and fill share one try. If the stroke string fails to convert, the fill
                // is skipped as well, and both brushes keep their previous values.
                var colorObj = ColorConverter.ConvertFromString(settings.StrokeColorHex);
                if (colorObj is System.Windows.Media.Color strokeColor)
                {
                    _currentStrokeBrush = new SolidColorBrush(strokeColor);
                    if (BtnColorPicker != null) BtnColorPicker.Background = _currentStrokeBrush;
                }

                var fillColorObj = ColorConverter.ConvertFromString(settings.FillColorHex);
                if (fillColorObj is System.Windows.Media.Color fillColor)
                {
                    _currentFillBrush = new SolidColorBrush(fillColor);
                }
            }
            catch { }

            if (BtnFillColor != null)
            {
                // A fully transparent fill, alpha 0, is shown on the button as a hatched pattern
                // instead of an invisible colour. This line reads _currentFillBrush, so that brush
                // must already be set before LoadSettings runs.
                BtnFillColor.Background = (_currentFillBrush.Color.A == 0) ? GetHatchedBrush() : _currentFillBrush;
            }

            // Charge Epaisseur
            _currentThickness = settings.Thickness;
            // An empty or missing dash list becomes null rather than an empty collection.
            _currentDashArray = (settings.DashArray != null && settings.DashArray.Count > 0) ? new System.Windows.Media.DoubleCollection(settings.DashArray) : null;
            _currentStartCapTag = settings.StartCapTag;
            _currentEndCapTag = settings.EndCapTag;
            _currentSmoothingTolerance = settings.SmoothingTolerance;

            // Charge Police
            if (!string.IsNullOrEmpty(settings.DefaultFontFamily))
                _currentFontFamily = new System.Windows.Media.FontFamily(settings.DefaultFontFamily);

            // A size of 0 or less falls back to 12.
            _currentFontSize = settings.DefaultFontSize > 0 ? settings.DefaultFontSize : 12;

            // A missing or unrecognised weight string makes the converter throw, and the weight
            // falls back to Normal. The same applies to the style below.
            try { _currentFontWeight = (System.Windows.FontWeight)new System.Windows.FontWeightConverter().ConvertFromString(settings.DefaultFontWeight); }
            catch { _currentFontWeight = System.Windows.FontWeights.Normal; }

            try { _currentFontStyle = (System.Windows.FontStyle)new System.Windows.FontStyleConverter().ConvertFromString(settings.DefaultFontStyle); }
            catch { _currentFontStyle = System.Windows.FontStyles.Normal; }

            var decorations = new TextDecorationCollection();
            if (settings.DefaultUnderline) decorations.Add(System.Windows.TextDecorations.Underline);
            if (settings.DefaultStrikethrough) decorations.Add(System.Windows.TextDecorations.Strikethrough);
            // With neither flag set the field is null, not an empty collection.
            _currentTextDecorations = decorations.Count > 0 ? decorations : null;

            _currentTextAlignment = settings.DefaultTextAlignment;
            _currentVerticalAlignment = settings.DefaultVerticalAlignment;
            _currentTextWrapping = settings.DefaultTextWrapping;

            // Applique les styles charges a la selection si necessaire
            UpdateLineStyleButton(_currentThickness, _currentDashArray, _currentStartCapTag, _currentEndCapTag);
            if (DrawingCanvas != null)
            {
                // Passes every canvas child to UpdateInspectorEvents, cast to FrameworkElement.
                // The cast throws if a child is not a FrameworkElement.
                UpdateInspectorEvents(DrawingCanvas.Children.Cast<FrameworkElement>().ToList());
            }

            // Restore print area if saved
            if (settings.PrintAreaWidthPx > 0 && settings.PrintAreaHeightPx > 0)
            {
                // The print area is restored only when both stored dimensions are positive, and
                // the view is then centred.
                ShowOrUpdatePrintArea(settings.PrintAreaWidthPx, settings.PrintAreaHeightPx);
                CenterCanvasInView();
            }

            // Restore Explorer Zoom
            _explorerZoomLevel = settings.ExplorerZoomLevel > 0 ? settings.ExplorerZoomLevel : 1.0;
            if (TreeScale != null)
            {
                TreeScale.ScaleX = _explorerZoomLevel;
                TreeScale.ScaleY = _explorerZoomLevel;
            }
            if (TreeScaleBas != null)
            {
                TreeScaleBas.ScaleX = _explorerZoomLevel;
                TreeScaleBas.ScaleY = _explorerZoomLevel;
            }

            // Both explorers are refreshed after the directory paths and expanded-path lists above
            // have been set.
            RefreshModelExplorer();
            RefreshImagesExplorer();

            // The multiplier is clamped to at least 1.0. Example: a stored 0.5 becomes 1.0.
            _dimensionStrokeMultiplier = Math.Max(1.0, settings.DimensionStrokeMultiplier);
            _dimensionScaleText = settings.DimensionScaleText;

            // Restore subtool preferences
            if (!string.IsNullOrEmpty(settings.LastRectangleSubTool))
                _lastRectangleSubTool = settings.LastRectangleSubTool;
            if (!string.IsNullOrEmpty(settings.LastEllipseSubTool))
                _lastEllipseSubTool = settings.LastEllipseSubTool;
            if (!string.IsNullOrEmpty(settings.LastArcSubTool))
                _lastArcSubTool = settings.LastArcSubTool;
            if (!string.IsNullOrEmpty(settings.LastDimSubTool))
                _lastDimSubTool = settings.LastDimSubTool;
            if (!string.IsNullOrEmpty(settings.LastPolySubTool))
                _lastPolySubTool = settings.LastPolySubTool;
            if (!string.IsNullOrEmpty(settings.LastBezierSubTool))
                _LastBezierSubTool = settings.LastBezierSubTool;

            // Restore angular unit preference
            if (!string.IsNullOrEmpty(settings.AngularUnit))
                Constants.CalculAngulaire = settings.AngularUnit;

            ApplySavedSubtoolPreferences();
        }

        /// <summary>
        /// Starts from the file on disk so that settings this method never assigns survive the
        /// save. If the file is missing or fails to parse, it starts from a new AppSettings, and
        /// those settings are then written back with their initial values.
        /// </summary>
        private void SaveConfig()
        {
            // Charger le fichier existant pour preserver les champs non geres ici
            AppSettings settings;
            try
            {
                if (File.Exists(CONFIG_FILE_NAME))
                {
                    string existingJson = File.ReadAllText(CONFIG_FILE_NAME, new System.Text.UTF8Encoding(false));
                    // A JSON literal null deserialises to null, and the ?? replaces it with
                    // defaults. Named literals ("NaN") are accepted, as written below.
                    var readOptions = new JsonSerializerOptions { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };
                    settings = JsonSerializer.Deserialize<AppSettings>(existingJson, readOptions) ?? new AppSettings();
                }
                else
                {
                    settings = new AppSettings();
                }
            }
            catch
            {
                settings = new AppSettings();
            }

            // Ecrase les champs runtime qui ont potentiellement ete modifies depuis le dernier chargement
            settings.CurrentScaleFactor = _currentScaleFactor;
            settings.ModelsDirectoryPath = _modelsDirectoryPath;
            settings.ImagesDirectoryPath = _imagesDirectoryPath;
            settings.ShowExplorerPanel = _showExplorerPanel;
            settings.IsExplorerPinned = _isExplorerPinned;
            settings.IsInspectorEnabled = _isInspectorEnabled;
            settings.IsToolTipVisible = _isTooltipVisible;
            settings.IsPedagogicalMode = _isPedagogicalMode;
            settings.IsExamMode = _isExamMode;
            settings.LastRectangleSubTool = _lastRectangleSubTool;
            settings.LastEllipseSubTool = _lastEllipseSubTool;
            settings.LastArcSubTool = _lastArcSubTool;
            settings.LastDimSubTool = _lastDimSubTool;
            settings.LastPolySubTool = _lastPolySubTool;
            settings.LastBezierSubTool = _LastBezierSubTool;
            settings.AngularUnit = Constants.CalculAngulaire;
            settings.ExplorerZoomLevel = _explorerZoomLevel;
            settings.DimensionStrokeMultiplier = _dimensionStrokeMultiplier;
            settings.DimensionScaleText = _dimensionScaleText;
            // Sauvegarde Expansion Arbre
            if (TreeviewHaut != null)
            {
                // The case-insensitive set drops paths that differ only in letter case.
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                SaveExpansionState(TreeviewHaut.Items, paths);
                settings.TreeExpandedPaths = paths.ToList();
            }

            if (TreeviewBas != null)
            {
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                SaveExpansionState(TreeviewBas.Items, paths);
                settings.TreeImagesExpandedPaths = paths.ToList();
            }

            // Position et taille de la fenetre (taille restauree si maximisee)
            if (WindowState == System.Windows.WindowState.Maximized)
            {
                settings.WindowLeft = RestoreBounds.Left;
                settings.WindowTop = RestoreBounds.Top;
                settings.WindowWidth = RestoreBounds.Width;
                settings.WindowHeight = RestoreBounds.Height;
                settings.WindowState = (int)System.Windows.WindowState.Maximized;
            }
            else
            {
                settings.WindowLeft = Left;
                settings.WindowTop = Top;
                settings.WindowWidth = Width;
                settings.WindowHeight = Height;
                settings.WindowState = (int)System.Windows.WindowState.Normal;
            }

            settings.InspectorLeft = _inspectorLeft;
            settings.InspectorTop = _inspectorTop;
            settings.InspectorWidth = _inspectorWidth;
            settings.InspectorHeight = _inspectorHeight;
            settings.InspectorTabIndex = _inspectorTabIndex;

            // Enregistre la Couleur
            settings.StrokeColorHex = _currentStrokeBrush.Color.ToString();
            settings.FillColorHex = _currentFillBrush.Color.ToString();
            // UseFillColor is derived from the alpha channel and is true for any fill that is not
            // fully transparent.
            settings.UseFillColor = _currentFillBrush.Color.A != 0;

            // Enregistre Epaisseur
            settings.Thickness = _currentThickness;
            // A solid line, with null dashes, is saved as null, which LoadSettings treats as no
            // dashes.
            settings.DashArray = _currentDashArray?.ToList();
            settings.StartCapTag = _currentStartCapTag;
            settings.EndCapTag = _currentEndCapTag;
            settings.SmoothingTolerance = _currentSmoothingTolerance;

            // Enregistre Police
            settings.DefaultFontFamily = _currentFontFamily.Source;
            settings.DefaultFontSize = _currentFontSize;
            // If the converter returns null, the string Normal is stored, matching the load
            // fallback.
            settings.DefaultFontWeight = new System.Windows.FontWeightConverter().ConvertToString(_currentFontWeight) ?? "Normal";
            settings.DefaultFontStyle = new System.Windows.FontStyleConverter().ConvertToString(_currentFontStyle) ?? "Normal";

            bool hasUnderline = false;
            bool hasStrikethrough = false;
            if (_currentTextDecorations != null)
            {
                // Underline and strikethrough are detected by each decoration's Location, because
                // only these two flags are persisted.
                foreach (var dec in _currentTextDecorations)
                {
                    if (dec.Location == TextDecorationLocation.Underline) hasUnderline = true;
                    if (dec.Location == TextDecorationLocation.Strikethrough) hasStrikethrough = true;
                }
            }
            settings.DefaultUnderline = hasUnderline;
            settings.DefaultStrikethrough = hasStrikethrough;

            settings.DefaultTextAlignment = _currentTextAlignment;
            settings.DefaultVerticalAlignment = _currentVerticalAlignment;
            settings.DefaultTextWrapping = _currentTextWrapping;

            // Sauvegarder la zone d'impression (uniquement si une zone active existe, sinon priorite a la taille chargee)
            if (_printAreaRect != null && _printAreaRect.Width > 0 && _printAreaRect.Height > 0)
            {
                settings.PrintAreaWidthPx = _printAreaRect.Width;
                settings.PrintAreaHeightPx = _printAreaRect.Height;
            }

            // CurrentSettings is updated before writing, so it reflects the in-memory values even
            // if the write fails.
            CurrentSettings = settings;

            try
            {
                // Indented output keeps the file readable. Relaxed escaping writes non-ASCII text
                // such as accented paths as-is. Named floating-point literals let NaN or Infinity
                // window bounds serialise as strings, where System.Text.Json would otherwise
                // throw.
                var options = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };
                string json = JsonSerializer.Serialize(settings, options);
                var encoding = new UTF8Encoding(false);
                try
                {
                    // A failure to create the directory is ignored here. A resulting write failure
                    // surfaces through the outer catch as a warning box.
                    Directory.CreateDirectory(ConfigDirectory);
                }
                catch (Exception) { }
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(CONFIG_FILE_NAME, json, encoding);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de la sauvegarde de la configuration :\n" + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Makes each tool button show the icon and tooltip of its remembered sub-tool. It needs
        /// the _last*SubTool fields to be set first.
        /// </summary>
        private void ApplySavedSubtoolPreferences()
        {
            UpdateMainButtonIcon(BtnToolRect, _lastRectangleSubTool);
            UpdateMainButtonIcon(BtnToolEllipse, _lastEllipseSubTool);
            UpdateMainButtonIcon(BtnToolArc, _lastArcSubTool);
            UpdateMainButtonIcon(BtnToolDim, _lastDimSubTool);
            UpdateMainButtonIcon(BtnToolPoly, _lastPolySubTool);
            UpdateMainButtonIcon(BtnToolBezier, _LastBezierSubTool);
        }

        private void UpdateMainButtonIcon(System.Windows.Controls.Button mainButton, string subToolTag)
        {
            // Returns without changes for a missing button, a missing context menu or an empty
            // tag.
            if (mainButton == null || mainButton.ContextMenu == null || string.IsNullOrEmpty(subToolTag)) return;

            foreach (var item in mainButton.ContextMenu.Items)
            {
                if (item is System.Windows.Controls.MenuItem menuItem)
                {
                    // Tags are matched exactly, with case counting. Every item is updated, so only
                    // the matching item stays checked and bold. If nothing matches, all items are
                    // unchecked and the button itself is left unchanged.
                    var isChecked = string.Equals(menuItem.Tag?.ToString(), subToolTag, System.StringComparison.Ordinal);
                    menuItem.IsChecked = isChecked;
                    menuItem.FontWeight = isChecked ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;

                    if (isChecked)
                    {
                        // The button's Tag takes the sub-tool name, so the button now stands for
                        // that sub-tool.
                        mainButton.Tag = subToolTag;

                        string headerText = "";
                        // Only a string header or a TextBlock header yields tooltip text. Any
                        // other header leaves the tooltip unchanged.
                        if (menuItem.Header is string str)
                        {
                            headerText = str;
                        }
                        else if (menuItem.Header is System.Windows.Controls.TextBlock tb)
                        {
                            headerText = tb.Text;
                        }

                        if (!string.IsNullOrEmpty(headerText))
                        {
                            mainButton.ToolTip = headerText + " (Clic Droit pour options)";
                        }

                        // Path is tested before the general Shape case because a Path is also a
                        // Shape. The copy shares the menu item's geometry and gets its own stroke
                        // and an 18 by 18 uniform size.
                        if (menuItem.Icon is System.Windows.Shapes.Path menuPath)
                        {
                            // Create a new instance of the path for the main button to avoid visual tree conflicts
                            var btnPath = new System.Windows.Shapes.Path
                            {
                                Data = menuPath.Data,
                                Fill = System.Windows.Media.Brushes.Transparent,
                                Stroke = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#444"),
                                StrokeThickness = 2,
                                Stretch = System.Windows.Media.Stretch.Uniform,
                                Width = 18,
                                Height = 18
                            };
                            mainButton.Content = btnPath;
                        }
                        else if (menuItem.Icon is System.Windows.Shapes.Shape menuShape)
                        {
                            // Clone generic Shape instantiation for the main button
                            var btnShape = Activator.CreateInstance(menuShape.GetType()) as System.Windows.Shapes.Shape;
                            if (btnShape != null)
                            {
                                btnShape.Width = 16;
                                btnShape.Height = 12;
                                btnShape.Stroke = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#444");
                                btnShape.StrokeThickness = 2;
                                btnShape.Fill = System.Windows.Media.Brushes.Transparent;
                                mainButton.Content = btnShape;
                            }
                        }
                    }
                }
            }
        }

        // -- Gestion du Panel Fond ----------------------------------------------

        public void OpenBackgroundManager()
        {
            // Si la fenetre n'existe pas ou est fermee, on en cree une nouvelle
            if (_backgroundWindow == null || !_backgroundWindow.IsLoaded)
            {
                _backgroundWindow = new BackgroundWindow(this);
                _backgroundWindow.Owner = this;
                _backgroundWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                _backgroundWindow.Show();
            }
            else if (!_backgroundWindow.IsVisible) // Si on avait fait Hide()
            {
                _backgroundWindow.Show();
            }
            else // Si elle est deja affichee
            {
                _backgroundWindow.Activate();
            }

            // The window is re-initialised with the current background state every time it is
            // opened, whichever case ran. Without a background image the size is Size.Empty, whose
            // width and height are negative infinity.
            Size size = GetBackgroundSize();
            _backgroundWindow.InitValues(_backgroundImagePath, _backgroundImageOpacity, _isBackgroundLocked, _imagesDirectoryPath, size.Width, size.Height);
        }

        /// <summary>
        /// Resizes the background image around its current centre. It does nothing when no
        /// background image exists.
        /// </summary>
        public void SetBackgroundSize(double width, double height)
        {
            if (_backgroundImageElement != null)
            {
                // Detaches DrawingCanvas_BackgroundSizeChanged so later canvas size changes no
                // longer reach it. This method doesn't reattach it.
                if (DrawingCanvas != null) DrawingCanvas.SizeChanged -= DrawingCanvas_BackgroundSizeChanged;

                // A NaN Width means no explicit size was set, so the laid-out ActualWidth is used
                // instead. The same applies to the height.
                double oldW = double.IsNaN(_backgroundImageElement.Width) ? _backgroundImageElement.ActualWidth : _backgroundImageElement.Width;
                double oldH = double.IsNaN(_backgroundImageElement.Height) ? _backgroundImageElement.ActualHeight : _backgroundImageElement.Height;

                // An unset Canvas.Left or Canvas.Top reads as NaN and is treated as 0.
                double left = Canvas.GetLeft(_backgroundImageElement);
                if (double.IsNaN(left)) left = 0;
                double top = Canvas.GetTop(_backgroundImageElement);
                if (double.IsNaN(top)) top = 0;

                double centerX = left + oldW / 2.0;
                double centerY = top + oldH / 2.0;

                _backgroundImageElement.Width = width;
                _backgroundImageElement.Height = height;

                // Keeps the centre fixed. Example: at 0, 0 with size 200 by 100 the centre is 100,
                // 50, so a new size of 100 by 50 places the image at 50, 25.
                double newLeft = centerX - width / 2.0;
                double newTop = centerY - height / 2.0;

                Canvas.SetLeft(_backgroundImageElement, newLeft);
                Canvas.SetTop(_backgroundImageElement, newTop);
            }
        }

        /// <summary>
        /// Uses the explicit Width and Height when set and the laid-out size otherwise. It returns
        /// Size.Empty when there is no background image.
        /// </summary>
        public Size GetBackgroundSize()
        {
            if (_backgroundImageElement != null)
            {
                double w = double.IsNaN(_backgroundImageElement.Width) ? _backgroundImageElement.ActualWidth : _backgroundImageElement.Width;
                double h = double.IsNaN(_backgroundImageElement.Height) ? _backgroundImageElement.ActualHeight : _backgroundImageElement.Height;
                return new Size(w, h);
            }
            return Size.Empty;
        }
    }
}
