/*
 * Builds and drives the two folder trees of the side explorer: the upper tree holds drawing models
 * and the lower tree holds images. Every node carries its full path in Tag, and the handlers read
 * that path back to preview, open, create, delete or move entries. Selecting a node draws a
 * thumbnail into PreviewCanvas and stores the file path in PreviewCanvas.Tag, which the preview's
 * own drag handlers later read to drag the file out. Press and move handlers share a start point
 * where (-1,-1) means no drag is pending. Drop handlers move the dragged path into the folder
 * under the mouse and rebuild that tree, and the layout, zoom and settings handlers persist each
 * change with SaveConfig.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MiniVectorDraw
{
    public partial class MainWindow : Window
    {
        #region Arbre de l'explorateur

        // --- GESTION DE L'ÉTAT DE L'ARBRE ---

        /// <summary>
        /// Parcourt récursivement l'arbre et stocke les chemins des dossiers ouverts (IsExpanded) dans un Set.
        /// </summary>
        private void SaveExpansionState(ItemCollection items, HashSet<string> expandedPaths)
        {
            // Every node is visited, whether it is collapsed or not, so an open folder nested
            // under a closed one is still recorded. Only TreeViewItem entries are considered.
            foreach (object item in items)
            {
                if (item is TreeViewItem treeItem)
                {
                    if (treeItem.IsExpanded)
                    {
                        string path = treeItem.Tag as string;
                        // A node whose Tag is not a string records nothing, but the recursion
                        // below still descends into its children. The path is added exactly as
                        // stored in Tag, and the set absorbs duplicates.
                        if (path != null)
                        {
                            expandedPaths.Add(path);
                        }
                    }
                    // Récursion pour les sous-dossiers
                    SaveExpansionState(treeItem.Items, expandedPaths);
                }
            }
        }

        /// <summary>
        /// Rouvre les nœuds de l'arbre dont le chemin se trouve dans le Set "expandedPaths".
        /// </summary>
        private void RestoreExpansionState(ItemCollection items, HashSet<string> expandedPaths)
        {
            foreach (object item in items)
            {
                if (item is TreeViewItem treeItem)
                {
                    string candidatePath = treeItem.Tag as string;
                    if (candidatePath != null)
                    {
                        // Only the candidate is passed through NormalizePath here, so a node
                        // reopens only when the set holds that normalized form of its path. A node
                        // that is missing from the set is left as it is and is never collapsed.
                        string normalizedCandidate = NormalizePath(candidatePath);
                        if (expandedPaths.Contains(normalizedCandidate))
                        {
                            // Matching is by path rather than by object, so the state can be
                            // applied to any tree whose nodes carry the same paths, even if they
                            // are new TreeViewItem objects. Opening the parent before recursing
                            // lets its open descendants show under a visible parent.
                            treeItem.IsExpanded = true;
                        }
                    }

                    // Récursion pour les sous-dossiers
                    RestoreExpansionState(treeItem.Items, expandedPaths);
                }
            }
        }

        // --- GESTION DES ESTHÉTIQUE DES TREEVIEWITEMS ---
        /// <summary>
        /// Crée un TreeViewItem esthétique avec une icône vectorielle et un style moderne.
        /// </summary>
        private TreeViewItem CreateStyledItem(string path, bool isFolder)
        {
            // Tag holds the full path of the file or folder. Every handler in this class reads it
            // back to learn what a node stands for, so it must stay a string path.
            TreeViewItem item = new TreeViewItem { Tag = path };

            // Conteneur horizontal pour l'icône et le texte
            StackPanel panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 1, 0, 1)
            };

            // Configuration de l'Icône vectorielle moderne
            System.Windows.Shapes.Path icon = new System.Windows.Shapes.Path
            {
                Width = 16,
                Height = 14,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };

            // The geometry strings are parsed into the icon shape, and Stretch.Uniform fits them
            // inside the 16 by 14 box set above, whatever coordinates they use.
            if (isFolder)
            {
                // Icône de Dossier style vectoriel Microsoft
                icon.Data = Geometry.Parse("M2,4 A1,1 0 0 1 3,3 H9 L11,5 H21 A1,1 0 0 1 22,6 V18 A1,1 0 0 1 21,19 H3 A1,1 0 0 1 2,18 Z");
                icon.Fill = new SolidColorBrush(Color.FromRgb(255, 215, 0)); // Or/Jaune
                icon.Stroke = new SolidColorBrush(Color.FromRgb(210, 160, 0)); // Contour dorée
                icon.StrokeThickness = 1.0;
            }
            else
            {
                // Icône de Fichier par défaut
                icon.Data = Geometry.Parse("M4,2 H13 L19,8 V22 H4 Z M13,2 V8 H19");
                icon.StrokeThickness = 1.0;

                // Extension technique ou web
                if (path.EndsWith(".mvdx", StringComparison.OrdinalIgnoreCase))
                {
                    // The icon colours follow the extension, compared ignoring case, so "A.MVDX"
                    // gets the same blue icon as "a.mvdx". Any other extension falls through to
                    // white with a silver outline.
                    icon.Fill = new SolidColorBrush(Color.FromRgb(200, 230, 255)); // Bleu pâle
                    icon.Stroke = System.Windows.Media.Brushes.DeepSkyBlue;
                }
                else if (path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                {
                    icon.Fill = new SolidColorBrush(Color.FromRgb(255, 240, 220)); // Orange pâle
                    icon.Stroke = new SolidColorBrush(Color.FromRgb(255, 140, 0)); // Orange fort
                }
                else
                {
                    icon.Fill = System.Windows.Media.Brushes.White;
                    icon.Stroke = System.Windows.Media.Brushes.Silver;
                }
            }

            panel.Children.Add(icon);

            // Configuration du texte (Nom sans extension pour l'affichage propre)
            string fileName = isFolder
                ? new DirectoryInfo(path).Name
                : System.IO.Path.GetFileNameWithoutExtension(path);

            // Folders show their last path segment through DirectoryInfo.Name, and files show
            // their name without extension: "models\plan.mvdx" displays as "plan". The extension
            // is offered separately through the info button.
            TextBlock text = new TextBlock
            {
                Text = fileName,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13
            };

            if (isFolder)
            {
                text.FontWeight = FontWeights.SemiBold;
            }

            panel.Children.Add(text);

            // Affichage de l'extension et bouton info pour les fichiers
            if (!isFolder)
            {
                // The extension is lowercased here, so ".MVDX" is shown as ".mvdx". The label
                // starts collapsed, and only the info button reveals it.
                string extension = System.IO.Path.GetExtension(path).ToLower();

                TextBlock tbExt = new TextBlock
                {
                    Text = extension,
                    FontSize = 10,
                    Foreground = System.Windows.Media.Brushes.Gray,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(2, 0, 0, 2),
                    Visibility = Visibility.Collapsed
                };

                Button btnInfo = new Button
                {
                    Content = "i",
                    Width = 14,
                    Height = 14,
                    FontSize = 9,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    Background = System.Windows.Media.Brushes.LightGray,
                    BorderThickness = new Thickness(0),
                    Margin = new Thickness(5, 0, 0, 0),
                    Padding = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Afficher/Masquer l'extension"
                };

                // Template personnalisé pour le rendu circulaire net
                ControlTemplate circleTemplate = new ControlTemplate(typeof(Button));
                // The button template is built in code: a Border whose CornerRadius of 7 is half
                // the 14-pixel width and height, which makes it a circle, with a ContentPresenter
                // centring the "i".
                FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                borderFactory.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(7));
                // TemplateBinding ties the Border to the button's Background, so the click
                // handler's Background change recolours the circle. A fixed brush here would leave
                // the circle grey whatever the state.
                borderFactory.SetValue(System.Windows.Controls.Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));

                FrameworkElementFactory presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
                presenterFactory.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                presenterFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
                borderFactory.AppendChild(presenterFactory);

                circleTemplate.VisualTree = borderFactory;
                btnInfo.Template = circleTemplate;

                // Each click toggles the extension label and shows its state in the button colour:
                // deep sky blue while the extension is visible, light grey while it is hidden.
                btnInfo.Click += (s, e) =>
                {
                    tbExt.Visibility = tbExt.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                    btnInfo.Background = tbExt.Visibility == Visibility.Visible ? System.Windows.Media.Brushes.DeepSkyBlue : System.Windows.Media.Brushes.LightGray;
                    // Marks the routed Click as handled, so ordinary Click handlers higher up the
                    // node's tree skip it.
                    e.Handled = true;
                };

                panel.Children.Add(tbExt);
                panel.Children.Add(btnInfo);
            }

            // The panel holding the icon, the name and, for files, the extension and the button
            // becomes the header. The caller decides where the node is placed.
            item.Header = panel;
            return item;
        }

        #endregion

        #region Gestion de L'Explorateur & Actions de Fichiers

        /// <summary>
        /// Sets the explorer layout from two flags. Hidden wins over pinned, pinned gives the full
        /// panel, and unpinned leaves only the narrow strip.
        /// </summary>
        private void UpdateExplorerVisibility()
        {
            // While either named element is still null, the call does nothing.
            if (GridExplorer == null || CollapsedStrip == null) return;

            var mainGrid = GridExplorer.Parent as Grid;
            var parentGrid = mainGrid?.Parent as Grid;
            // The explorer column is taken as index 1 of the Grid two levels above GridExplorer,
            // so that Grid needs at least two columns. If either parent is not a Grid, the width
            // is left alone and only the visibilities change.
            var explorerCol = parentGrid?.ColumnDefinitions[1];

            // A closed panel collapses the column to zero and hides both the panel and the strip,
            // so nothing in the column remains to reopen it. The settings dialog's ShowExplorer
            // value can turn it back on.
            if (!_showExplorerPanel)
            {
                // Totalement masqué (Paramètres ou Bouton Fermer)
                if (explorerCol != null) explorerCol.Width = new GridLength(0);
                GridExplorer.Visibility = Visibility.Collapsed;
                CollapsedStrip.Visibility = Visibility.Collapsed;
                return;
            }

            if (_isExplorerPinned)
            {
                if (explorerCol != null) explorerCol.Width = new GridLength(250);
                GridExplorer.Visibility = Visibility.Visible;
                CollapsedStrip.Visibility = Visibility.Collapsed;
                BtnPinExplorer.Content = "📌";
            }
            else
            {
                // Unpinned keeps a 28-pixel column for the collapsed strip, against 250 pixels
                // when pinned. The pin button's glyph shows the current mode.
                if (explorerCol != null) explorerCol.Width = new GridLength(28);
                GridExplorer.Visibility = Visibility.Collapsed;
                CollapsedStrip.Visibility = Visibility.Visible;
                BtnPinExplorer.Content = "➖";
            }
        }

        /// <summary>
        /// Clic sur le bouton 'X' : Ferme complètement le panneau.
        /// </summary>
        private void BtnCloseExplorer_Click(object sender, RoutedEventArgs e)
        {
            // Hides the panel entirely rather than unpinning it, and saves the choice at once
            // through SaveConfig.
            _showExplorerPanel = false;
            UpdateExplorerVisibility();
            SaveConfig();
        }

        /// <summary>
        /// Clic sur la punaise : Épingle ou Désépingle le panneau.
        /// </summary>
        private void BtnPinExplorer_Click(object sender, RoutedEventArgs e)
        {
            // Flips between the full panel and the strip, and each toggle is saved immediately.
            _isExplorerPinned = !_isExplorerPinned;
            UpdateExplorerVisibility();
            SaveConfig();
        }

        /// <summary>
        /// Clic sur le bouton dans la barre étroite : Épingle pour déplier le panneau.
        /// </summary>
        private void BtnUncollapse_Click(object sender, RoutedEventArgs e)
        {
            // Sets pinned to true rather than toggling it, so the strip button always expands the
            // panel, even if it is pressed twice.
            _isExplorerPinned = true;
            UpdateExplorerVisibility();
            SaveConfig();
        }

        private void BtnExplorerZoomIn_Click(object sender, RoutedEventArgs e)
        {
            ApplyExplorerZoom(0.2);
        }

        private void BtnExplorerZoomOut_Click(object sender, RoutedEventArgs e)
        {
            ApplyExplorerZoom(-0.2);
        }

        /// <summary>
        /// Adds the step, then clamps the result to the range 0.6 to 3.0. At 2.9, zooming in gives
        /// 3.1, which is held at 3.0. At 0.7, zooming out gives 0.5, which is held at 0.6. Repeated
        /// 0.2 steps are floating-point sums, so the levels may drift slightly from exact tenths.
        /// </summary>
        private void ApplyExplorerZoom(double delta)
        {
            _explorerZoomLevel = Math.Clamp(_explorerZoomLevel + delta, 0.6, 3.0);

            // Both trees get the same level so they always share one zoom. Each transform is
            // skipped while it is null, but the level is still saved.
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

            SaveConfig();
        }



        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives the current values to fill in its fields. If ShowDialog does not
            // return true, nothing below runs and every field keeps its value.
            SettingsWindow win = new SettingsWindow(_modelsDirectoryPath, _imagesDirectoryPath, _showExplorerPanel, _isInspectorEnabled, _isTooltipVisible, Constants.CalculAngulaire, _isPedagogicalMode, _isExamMode);
            win.Owner = this;

            if (win.ShowDialog() == true)
            {
                _modelsDirectoryPath = win.SelectedPathModels;
                _imagesDirectoryPath = win.SelectedPathImages;
                _showExplorerPanel = win.ShowExplorer;
                _isInspectorEnabled = win.EnableInspector;
                _isTooltipVisible = win.ToolTipVisible;
                _isPedagogicalMode = win.IsPedagogicalMode;
                _isExamMode = win.IsExamMode;

                // The tooltip flag is pushed to the action hints first. Then the configuration is
                // saved before the trees are rebuilt, so the new values are persisted even if a
                // refresh throws afterwards.
                ToolTips.IsDebugModeEnabled = ToolTips.IsInfoModeEnabled = _isTooltipVisible;
                SaveConfig();

                // Rebuilding both trees picks up any change to the model and image folders.
                // UpdateExplorerVisibility then applies the new show-explorer choice.
                RefreshModelExplorer();
                RefreshImagesExplorer();
                UpdateExplorerVisibility();

                // Mettre à jour la vue de travail avec les nouveaux paramètres
                if (DrawingCanvas != null)
                {
                    // Reapplies the inspector settings to every element on the drawing canvas. The
                    // Cast requires each child of DrawingCanvas to be a FrameworkElement.
                    UpdateInspectorEvents(DrawingCanvas.Children.Cast<FrameworkElement>().ToList());
                }
                if (_selectedElement != null)
                {
                    // Selecting the current element again shows it under the new settings.
                    SelectElement(_selectedElement);
                }
            }
        }



        private void BtnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            // The new folder goes inside the selected folder, beside the selected file, or in the
            // models root when nothing is selected. For example, a selected "models\a.mvdx" makes
            // "models" the target.
            string targetFolder = _modelsDirectoryPath;
            if (TreeviewHaut.SelectedItem is TreeViewItem selectedItem && selectedItem.Tag is string selectedPath)
            {
                targetFolder = Directory.Exists(selectedPath) ? selectedPath : Path.GetDirectoryName(selectedPath) ?? _modelsDirectoryPath;
            }

            string folderName = SimpleInputDialog.ShowDialog("Nom du dossier :", "Nouveau Dossier");
            // Empty or whitespace-only input creates nothing.
            if (string.IsNullOrWhiteSpace(folderName)) return;

            try
            {
                // CreateDirectory does not fail when the folder already exists, so a duplicate
                // name leaves the tree as it was. An invalid name or missing rights ends in the
                // catch and is reported in a message box.
                Directory.CreateDirectory(Path.Combine(targetFolder, folderName));
                RefreshModelExplorer();
            }
            catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message); }
        }

        /// <summary>
        /// Asks for one line of text through InputBoxWindow; returns the answer on OK and null on
        /// cancel.
        /// </summary>
        public static class SimpleInputDialog
        {
            public static string? ShowDialog(string prompt, string title)
            {
                var dlg = new InputBoxWindow(prompt, title)
                {
                    Owner = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault()
                };
                return dlg.ShowDialog() == true ? dlg.ResponseText : null;
            }
        }

        private void BtnDeleteFile_Click(object sender, RoutedEventArgs e)
        {
            // Acts only on the upper models tree. Without a selected node carrying a string path,
            // nothing happens.
            if (!(TreeviewHaut.SelectedItem is TreeViewItem selectedItem) || !(selectedItem.Tag is string path)) return;

            try
            {
                // A file is removed only after a Yes answer, and the tree is rebuilt only when
                // something was actually deleted.
                if (File.Exists(path))
                {
                    if (MessageBox.Show($"Supprimer '{Path.GetFileName(path)}' ?", "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        File.Delete(path);
                        RefreshModelExplorer();
                    }
                }
                else if (Directory.Exists(path))
                {
                    // A folder is offered for deletion only when it holds no files or subfolders.
                    // A non-empty folder is left in place without any message.
                    if (Directory.GetFileSystemEntries(path).Length == 0)
                    {
                        if (MessageBox.Show($"Supprimer '{new DirectoryInfo(path).Name}' ?", "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            Directory.Delete(path);
                            RefreshModelExplorer();
                        }
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message); }
        }

        #endregion



        #region Interactions (TreeView, Prévisualisation & Drag and Drop)

        // --- ALIMENTATION DES MINIATURES ---

        /// <summary>
        /// Met à jour le canevas miniature (PreviewCanvas) lorsque l'on clique sur un fichier pertinent.
        /// </summary>
        private void TreeviewHaut_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Nettoyer et réinitialiser le canevas
            PreviewCanvas.Children.Clear();
            // Resets the preview to an empty 100 by 100 canvas with no path in Tag. Selecting a
            // folder or a missing file therefore leaves nothing to drag out of the preview.
            PreviewCanvas.Width = 100;
            PreviewCanvas.Height = 100;
            PreviewCanvas.Tag = null;

            if (TreeviewHaut.SelectedItem is TreeViewItem selectedItem && selectedItem.Tag is string path && File.Exists(path))
            {
                try
                {
                    // On mémorise le chemin du fichier dans le Tag pour supporter l'export par Drag & Drop OLE
                    PreviewCanvas.Tag = path;

                    // The path is stored in Tag before loading. The file therefore stays draggable
                    // from the preview even when it yields no elements or throws while parsing and
                    // the canvas stays empty.
                    List<FrameworkElement> elements = new List<FrameworkElement>();
                    Rect bounds;

                    // Chargement selon le type de fichier
                    if (path.EndsWith(".mvdx", StringComparison.OrdinalIgnoreCase))
                    {
                        // These extension tests ignore case, as the tree does. A path matching neither
                        // keeps the empty list and returns at the count check below. The loader's
                        // out value is discarded.
                        elements = MvdxService.Load(path, out _);
                    }
                    else if (path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                    {
                        elements = SvgService.LoadFromSvg(path);
                    }

                    if (elements.Count == 0) return;

                    // Calculer les limites réelles du plan vectoriel
                    bounds = CalculateElementsBounds(elements);
                    // A box with no width or no height leaves the canvas at its reset size of 100
                    // by 100.
                    if (bounds.Width <= 0 || bounds.Height <= 0) return;

                    // Ajuster dynamiquement les dimensions du canevas de prévisualisation
                    PreviewCanvas.Width = bounds.Width + 20;
                    // The canvas grows to the drawing size plus 10 pixels on each side, and the
                    // container is shifted so the drawing's top-left corner lands at (10,10). For
                    // example, bounds at X 100, Y 50, sized 300 by 200, give a 320 by 220 canvas
                    // and a shift of (-90,-40).
                    PreviewCanvas.Height = bounds.Height + 20;

                    // Conteneur local pour le décalage d'origine
                    Canvas offsetContainer = new Canvas();
                    // Grouping the elements in one container lets a single transform move them all
                    // while they keep their own coordinates.
                    foreach (FrameworkElement element in elements)
                        offsetContainer.Children.Add(element);

                    offsetContainer.RenderTransform = new TranslateTransform(-bounds.X + 10, -bounds.Y + 10);
                    PreviewCanvas.Children.Add(offsetContainer);
                }
                catch
                {
                    // Erreur silencieuse en cas de fichier malformé
                }
            }
        }

        // --- DRAG & DROP INTERNE (DÉPLACER) ---

        private void TreeviewHaut_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked visual to a TreeViewItem. A press on empty tree space
            // records the (-1,-1) sentinel, so the following move starts no drag.
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            while (originalSource != null && !(originalSource is TreeViewItem))
                originalSource = VisualTreeHelper.GetParent(originalSource);

            // The position is taken relative to the window through GetPosition(null), the same
            // reference used in MouseMove, so the difference measures real mouse travel.
            if (originalSource is TreeViewItem)
                _startDragPoint = e.GetPosition(null);
            else
                _startDragPoint = new Point(-1, -1);
        }

        private void TreeviewHaut_MouseMove(object sender, MouseEventArgs e)
        {
            // The sentinel means the press was not on a node, or a drag has already run since that
            // press.
            if (_startDragPoint.X == -1 && _startDragPoint.Y == -1) return;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Vector diff = _startDragPoint - e.GetPosition(null);
                // A drag starts only once the movement exceeds the system drag threshold on either
                // axis, so plain clicks still just select.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // The payload is the selected node's path, checked again on disk, so an entry
                    // that has disappeared starts nothing.
                    if (TreeviewHaut.SelectedItem is TreeViewItem selectedItem && selectedItem.Tag is string path &&
                       (File.Exists(path) || Directory.Exists(path)))
                    {
                        // Prépare l'objet de données pour le déplacement interne
                        System.Windows.DataObject dragPayload = new System.Windows.DataObject(DataFormats.FileDrop, new string[] { path });

                        // DoDragDrop returns only after the drop ends. The start point is then
                        // reset, so dragging again needs a new press. The announced effect is
                        // Copy, while TreeviewHaut_Drop moves the entry on disk.
                        _ = DragDrop.DoDragDrop(TreeviewHaut, dragPayload, System.Windows.DragDropEffects.Copy);
                        _startDragPoint = new Point(-1, -1);
                    }
                }
            }
        }

        private void TreeviewHaut_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first path is used, so a drop of several items moves just one.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length == 0) return;

                string sourcePath = files[0];

                // Déterminer le dossier cible selon le nœud sous la souris
                TreeViewItem? targetItem = GetNearestContainer(e.OriginalSource as UIElement);
                // The target follows the node under the mouse. A folder node receives the item, a
                // file node sends it to that file's folder, and empty space sends it to the models
                // root.
                string targetFolder = _modelsDirectoryPath;

                if (targetItem?.Tag is string targetPath)
                {
                    targetFolder = Directory.Exists(targetPath) ? targetPath : Path.GetDirectoryName(targetPath) ?? _modelsDirectoryPath;
                }

                try
                {
                    // The destination keeps the source name. Dropping an entry on the folder it
                    // already sits in gives an equal path, so nothing happens: "models\a\x.mvdx"
                    // dropped on folder "a" stays put.
                    string destinationPath = Path.Combine(targetFolder, Path.GetFileName(sourcePath));
                    if (sourcePath != destinationPath)
                    {
                        // A folder is moved only when the destination does not start with its own
                        // path. For example, dragging "models\a" onto "models\a\b" gives
                        // "models\a\b\a", which is skipped. File.Move fails if a file with the
                        // same name already exists at the target, and the catch reports it.
                        if (File.Exists(sourcePath)) File.Move(sourcePath, destinationPath);
                        else if (Directory.Exists(sourcePath) && !destinationPath.StartsWith(sourcePath))
                            Directory.Move(sourcePath, destinationPath);

                        // The tree is rebuilt even when the folder branch skipped the move.
                        RefreshModelExplorer();
                    }
                }
                catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message); }
            }
        }

        private void TreeviewHaut_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click opens only existing files, replacing the drawing as Open does. Folders
            // just expand or collapse as usual.
            if (TreeviewHaut.SelectedItem is TreeViewItem selectedItem && selectedItem.Tag is string path && File.Exists(path) && CheckForUnsavedChanges())
            {
                ClearCanvas();
                LoadFileDispatcher(path);
                UpdateWindowTitle(Path.GetFileName(path));
            }
        }

        /// <summary>
        /// Uses the same reset as the models preview. Then only the listed raster extensions,
        /// compared after lowercasing, get a thumbnail. Other files leave an empty canvas with no
        /// path to drag.
        /// </summary>
        private void TreeviewBas_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Nettoyer et réinitialiser le canevas
            PreviewCanvas.Children.Clear();
            PreviewCanvas.Width = 100;
            PreviewCanvas.Height = 100;
            PreviewCanvas.Tag = null;

            if (TreeviewBas.SelectedItem is TreeViewItem selectedItem && selectedItem.Tag is string path && File.Exists(path))
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext != ".png" && ext != ".jpg" && ext != ".bmp" && ext != ".gif" && ext != ".tif" && ext != ".jpeg" && ext != ".tiff") return;

                try
                {
                    // The file is read fully into memory and decoded with OnLoad, so decoding
                    // finishes inside EndInit. The stream can then be disposed at once, and the
                    // image file is not held open by the bitmap.
                    byte[] bytes = File.ReadAllBytes(path);
                    BitmapImage bitmap = new BitmapImage();
                    using (MemoryStream stream = new MemoryStream(bytes))
                    {
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                    }
                    // Freezing makes the bitmap read-only and shareable.
                    if (bitmap.CanFreeze) bitmap.Freeze();

                    // Tag is set only after a successful decode with a positive size, so an image
                    // that cannot be decoded cannot be dragged from the preview.
                    if (bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0) return;

                    PreviewCanvas.Tag = path;

                    double imgWidth = bitmap.PixelWidth;
                    double imgHeight = bitmap.PixelHeight;

                    // On calcule un facteur de scale max de 1.0 (on ne zoome JAMAIS en haute rés au-delà de 100%)
                    double scale = Math.Min(1.0, Math.Min(200.0 / imgWidth, 200.0 / imgHeight));
                    // The scale fits the image in 200 by 200 without ever enlarging it. An 800 by
                    // 400 image gives min(0.25, 0.5) = 0.25, so it is drawn at 200 by 100 in a 220
                    // by 120 canvas. A 50 by 30 image keeps scale 1 and gets a 70 by 50 canvas.
                    // The Max keeps at least one pixel on each side.
                    double scaledWidth = Math.Max(1, imgWidth * scale);
                    double scaledHeight = Math.Max(1, imgHeight * scale);

                    PreviewCanvas.Width = scaledWidth + 20;
                    PreviewCanvas.Height = scaledHeight + 20;

                    // The image ignores hit testing, so presses reach the canvas handlers that
                    // start the preview drag. HighQuality scaling smooths the reduced thumbnail.
                    var img = new System.Windows.Controls.Image
                    {
                        Source = bitmap,
                        Width = scaledWidth,
                        Height = scaledHeight,
                        Stretch = Stretch.Fill,
                        IsHitTestVisible = false
                    };

                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

                    var offsetContainer = new Canvas();
                    // On décale à l'intérieur avec une marge de 10px
                    Canvas.SetLeft(img, 10);
                    Canvas.SetTop(img, 10);
                    offsetContainer.Children.Add(img);

                    PreviewCanvas.Children.Add(offsetContainer);
                }
                catch
                {
                    // Silencieux si illisible
                }
            }
        }

        /// <summary>
        /// Uses the same node test as the upper tree and writes the shared _startDragPoint, so a
        /// press in either tree replaces any drag pending from the other.
        /// </summary>
        private void TreeviewBas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            while (originalSource != null && !(originalSource is TreeViewItem))
                originalSource = VisualTreeHelper.GetParent(originalSource);

            if (originalSource is TreeViewItem)
                _startDragPoint = e.GetPosition(null);
            else
                _startDragPoint = new Point(-1, -1);
        }

        private void TreeviewBas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_startDragPoint.X == -1 && _startDragPoint.Y == -1) return;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Vector diff = _startDragPoint - e.GetPosition(null);
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    if (TreeviewBas.SelectedItem is TreeViewItem selectedItem && selectedItem.Tag is string path &&
                       (File.Exists(path) || Directory.Exists(path)))
                    {
                        // Prépare l'objet de données pour le déplacement interne
                        System.Windows.DataObject dragPayload = new System.Windows.DataObject(DataFormats.FileDrop, new string[] { path });

                        _ = DragDrop.DoDragDrop(TreeviewHaut, dragPayload, System.Windows.DragDropEffects.Copy);
                        _startDragPoint = new Point(-1, -1);
                    }
                }
            }
        }

        private void TreeviewBas_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length == 0) return;

                string sourcePath = files[0];

                // Déterminer le dossier cible selon le nœud sous la souris
                TreeViewItem? targetItem = GetNearestContainer(e.OriginalSource as UIElement);
                // Defaults to the images root when no node is under the mouse. A folder node
                // receives the item, and a file node sends it to that file's folder.
                string targetFolder = _imagesDirectoryPath;

                if (targetItem?.Tag is string targetPath)
                {
                    targetFolder = Directory.Exists(targetPath) ? targetPath : Path.GetDirectoryName(targetPath) ?? _modelsDirectoryPath;
                }

                try
                {
                    string destinationPath = Path.Combine(targetFolder, Path.GetFileName(sourcePath));
                    if (sourcePath != destinationPath)
                    {
                        if (File.Exists(sourcePath)) File.Move(sourcePath, destinationPath);
                        else if (Directory.Exists(sourcePath) && !destinationPath.StartsWith(sourcePath))
                            Directory.Move(sourcePath, destinationPath);

                        // Only the images tree is rebuilt after a drop here.
                        RefreshImagesExplorer();
                    }
                }
                catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message); }
            }
        }

        // --- DRAG & DROP VERS LA VUE DE TRAVAIL (PreviewCanvas) ---

        private void PreviewCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press arms a preview drag only when Tag holds an existing file. Otherwise the
            // sentinel makes MouseMove return at once.
            if (PreviewCanvas.Tag is string path && File.Exists(path))
            {
                _previewDragStartPoint = e.GetPosition(null);
            }
            else
            {
                _previewDragStartPoint = new Point(-1, -1);
            }
        }

        private void PreviewCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_previewDragStartPoint.X == -1 && _previewDragStartPoint.Y == -1) return;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Vector diff = _previewDragStartPoint - e.GetPosition(null);
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    if (PreviewCanvas.Tag is string path && File.Exists(path))
                    {
                        System.Windows.DataObject finalDragPayload = new System.Windows.DataObject(DataFormats.FileDrop, new string[] { path });
                        // The preview hands out the file path as a FileDrop with the Copy effect,
                        // the same format the trees produce, so any target that handles FileDrop
                        // can accept it.
                        _ = DragDrop.DoDragDrop(PreviewCanvas, finalDragPayload, System.Windows.DragDropEffects.Copy);
                        _previewDragStartPoint = new Point(-1, -1);
                    }
                }
            }
        }

        /// <summary>
        /// Remonte l'arbre visuel jusqu'au TreeViewItem le plus proche.
        /// </summary>
        private TreeViewItem GetNearestContainer(UIElement element)
        {
            // Returns the first TreeViewItem found from the element upward. A parent that is not a
            // UIElement ends the walk with null, which the drop handlers treat as the root folder.
            while (element != null)
            {
                if (element is TreeViewItem container)
                    return container;

                element = VisualTreeHelper.GetParent(element) as UIElement;
            }
            return null;
        }
        #endregion
    }
}
