/*
 * Builds and refreshes the temporary preview for linear and angular dimensions, lets the user edit
 * a dimension's text, and applies scale and stroke settings. CreateTempDimensionVisual and
 * CreateTempAngularVisual each build a fixed six-child Canvas in _tempDimGroup, add it to
 * DrawingCanvas, then draw it once through the matching Update method, which hands the geometry to
 * DimensionHelper. EditDimensionText and ApplyStyleToDimension rely on that same child order: two
 * extension lines, the main line or arc, two arrows, then the label at index 5.
 * _dimensionStrokeMultiplier, _dimensionScaleText and _currentScaleFactor are shared settings read
 * here and saved through SaveConfig.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public partial class MainWindow
    {
        #region Visuels Temporaires de Cotation

        /// <summary>
        /// Cree visuel temporaire.
        /// </summary>
        /// <param name="start">Valeur start.</param>
        /// <param name="end">Valeur end.</param>
        /// <param name="Long">Valeur long.</param>
        private void CreateTempDimensionVisual(Point start, Point end, string Long = "")
        {
            // Replaces any previous preview reference; the string Tag marks the group's kind until
            // something else gives it a DimensionTag.
            _tempDimGroup = new Canvas
            {
                Tag = "CotationLinéaire"
            };
            // Child names below reuse this name's six-character suffix, so every part of one
            // dimension shares the same "_xxxxxx" ending.
            _tempDimGroup.Name = GenerateName("CotationLin");

            // Extension lines are drawn at half the main stroke width, scaled by the user
            // multiplier; for example a multiplier of 2 gives 1.0 here and 2.0 for the main line
            // and arrows.
            Line lineStart = new Line
            {
                Stroke = Brushes.Gray,
                StrokeThickness = 0.5 * _dimensionStrokeMultiplier
            };

            lineStart.Name = "CotationLinStart" + ExtractGuidPart(_tempDimGroup.Name);

            Line lineEnd = new Line
            {
                Stroke = Brushes.Gray,
                StrokeThickness = 0.5 * _dimensionStrokeMultiplier
            };

            lineEnd.Name = "CotationLinEnd" + ExtractGuidPart(_tempDimGroup.Name);

            Line lineRef = new Line
            {
                Stroke = Brushes.Black,
                StrokeThickness = 1 * _dimensionStrokeMultiplier
            };

            lineRef.Name = "CotationLinCote" + ExtractGuidPart(_tempDimGroup.Name);

            // Arrow head pointing along +X with its tip at the origin, 10 units long and 6 wide.
            PointCollection arrowPts = new PointCollection
            {
                new Point(0, 0),
                new Point(-10, -3),
                new Point(-10, 3)
            };

            Polygon arrowStart = new Polygon
            {
                Points = arrowPts,
                Fill = Brushes.Black,
                Stroke = Brushes.Black,
                StrokeThickness = 1 * _dimensionStrokeMultiplier
            };

            arrowStart.Name = "CotationLinCoteArrowStart" + ExtractGuidPart(_tempDimGroup.Name);

            Polygon arrowEnd = new Polygon
            {
                Points = arrowPts,
                Fill = Brushes.Black,
                Stroke = Brushes.Black,
                StrokeThickness = 1 * _dimensionStrokeMultiplier
            };

            arrowEnd.Name = "CotationLinCoteArrowEnd" + ExtractGuidPart(_tempDimGroup.Name);

            TextBlock textLabel = new TextBlock
            {
                Foreground = Brushes.Black,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Background = Brushes.White,
                Padding = new Thickness(2),
                IsHitTestVisible = false
            };
            textLabel.Name = "CotationLinValeur" + ExtractGuidPart(_tempDimGroup.Name);

            // The order of these Add calls defines the child indexes that ApplyStyleToDimension
            // and EditDimensionText read, so it must not change.
            _tempDimGroup.Children.Add(lineStart);
            _tempDimGroup.Children.Add(lineEnd);
            _tempDimGroup.Children.Add(lineRef);
            _tempDimGroup.Children.Add(arrowStart);
            _tempDimGroup.Children.Add(arrowEnd);
            _tempDimGroup.Children.Add(textLabel);

            // At this point every line is still at the origin, the arrow points peak at 0 and the
            // label has no Canvas.Left or Top (NaN, so it is skipped), so maxX and maxY stay 0 and
            // the size below falls back to the drawing canvas size.
            double maxX = 0;
            double maxY = 0;
            foreach (UIElement child in _tempDimGroup.Children)
            {
                if (child is Line line)
                {
                    maxX = Math.Max(maxX, Math.Max(line.X1, line.X2));
                    maxY = Math.Max(maxY, Math.Max(line.Y1, line.Y2));
                }
                else if (child is Polygon polygon)
                {
                    foreach (Point p in polygon.Points)
                    {
                        maxX = Math.Max(maxX, p.X);
                        maxY = Math.Max(maxY, p.Y);
                    }
                }
                else if (child is TextBlock text)
                {
                    double left = Canvas.GetLeft(text);
                    if (!double.IsNaN(left))
                        maxX = Math.Max(maxX, left + (text.ActualWidth > 0 ? text.ActualWidth : 50));

                    double top = Canvas.GetTop(text);
                    if (!double.IsNaN(top))
                        maxY = Math.Max(maxY, top + (text.ActualHeight > 0 ? text.ActualHeight : 20));
                }
            }

            // Takes the larger of the canvas size and the content extent plus a 20 margin, never
            // below 1; with an 800x600 canvas the group becomes 800x600, with a canvas not yet
            // measured it becomes 20x20.
            double requiredWidth = Math.Max(1, Math.Max(DrawingCanvas?.ActualWidth ?? 0, maxX + 20));
            double requiredHeight = Math.Max(1, Math.Max(DrawingCanvas?.ActualHeight ?? 0, maxY + 20));

            // Pinned at the canvas origin so child coordinates inside the group equal
            // drawing-canvas coordinates.
            Canvas.SetLeft(_tempDimGroup, 0);
            Canvas.SetTop(_tempDimGroup, 0);
            _tempDimGroup.Width = requiredWidth;
            _tempDimGroup.Height = requiredHeight;

            LogConstruction("Before Adding Dimension group (CreateTempDimensionVisual)", _tempDimGroup);
            DrawingCanvas.Children.Add(_tempDimGroup);
            LogConstruction("After Adding Dimension group (CreateTempDimensionVisual)", _tempDimGroup);

            // The end point doubles as the mouse position, so the first frame places the dimension
            // line through the second point until the mouse moves.
            UpdateDimensionVisuals(start, end, end, "");
        }

        /// <summary>
        /// Actualise visuels dimension.
        /// </summary>
        /// <param name="p1">Valeur p1.</param>
        /// <param name="p2">Valeur p2.</param>
        /// <param name="mousePos">Valeur mouse pos.</param>
        /// <param name="customText">Texte en cours.</param>
        private void UpdateDimensionVisuals(Point p1, Point p2, Point mousePos, string customText = "")
        {
            // Nothing to update when no preview has been created.
            if (_tempDimGroup == null)
            {
                return;
            }

            // The active tool name chooses projected measuring over measuring along the segment.
            bool isProj = _activeToolName == "DimProjected";
            DimensionHelper.UpdateLinear(_tempDimGroup, p1, p2, mousePos, isProj, _currentScaleFactor, customText, true);
        }

        /// <summary>
        /// Cree visuel angulaire temporaire.
        /// </summary>
        /// <param name="center">Valeur center.</param>
        /// <param name="start">Valeur start.</param>
        /// <param name="Long">Valeur long.</param>
        /// <param name="Indic">Valeur indic.</param>
        private void CreateTempAngularVisual(Point center, Point start, string Long = "", string Indic = "")
        {
            // Same six-child layout as the linear preview, with an arc Path in slot 2 instead of
            // the main line.
            _tempDimGroup = new Canvas
            {
                Tag = "CotationAngulaire"
            };
            _tempDimGroup.Name = GenerateName("CotationAng");

            Line lineStart = new Line
            {
                Stroke = Brushes.Gray,
                StrokeThickness = 0.5 * _dimensionStrokeMultiplier
            };

            lineStart.Name = "CotationAngStart" + ExtractGuidPart(_tempDimGroup.Name);

            Line lineEnd = new Line
            {
                Stroke = Brushes.Gray,
                StrokeThickness = 0.5 * _dimensionStrokeMultiplier
            };

            lineEnd.Name = "CotationAngEnd" + ExtractGuidPart(_tempDimGroup.Name);

            // Starts with an empty PathGeometry; DimensionHelper.UpdateAngular fills in the arc.
            Path arc = new Path
            {
                Stroke = Brushes.Black,
                StrokeThickness = 1 * _dimensionStrokeMultiplier,
                Data = new PathGeometry()
            };

            arc.Name = "CotationAngCote" + ExtractGuidPart(_tempDimGroup.Name);

            PointCollection arrowPts = new PointCollection
            {
                new Point(0, 0),
                new Point(-10, -3),
                new Point(-10, 3)
            };

            Polygon arrowStart = new Polygon
            {
                Points = arrowPts,
                Fill = Brushes.Black,
                Stroke = Brushes.Black,
                StrokeThickness = 1 * _dimensionStrokeMultiplier
            };

            arrowStart.Name = "CotationAngCoteArrowStart" + ExtractGuidPart(_tempDimGroup.Name);

            Polygon arrowEnd = new Polygon
            {
                Points = arrowPts,
                Fill = Brushes.Black,
                Stroke = Brushes.Black,
                StrokeThickness = 1 * _dimensionStrokeMultiplier
            };

            arrowEnd.Name = "CotationAngCoteArrowEnd" + ExtractGuidPart(_tempDimGroup.Name);

            TextBlock textLabel = new TextBlock
            {
                Foreground = Brushes.Black,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Background = Brushes.White,
                Padding = new Thickness(2),
                IsHitTestVisible = false
            };
            textLabel.Name = "CotationAngValeur" + ExtractGuidPart(_tempDimGroup.Name);

            _tempDimGroup.Children.Add(lineStart);
            _tempDimGroup.Children.Add(lineEnd);
            _tempDimGroup.Children.Add(arc);
            _tempDimGroup.Children.Add(arrowStart);
            _tempDimGroup.Children.Add(arrowEnd);
            _tempDimGroup.Children.Add(textLabel);

            // The label is not measured here, and the margin is 40 instead of 20.
            double maxX = 0;
            double maxY = 0;
            foreach (UIElement child in _tempDimGroup.Children)
            {
                if (child is Line line)
                {
                    maxX = Math.Max(maxX, Math.Max(line.X1, line.X2));
                    maxY = Math.Max(maxY, Math.Max(line.Y1, line.Y2));
                }
                else if (child is Polygon polygon)
                {
                    foreach (Point p in polygon.Points)
                    {
                        maxX = Math.Max(maxX, p.X);
                        maxY = Math.Max(maxY, p.Y);
                    }
                }
            }

            double requiredWidth = Math.Max(1, Math.Max(DrawingCanvas?.ActualWidth ?? 0, maxX + 40));
            double requiredHeight = Math.Max(1, Math.Max(DrawingCanvas?.ActualHeight ?? 0, maxY + 40));

            Canvas.SetLeft(_tempDimGroup, 0);
            Canvas.SetTop(_tempDimGroup, 0);
            _tempDimGroup.Width = requiredWidth;
            _tempDimGroup.Height = requiredHeight;

            LogConstruction("Before Adding Angular group (CreateTempAngularVisual)", _tempDimGroup);
            DrawingCanvas.Children.Add(_tempDimGroup);
            LogConstruction("After Adding Angular group (CreateTempAngularVisual)", _tempDimGroup);

            // The start reference also serves as the mouse position, so the opening arc has zero
            // sweep until the mouse moves.
            UpdateAngularVisuals(center, start, start, "");
        }

        /// <summary>
        /// Actualise visuels angulaires.
        /// </summary>
        /// <param name="center">Valeur center.</param>
        /// <param name="startRef">Valeur start ref.</param>
        /// <param name="mousePos">Valeur mouse pos.</param>
        /// <param name="customText">Texte en cours.</param>
        private void UpdateAngularVisuals(Point center, Point startRef, Point mousePos, string customText = "")
        {
            if (_tempDimGroup == null)
            {
                return;
            }

            // Constants.CalculAngulaire is passed through unchanged to
            // DimensionHelper.UpdateAngular.
            DimensionHelper.UpdateAngular(_tempDimGroup, center, startRef, mousePos, _currentScaleFactor, customText, Constants.CalculAngulaire, false);
        }

        #endregion

        #region Edition & Paramètres

        /// <summary>
        /// Modifie dimension texte.
        /// </summary>
        /// <param name="dimGroup">Valeur dim group.</param>
        private void EditDimensionText(Canvas dimGroup)
        {
            // Only groups carrying a DimensionTag can be edited; a group whose Tag is still a
            // plain string returns here without any change.
            if (!(dimGroup.Tag is DimensionTag tag))
            {
                return;
            }

            string existingText = "";
            // Index 5 is the label in the six-child layout; if there are fewer children the dialog
            // opens empty.
            if (dimGroup.Children.Count > 5 && dimGroup.Children[5] is TextBlock tb)
            {
                existingText = tb.Text;
            }

            InputBoxWindow inputWin = new InputBoxWindow("Modifier le texte :", "Édition Texte", existingText)
            {
                Owner = this
            };

            // Cancelling leaves both the tag and the drawing untouched; on OK, even an empty
            // string is stored and redrawn.
            if (inputWin.ShowDialog() == true)
            {
                string newText = inputWin.ResponseText;
                tag.CustomText = newText;

                // Rebuilds the visuals from the stored points with the current scale factor, so a
                // scale changed since creation is applied now as well.
                if (tag.Type == "Linear")
                {
                    DimensionHelper.UpdateLinear(dimGroup, tag.Point1, tag.Point2, tag.OffsetPoint, tag.IsProjected, _currentScaleFactor, newText, true);
                }
                else if (tag.Type == "Angular")
                {
                    DimensionHelper.UpdateAngular(dimGroup, tag.Point1, tag.Point2, tag.OffsetPoint, _currentScaleFactor, newText, Constants.CalculAngulaire, false);
                }
            }
        }

        /// <summary>
        /// Initialise echelle selector.
        /// </summary>
        private void InitializeScaleSelector()
        {
            // Selects the first item whose Tag parses (invariant culture) to the current scale
            // factor within 0.001; for example a Tag of "0.5" matches a factor of 0.5004. If
            // nothing matches, the selection is left as it is.
            foreach (ComboBoxItem cbi in ScaleSelector.Items)
            {
                if (cbi.Tag != null)
                {
                    if (double.TryParse(cbi.Tag.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
                    {
                        if (Math.Abs(val - _currentScaleFactor) < 0.001)
                        {
                            ScaleSelector.SelectedItem = cbi;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gere le changement.
        /// </summary>
        /// <param name="sender">Source de l evenement.</param>
        /// <param name="e">Donnees de l evenement.</param>
        private void ScaleSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored until the window reports it is loaded, so a selection made during start-up
            // does not overwrite the saved config.
            if (!_isLoaded)
            {
                return;
            }

            if (ScaleSelector.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag != null)
            {
                // An unparsable Tag leaves the scale unchanged; a valid one is saved at once and
                // used by later dimension updates.
                if (double.TryParse(selectedItem.Tag.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double newScale))
                {
                    _currentScaleFactor = newScale;
                    SaveConfig();
                }
            }
        }

        /// <summary>
        /// Applique offset element.
        /// </summary>
        /// <param name="element">Element appele.</param>
        /// <param name="offset">Valeur offset.</param>
        private void ApplyOffsetToElement(FrameworkElement element, Vector offset)
        {
            // Lines and polylines are moved through their own coordinates; every other element is
            // moved through its Canvas.Left and Canvas.Top.
            if (element is Line l)
            {
                l.X1 += offset.X;
                l.Y1 += offset.Y;
                l.X2 += offset.X;
                l.Y2 += offset.Y;
            }
            else if (element is Polyline poly)
            {
                for (int i = 0; i < poly.Points.Count; i++)
                {
                    Point p = poly.Points[i];
                    // Point is a value type, so each point is written back as a new Point rather
                    // than changed in place.
                    poly.Points[i] = new Point(p.X + offset.X, p.Y + offset.Y);
                }
            }
            else
            {
                // An unset Canvas.Left or Top reads as NaN and is treated as 0; an offset of
                // (10,5) on such an element sets Left 10 and Top 5.
                double left = Canvas.GetLeft(element);
                if (double.IsNaN(left))
                {
                    left = 0;
                }

                double t = Canvas.GetTop(element);
                if (double.IsNaN(t))
                {
                    t = 0;
                }

                Canvas.SetLeft(element, left + offset.X);
                Canvas.SetTop(element, t + offset.Y);
            }
            // A rotation pivot given in those same coordinates (SVG import) moves with them.
            if ((element is Line || element is Polyline) && element.RenderTransform is RotateTransform rt) { rt.CenterX += offset.X; rt.CenterY += offset.Y; }
        }

        /// <summary>
        /// Gere le clic.
        /// </summary>
        /// <param name="sender">Source de l evenement.</param>
        /// <param name="e">Donnees de l evenement.</param>
        private void BtnDimSettings_Click(object sender, RoutedEventArgs e)
        {
            // Closes the context menu that raised the click so it does not stay open behind the
            // modal dialog.
            if (sender is MenuItem menuItem && menuItem.Parent is ContextMenu cm)
            {
                cm.IsOpen = false;
            }

            // The callback writes the new multiplier and text-scaling flag back into the window,
            // restyles the dimensions on the canvas and marks the document as modified.
            DimensionSettingsWindow settingsWin = new DimensionSettingsWindow(_dimensionStrokeMultiplier, _dimensionScaleText, (newVal, newScaleText) =>
            {
                _dimensionStrokeMultiplier = newVal;
                _dimensionScaleText = newScaleText;
                foreach (UIElement child in DrawingCanvas.Children) if (child is Canvas dim && IsDimension(dim.Tag)) ApplyStyleToDimension(dim);
                _isModified = true;
            })
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            settingsWin.ShowDialog();
            // Runs whether or not the dialog applied anything.
            SaveConfig();
        }

        /// <summary>
        /// Applique style dimension.
        /// </summary>
        /// <param name="group">Groupe de dessin.</param>
        private void ApplyStyleToDimension(Canvas group)
        {
            // Expects the six-child layout; a group with fewer children is left unchanged.
            if (group.Children.Count < 6)
            {
                return;
            }

            // Slot 2 can be either the linear main line or the angular arc, so the Shape base type
            // covers both.
            if (group.Children[0] is Shape lineStart)
            {
                lineStart.StrokeThickness = 0.5 * _dimensionStrokeMultiplier;
            }

            if (group.Children[1] is Shape lineEnd)
            {
                lineEnd.StrokeThickness = 0.5 * _dimensionStrokeMultiplier;
            }

            if (group.Children[2] is Shape mainRef)
            {
                mainRef.StrokeThickness = 1 * _dimensionStrokeMultiplier;
            }

            if (group.Children[3] is Shape arrow1)
            {
                arrow1.StrokeThickness = 1 * _dimensionStrokeMultiplier;
            }

            if (group.Children[4] is Shape arrow2)
            {
                arrow2.StrokeThickness = 1 * _dimensionStrokeMultiplier;
            }

            if (group.Children[5] is TextBlock textLabel)
            {
                // With text scaling on, a multiplier of 1.5 gives a 50% larger stroke and an
                // 18-point label; with it off, the label stays at 12.
                if (_dimensionScaleText)
                {
                    textLabel.FontSize = 12 * _dimensionStrokeMultiplier;
                }
                else
                {
                    textLabel.FontSize = 12;
                }
            }
        }

        #endregion

        #region Utilitaires & Groupe Global

        /// <summary>
        /// Genere le name.
        /// </summary>
        /// <param name="prefix">Valeur prefix.</param>
        /// <returns>Resultat de l'operation.</returns>
        private string GenerateName(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>
        /// Extrait la partie GUID d'un nom genere.
        /// </summary>
        /// <param name="generatedName">Nom genere.</param>
        /// <returns>Resultat de l'operation.</returns>
        public string ExtractGuidPart(string generatedName)
        {
            // Null, empty or names shorter than six characters give an empty suffix, so child
            // names then carry only their fixed prefix.
            if (string.IsNullOrEmpty(generatedName) || generatedName.Length < 6)
            {
                return string.Empty;
            }

            // Returns "_" plus the last six characters, which matches the suffix GenerateName
            // adds.
            return "_" + generatedName.Substring(generatedName.Length - 6);
        }
        #endregion
    }
}
