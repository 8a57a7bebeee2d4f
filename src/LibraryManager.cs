/*
 * Manages a library panel that lists drawing files under one root folder, previews the selected
 * one, and sets the panel's layout column for hidden, pinned or collapsed-strip modes. The window
 * passes in its controls once; Init then stores the root path and flags, builds the tree and
 * applies the layout. RefreshModelExplorer rebuilds the tree from disk whenever folders or files
 * change, and keeps expanded folders open by matching their full paths. UpdatePreview loads the
 * selected file's elements and scales and centres them on the preview canvas. Folder creation and
 * deletion act on the selected item, then refresh the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiniVectorDraw
{
    public class LibraryManager
    {
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Root of the tree; while it is empty or names a missing folder, RefreshModelExplorer
        /// leaves the tree empty.
        /// </summary>
        public string ModelsDirectoryPath { get; set; } = "";
        /// <summary>
        /// Together with IsExplorerPinned this selects one of three layouts in
        /// UpdateExplorerVisibility; the pin flag only matters while the panel is shown.
        /// </summary>
        public bool ShowExplorerPanel { get; set; } = true;
        public bool IsExplorerPinned { get; set; } = true;
        private readonly TreeView? _treeView;
        private readonly Canvas? _previewCanvas;
        private readonly ScaleTransform? _treeScale;
        private readonly Grid _gridExplorer;
        private readonly System.Windows.FrameworkElement _collapsedStrip;
        private readonly Button _btnPin;
        /// <summary>
        /// Layout column whose width UpdateExplorerVisibility sets to 0, 250 or 28 to hide, pin or
        /// collapse the panel.
        /// </summary>
        private readonly System.Windows.Controls.ColumnDefinition _colDef;
        /// <summary>
        /// Current tree zoom factor, starting at 1.0 and kept between 0.6 and 3.0 by ApplyZoom.
        /// </summary>
        private double _explorerZoomLevel = 1.0;

        public LibraryManager(
            MainWindow window,
            TreeView? treeView,
            Canvas? previewCanvas,
            ScaleTransform? treeScale,
            Grid gridExplorer,
            System.Windows.FrameworkElement collapsedStrip,
            Button btnPin,
            System.Windows.Controls.ColumnDefinition colDef)
        {
            _mainWindow = window;
            _treeView = treeView;
            _previewCanvas = previewCanvas;
            _treeScale = treeScale;
            _gridExplorer = gridExplorer;
            _collapsedStrip = collapsedStrip;
            _btnPin = btnPin;
            _colDef = colDef;
        }

        /// <summary>
        /// The constructor only stores controls, so the tree stays empty and the column keeps its
        /// initial width until this is called.
        /// </summary>
        public void Init(string path, bool show, bool pinned)
        {
            ModelsDirectoryPath = path;
            ShowExplorerPanel = show;
            IsExplorerPinned = pinned;

            RefreshModelExplorer();
            UpdateExplorerVisibility();
        }

        /// <summary>
        /// While ShowExplorerPanel is false the flag still flips but the panel stays hidden, so the
        /// new pin state appears the next time the panel is shown.
        /// </summary>
        public void TogglePin()
        {
            IsExplorerPinned = !IsExplorerPinned;
            UpdateExplorerVisibility();
        }

        public void CloseExplorer()
        {
            ShowExplorerPanel = false;
            UpdateExplorerVisibility();
        }

        /// <summary>
        /// Reopening always pins the panel, so it comes back at full width and never as the
        /// collapsed strip.
        /// </summary>
        public void OpenExplorer()
        {
            ShowExplorerPanel = true;
            IsExplorerPinned = true;
            UpdateExplorerVisibility();
        }

        public void UpdateExplorerVisibility()
        {
            if (!ShowExplorerPanel)
            {
                if (_colDef != null) _colDef.Width = new System.Windows.GridLength(0);
                _gridExplorer.Visibility = System.Windows.Visibility.Collapsed;
                _collapsedStrip.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                if (IsExplorerPinned)
                {
                    if (_colDef != null) _colDef.Width = new System.Windows.GridLength(250);
                    _gridExplorer.Visibility = System.Windows.Visibility.Visible;
                    _collapsedStrip.Visibility = System.Windows.Visibility.Collapsed;
                    _btnPin.Content = "📌";
                }
                else
                {
                    if (_colDef != null) _colDef.Width = new System.Windows.GridLength(28);
                    _gridExplorer.Visibility = System.Windows.Visibility.Collapsed;
                    _collapsedStrip.Visibility = System.Windows.Visibility.Visible;
                    _btnPin.Content = "➖"; // Displaying a horizontal line implies unpinned
                }
            }
        }


         /// <summary>
         /// Zoom changes by steps and is clamped, e.g. 1.0 + 0.25 gives 1.25, while 2.9 + 0.25
         /// stops at 3.0; both axes get the same factor so the tree keeps its proportions.
         /// </summary>
         public void ApplyZoom(double delta)
         {
             _explorerZoomLevel = Math.Clamp(_explorerZoomLevel + delta, 0.6, 3.0);
             if (_treeScale != null)
             {
                 _treeScale.ScaleX = _explorerZoomLevel;
                 _treeScale.ScaleY = _explorerZoomLevel;
             }
         }
         
        /// <summary>
        /// Rebuilds the whole tree from disk; saved drawings and SVG files appear, all other files
        /// are left out.
        /// </summary>
        public void RefreshModelExplorer()
        {
            if (_treeView == null) return;

            var expandedStates = new HashSet<string>();
            // Expanded paths must be collected before the items are cleared, because the new items
            // are created collapsed and are re-expanded by matching the same full paths.
            SaveExpansionState(_treeView.Items, expandedStates);

            _treeView.Items.Clear();
            if (!Directory.Exists(ModelsDirectoryPath)) return;

            // The root item is always expanded and its Tag holds the root path, like every other
            // item, so selection, deletion and expansion all work from Tag paths.
            var rootItem = new TreeViewItem { Header = new TextBlock { Text = "📁 " + new DirectoryInfo(ModelsDirectoryPath).Name, FontWeight = FontWeights.Bold }, Tag = ModelsDirectoryPath, IsExpanded = true };
            LoadDirectory(rootItem, ModelsDirectoryPath);
            _treeView.Items.Add(rootItem);

            // Folders that were deleted or renamed no longer match a saved path and simply stay
            // collapsed.
            RestoreExpansionState(_treeView.Items, expandedStates);
        }

        /// <summary>
        /// Walks the whole folder depth recursively, listing subfolders before files at each level;
        /// any error, such as a folder that cannot be read, is swallowed, so that folder shows only
        /// the children added before the failure.
        /// </summary>
        private void LoadDirectory(TreeViewItem parent, string path)
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(path))
                {
                    var dirItem = CreateStyledItem(dir, true);
                    LoadDirectory(dirItem, dir);
                    parent.Items.Add(dirItem);
                }
                // Extensions are matched without regard to case, so "Plan.SVG" is listed; the tree
                // shows no other files.
                foreach (var file in Directory.GetFiles(path).Where(s => s.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".mvdx", StringComparison.OrdinalIgnoreCase)))
                {
                    var addedItem = CreateStyledItem(file, false);
                    parent.Items.Add(addedItem);
                }
            }
            catch { }
        }
        /// <summary>
        /// Builds an item whose Tag is the full path and whose header holds an icon, the name and,
        /// for files, a hidden extension label with a round button that toggles it.
        /// </summary>
        private TreeViewItem CreateStyledItem(string path, bool isFolder)
        {
            var item = new TreeViewItem { Tag = path };

            var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };

            var icon = new System.Windows.Shapes.Path
            {
                Width = 16,
                Height = 14,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };

            if (isFolder)
            {
                icon.Data = System.Windows.Media.Geometry.Parse("M2,4 A1,1 0 0 1 3,3 H9 L11,5 H21 A1,1 0 0 1 22,6 V18 A1,1 0 0 1 21,19 H3 A1,1 0 0 1 2,18 Z");
                icon.Fill = new SolidColorBrush(Color.FromRgb(255, 215, 0));
                icon.Stroke = new SolidColorBrush(Color.FromRgb(210, 160, 0));
                icon.StrokeThickness = 1;
            }
            else
            {
                icon.Data = System.Windows.Media.Geometry.Parse("M4,2 H13 L19,8 V22 H4 Z M13,2 V8 H19");
                icon.StrokeThickness = 1;

                // Saved drawings and SVG files get different icon colours so the two file types
                // can be told apart at a glance.
                if (path.EndsWith(".mvdx", StringComparison.OrdinalIgnoreCase))
                {
                    icon.Fill = new SolidColorBrush(Color.FromRgb(200, 230, 255));
                    icon.Stroke = Brushes.DeepSkyBlue;
                }
                else
                {
                    icon.Fill = new SolidColorBrush(Color.FromRgb(255, 240, 220));
                    icon.Stroke = new SolidColorBrush(Color.FromRgb(255, 140, 0));
                }
            }

            stack.Children.Add(icon);

            // Files are shown without their extension, so "logo.svg" and "logo.mvdx" both read
            // "logo" until the extension label is turned on.
            var displayName = isFolder ? new DirectoryInfo(path).Name : Path.GetFileNameWithoutExtension(path);
            var nameBlock = new TextBlock { Text = displayName, VerticalAlignment = VerticalAlignment.Center, FontSize = 13, FontWeight = isFolder ? FontWeights.SemiBold : FontWeights.Normal };
            stack.Children.Add(nameBlock);

            if (!isFolder)
            {
                // Lowercased for display, e.g. "Logo.SVG" shows ".svg".
                string ext = Path.GetExtension(path).ToLower();
                var tbExt = new TextBlock
                {
                    Text = ext,
                    FontSize = 10,
                    Foreground = Brushes.Gray,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(2, 0, 0, 2),
                    Visibility = Visibility.Collapsed // Hidden by default
                };

                var btnInfo = new Button
                {
                    Content = "i",
                    Width = 14,
                    Height = 14,
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    Background = Brushes.LightGray, // Gray when off
                    BorderThickness = new Thickness(0),
                    Margin = new Thickness(5, 0, 0, 0),
                    ToolTip = "Afficher/Masquer l'extension"
                };

                // Circular template
                var btnTemplate = new ControlTemplate(typeof(Button));
                var borderFactory = new FrameworkElementFactory(typeof(Border));
                borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
                borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
                var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
                presenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                presenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
                borderFactory.AppendChild(presenterFactory);
                btnTemplate.VisualTree = borderFactory;
                btnInfo.Template = btnTemplate;

                // Each item's label and button are captured by this handler, so toggling affects
                // only its own row; marking the event handled stops the Click routed event from
                // bubbling further.
                btnInfo.Click += (s, e) =>
                {
                    tbExt.Visibility = tbExt.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                    btnInfo.Background = tbExt.Visibility == Visibility.Visible ? Brushes.DeepSkyBlue : Brushes.LightGray;
                    e.Handled = true;
                };

                stack.Children.Add(tbExt);
                stack.Children.Add(btnInfo);
            }

            item.Header = stack;

            return item;
        }

        /// <summary>
        /// Records the Tag path of every expanded item at every depth, including items inside
        /// collapsed parents.
        /// </summary>
        private void SaveExpansionState(ItemCollection items, HashSet<string> expandedPaths)
        {
            foreach (var item in items)
            {
                if (item is TreeViewItem tvItem)
                {
                    if (tvItem.IsExpanded)
                    {
                        if (tvItem.Tag is string path) expandedPaths.Add(path);
                    }
                    SaveExpansionState(tvItem.Items, expandedPaths);
                }
            }
        }

        /// <summary>
        /// Expands each item whose path was recorded, walking all depths.
        /// </summary>
        private void RestoreExpansionState(ItemCollection items, HashSet<string> expandedPaths)
        {
            foreach (var item in items)
            {
                if (item is TreeViewItem tvItem)
                {
                    if (tvItem.Tag is string path && expandedPaths.Contains(path))
                    {
                        tvItem.IsExpanded = true;
                    }
                    RestoreExpansionState(tvItem.Items, expandedPaths);
                }
            }
        }

        /// <summary>
        /// Clears the canvas and, if the selected item names an existing file, loads its elements
        /// and fits them inside the canvas without cropping.
        /// </summary>
        public void UpdatePreview(object? selectedItem)
        {
            _previewCanvas.Children.Clear();

            // An explicit positive Width or Height wins, otherwise the rendered size is used, and
            // 100 is the last resort when the canvas has not been laid out yet.
            double width = double.IsNaN(_previewCanvas.Width) || _previewCanvas.Width <= 0 ? _previewCanvas.ActualWidth : _previewCanvas.Width;
            double height = double.IsNaN(_previewCanvas.Height) || _previewCanvas.Height <= 0 ? _previewCanvas.ActualHeight : _previewCanvas.Height;
            if (width <= 0) width = 100;
            if (height <= 0) height = 100;

            // The canvas Tag names the file being previewed and is null when nothing is shown,
            // including when the selection is a folder.
            _previewCanvas.Tag = null;

            if (selectedItem is TreeViewItem item && item.Tag is string path && File.Exists(path))
            {
                try
                {
                    _previewCanvas.Tag = path;
                    List<System.Windows.FrameworkElement> elements = new();


                    if (path.EndsWith(".mvdx", StringComparison.OrdinalIgnoreCase))
                    {
                        // The second result of Load is discarded; only the elements are drawn.
                        elements = MvdxService.Load(path, out _);
                    }
                    else if (path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                    {
                        elements = SvgService.LoadFromSvg(path);
                    }

                    if (elements.Count == 0) return;

                    var bounds = CalculateElementsBounds(elements);
                    // A zero width or height, such as a single dot or a perfectly horizontal line,
                    // cannot be scaled to fit, so the elements are placed unscaled at the canvas
                    // origin.
                    if (bounds.Width <= 0 || bounds.Height <= 0)
                    {
                        // Fallback for zero-size elements (like single dots)
                        var fallbackCanvas = new Canvas();
                        foreach (var el in elements) fallbackCanvas.Children.Add(el);
                        Canvas.SetLeft(fallbackCanvas, 0);
                        Canvas.SetTop(fallbackCanvas, 0);
                        _previewCanvas.Children.Add(fallbackCanvas);
                        return;
                    }

                    // Padding is taken from the available size but centring below uses the full
                    // size, leaving half of it, 8 pixels, on each side of the limiting axis.
                    double padding = 16;
                    double availableW = Math.Max(1, width - padding);
                    double availableH = Math.Max(1, height - padding);

                    // Contain: fit inside without cropping
                    double scale = Math.Min(availableW / bounds.Width, availableH / bounds.Height);
                    // Guards against division results that would make the drawing vanish or blow
                    // up; the fallback draws at actual size.
                    if (double.IsInfinity(scale) || double.IsNaN(scale) || scale <= 0) scale = 1;

                    // Hit testing is off so the preview elements do not take mouse input from the
                    // panel.
                    var innerCanvas = new Canvas { IsHitTestVisible = false };
                    foreach (var el in elements) innerCanvas.Children.Add(el);

                    // Centres the scaled bounds and cancels their scaled origin; e.g. canvas
                    // 200x150 and bounds at (10,20) sized 368x100 give scale min(184/368, 134/100)
                    // = 0.5, offsetX = (200-184)/2 - 5 = 3 and offsetY = (150-50)/2 - 10 = 40.
                    double offsetX = (width - bounds.Width * scale) / 2.0 - bounds.X * scale;
                    double offsetY = (height - bounds.Height * scale) / 2.0 - bounds.Y * scale;

                    // The group applies the scale first and then the translation, so the offsets
                    // above are in canvas pixels and are not scaled again.
                    var transform = new TransformGroup();
                    transform.Children.Add(new ScaleTransform(scale, scale));
                    transform.Children.Add(new TranslateTransform(offsetX, offsetY));
                    innerCanvas.RenderTransform = transform;
                    // A new canvas has no cache mode, so this always attaches a bitmap cache and
                    // the preview is redrawn from a cached image.
                    innerCanvas.CacheMode ??= new BitmapCache();

                    _previewCanvas.Children.Add(innerCanvas);
                }
                catch (Exception ex)
                {
                    _previewCanvas.Children.Clear();
                    _previewCanvas.Tag = null;
                    MessageBox.Show("Erreur : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the union of all element bounds, e.g. rectangles (0,0,10,10) and (20,5,10,10)
        /// give (0,0,30,15); an empty list gives a zero rectangle.
        /// </summary>
        private Rect CalculateElementsBounds(List<FrameworkElement> elements)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var el in elements)
            {
                // Each element is measured with unlimited space before its bounds are read, so
                // size values are computed even though the elements are not yet in the visual
                // tree.
                el.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                var bounds = ElementHelper.GetElementBounds(el);
                minX = Math.Min(minX, bounds.Left);
                minY = Math.Min(minY, bounds.Top);
                maxX = Math.Max(maxX, bounds.Right);
                maxY = Math.Max(maxY, bounds.Bottom);
            }
            if (minX == double.MaxValue) return new Rect(0, 0, 0, 0);
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// The new folder goes inside the selected folder, beside the selected file, or under the
        /// root when nothing is selected.
        /// </summary>
        public void CreateNewFolder()
        {
            string parentDir = ModelsDirectoryPath;
            if (_treeView.SelectedItem is TreeViewItem item && item.Tag is string path)
            {
                parentDir = Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? ModelsDirectoryPath;
            }

            string folderName = MainWindow.SimpleInputDialog.ShowDialog("Nom du dossier :", "Nouveau Dossier");
            // A cancelled or blank name creates nothing.
            if (string.IsNullOrWhiteSpace(folderName)) return;
            try
            {
                // An existing folder of that name is reused without error; other failures, such as
                // invalid characters, are shown in a message box.
                Directory.CreateDirectory(Path.Combine(parentDir, folderName));
                RefreshModelExplorer();
            }
            catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message); }
        }

        /// <summary>
        /// Files are deleted after confirmation; folders are deleted only when they hold no entries
        /// at all, and otherwise nothing happens and no message is shown.
        /// </summary>
        public void DeleteSelectedItem()
        {
            if (!(_treeView.SelectedItem is TreeViewItem item) || !(item.Tag is string path)) return;
            try
            {
                if (File.Exists(path))
                {
                    if (MessageBox.Show($"Supprimer '{Path.GetFileName(path)}' ?", "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        File.Delete(path);
                        RefreshModelExplorer();
                    }
                }
                else if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0)
                {
                    if (MessageBox.Show($"Supprimer '{new DirectoryInfo(path).Name}' ?", "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        Directory.Delete(path);
                        RefreshModelExplorer();
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message); }
        }
    }
}
