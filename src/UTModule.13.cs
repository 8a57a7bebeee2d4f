/*
 * Builds the probe's right-click menu and drives the editing of a part's surface and backwall
 * profiles, which are kept as two point lists paired by index. `ca.qq` builds a new menu on every
 * right-click and stores the items that its handlers need in a `ProbeMenuContext`. Those handlers
 * write frequency, info-label visibility and beam-view flags back to `qm.nouveauTrad`, then call
 * `UpdateTransform` to redraw. `cg` owns the point lists, their handle list and the smoothed
 * surface path. It toggles edit mode, inserts point pairs and keeps handle indices in step with
 * the lists. The smaller classes carry the shared state for handle right-clicks, drags, label
 * edits and beam-guide drags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Documents;


namespace MiniVectorDraw;

public partial class UTModule
{
    private sealed partial class ContexteSonde
    {
        /// <summary>
        /// Builds the probe menu from scratch on each call, so every header and checkbox shows
        /// current values. The `ProbeMenuContext` gives the click handlers access to the items and
        /// settings they update later.
        /// </summary>
        internal void Sonde_MouseRightButtonDown(object s, MouseButtonEventArgs e)
        {
            var R = new ProbeMenuContext();
            R.owner = this;
            // Marks the right-click as handled, so it does not travel on to elements further up
            // the tree.
            e.Handled = true;

            var itemAngle = new System.Windows.Controls.MenuItem
            {
                Header = $"Angle ({contexte.nouveauTrad.Angle})"
            };
            itemAngle.Click += contexte.ModifierAngle_Click;

            var menu = new ContextMenu();
            menu.Items.Add(itemAngle);

            R.itemFreq = new System.Windows.Controls.MenuItem
            {
                Header = $"Fréquence ({contexte.nouveauTrad.Frequency} MHz)"
            };
            R.itemFreq.Click += R.OnFrequencyClick;
            menu.Items.Add(R.itemFreq);

            var itemPs = new System.Windows.Controls.MenuItem
            {
                Header = $"PS ({contexte.nouveauTrad.PS} mm)"
            };
            itemPs.Click += contexte.ModifierPS_Click;
            menu.Items.Add(itemPs);
            
            R.itemVisuInfo = new System.Windows.Controls.MenuItem
            {
                Header = "Afficher Infos",
                IsCheckable = true
            };
            // The checkbox starts from the label's actual visibility, so the first click toggles
            // from the true state.
            R.itemVisuInfo.IsChecked = contexte.nouveauTrad.InfoLabelContainer.Visibility == Visibility.Visible;
            R.itemVisuInfo.Click += R.OnInfoVisibilityClick;
            menu.Items.Add(R.itemVisuInfo);
            menu.Items.Add(new Separator());

            var itemVisuBeams = new System.Windows.Controls.MenuItem { Header = "Visualisation faisceaux UT" };

            R.chkAScan = new System.Windows.Controls.MenuItem 
            { 
                Header = "Visualisation A-SCAN", 
                IsCheckable = true, 
                FontWeight = FontWeights.Bold 
            };
            itemVisuBeams.Items.Add(R.chkAScan);
            itemVisuBeams.Items.Add(new Separator());
            
            R.chkT = new System.Windows.Controls.MenuItem { Header = "Onde Transmise", IsCheckable = true };
            R.chkC = new System.Windows.Controls.MenuItem { Header = "Onde de Conversion (OT/OL)", IsCheckable = true };
            R.chkS = new System.Windows.Controls.MenuItem { Header = "Onde de surface (R)", IsCheckable = true };
            R.chkDiffraction = new System.Windows.Controls.MenuItem { Header = "Voir Diffraction (Échos de pointes)", IsCheckable = true };
            R.chkFond = new System.Windows.Controls.MenuItem { Header = "Voir Écho de Fond", IsCheckable = true };
            R.chk6dB = new System.Windows.Controls.MenuItem { Header = "Afficher Largeur Faisceau (6dB)", IsCheckable = true };

            var itemTandem = new System.Windows.Controls.MenuItem { Header = "🔗 Mode Tandem / TOFD" };
            var itemLink = new System.Windows.Controls.MenuItem { Header = "Lier avec un autre palpeur (Rx)...", ToolTip = "Cliquez ici, puis cliquez sur le 2ème palpeur" };
            
            itemLink.Click += contexte.LierTandem_Click;
            
            itemTandem.Items.Add(itemLink);
            
            // The unlink entry and the partner line only appear when a partner exists. The partner
            // line is disabled, so it shows information only.
            if (contexte.nouveauTrad.PartenaireTandem != null)
            {
                itemTandem.Items.Add(new Separator());
                
                var itemUnlink = new System.Windows.Controls.MenuItem { Header = "❌ Rompre la liaison", FontWeight = FontWeights.Bold, Foreground = Brushes.Red };
                itemUnlink.Click += contexte.RompreTandem_Click;
                itemTandem.Items.Add(itemUnlink);

                var itemPartner = new System.Windows.Controls.MenuItem { 
                    Header = $"Lié à : {contexte.nouveauTrad.PartenaireTandem.Angle} (ID:{contexte.nouveauTrad.PartenaireTandem.GetHashCode()})",
                    IsEnabled = false
                };
                itemTandem.Items.Add(itemPartner);
            }

            menu.Items.Add(itemTandem);
            menu.Items.Add(new Separator());

            itemVisuBeams.Items.Add(R.chkT);
            itemVisuBeams.Items.Add(R.chkC);
            itemVisuBeams.Items.Add(R.chkS);
            itemVisuBeams.Items.Add(R.chkDiffraction);
            itemVisuBeams.Items.Add(R.chkFond);
            itemVisuBeams.Items.Add(new Separator());

            itemVisuBeams.Items.Add(R.chk6dB);

            // The checkboxes are set from the settings before any Click handler is attached, so
            // this setup does not trigger a redraw.
            R.bs = contexte.nouveauTrad.BeamVisuSettings;
            R.chkAScan.IsChecked = R.bs.ShowAScan;
            R.chkT.IsChecked = R.bs.ShowTransmitted;
            R.chkC.IsChecked = R.bs.ShowConversion;
            R.chkS.IsChecked = R.bs.ShowSurfaceWave;
            R.chkDiffraction.IsChecked = R.bs.ShowDiffraction;
            R.chkFond.IsChecked = R.bs.ShowBackwallEcho;
            R.chk6dB.IsChecked = R.bs.ShowLargeur6dB;

            R.chkAScan.Click += R.OnAScanClick;
            R.chkT.Click += R.OnTransmittedClick;
            R.chkC.Click += R.OnConversionClick;
            R.chkS.Click += R.OnSurfaceWaveClick;
            R.chkDiffraction.Click += R.OnDiffractionClick;
            R.chkFond.Click += R.OnBackwallEchoClick;
            R.chk6dB.Click += R.OnLargeur6dBClick;

            menu.Items.Add(itemVisuBeams);
            menu.Items.Add(new Separator());

            var itemDelete = new System.Windows.Controls.MenuItem { Header = "Supprimer" };
            itemDelete.Click += contexte.SupprimerUT_Click;
            menu.Items.Add(itemDelete);

            // Attaches the menu to the probe and opens it immediately, instead of waiting for
            // WPF's own context-menu handling.
            targetProbe.ContextMenu = menu;
            menu.IsOpen = true;
        }
    }

    /// <summary>
    /// Holds the menu items and beam settings for one open probe menu. Each handler reads its item
    /// back from here and reaches the probe through `owner`.
    /// </summary>
    private sealed class ProbeMenuContext
    {
        public System.Windows.Controls.MenuItem itemFreq;
        public System.Windows.Controls.MenuItem itemVisuInfo;
        public UTBeamVisualizationSettings bs;
        public System.Windows.Controls.MenuItem chkAScan;
        public System.Windows.Controls.MenuItem chkT;
        public System.Windows.Controls.MenuItem chkC;
        public System.Windows.Controls.MenuItem chkS;
        public System.Windows.Controls.MenuItem chkDiffraction;
        public System.Windows.Controls.MenuItem chkFond;
        public System.Windows.Controls.MenuItem chk6dB;
        public ContexteSonde owner;

        /// <summary>
        /// Changes the probe frequency and replaces the probe's drawing. If the dialog is cancelled
        /// or the text does not parse as a number, nothing changes.
        /// </summary>
        internal void OnFrequencyClick(object sF, RoutedEventArgs eF)
        {
            var inputW = new InputBoxWindow("Fréquence (MHz) :", "Paramètres UT", owner.contexte.nouveauTrad.Frequency.ToString());
            // Commas become dots before the invariant-culture parse, so "2,25" and "2.25" both
            // give 2.25.
            if (inputW.ShowDialog() == true && double.TryParse(inputW.ResponseText.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double newFreq))
            {
                owner.contexte.nouveauTrad.Frequency = newFreq;
                itemFreq.Header = $"Fréquence ({owner.contexte.nouveauTrad.Frequency} MHz)";

                // The drawing is rebuilt rather than edited in place. The old element's Left and
                // Top are saved first so the new one appears at the same spot.
                double l = Canvas.GetLeft(owner.contexte.nouveauTrad.Visuel);
                double t = Canvas.GetTop(owner.contexte.nouveauTrad.Visuel);
                
                if (owner.contexte.nouveauTrad.Visuel.Tag is Canvas oldDiffLayer) owner.contexte.pv.Canvas.Children.Remove(oldDiffLayer);
                owner.contexte.pv.Canvas.Children.Remove(owner.contexte.nouveauTrad.Visuel);
                // An angle of "0°" or "0" selects `DessinerMSWQC5`, which takes the frequency
                // only. Any other angle uses `DessinerMWB`, which takes both the angle and the
                // frequency.
                FrameworkElement n = owner.contexte.nouveauTrad.Angle == "0°" || owner.contexte.nouveauTrad.Angle == "0" ? owner.contexte.pv.DessinerMSWQC5(owner.contexte.nouveauTrad.Frequency) : owner.contexte.pv.DessinerMWB(owner.contexte.nouveauTrad.Angle, owner.contexte.nouveauTrad.Frequency);
                
                Canvas.SetLeft(n, l);
                Canvas.SetTop(n, t);
                // A Z-index of 100 keeps the new drawing in front of lower-indexed canvas
                // children.
                Panel.SetZIndex(n, 100);

                // The probe's `Visuel` is updated and `ConfigurerTraducteurUT` is called on the new element before it
                // joins the canvas. `UpdateTransform` then runs against the replacement.
                owner.contexte.nouveauTrad.Visuel = n;
                owner.contexte.ConfigurerTraducteurUT(n);
                owner.contexte.pv.Canvas.Children.Add(n);
                owner.contexte.UpdateTransform();
            }
        }

        internal void OnInfoVisibilityClick(object sV, RoutedEventArgs eV)
        {
            // Collapsed, rather than Hidden, means the hidden label also gives up its layout
            // space.
            owner.contexte.nouveauTrad.InfoLabelContainer.Visibility = (itemVisuInfo.IsChecked ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// Because the item is checkable, WPF has already flipped `IsChecked` when Click fires, so
        /// the handler stores the new state. The other beam handlers below follow the same pattern.
        /// </summary>
        internal void OnAScanClick(object _, RoutedEventArgs __)
        {
            bs.ShowAScan = chkAScan.IsChecked;
            owner.contexte.UpdateTransform();
        }

        internal void OnTransmittedClick(object _, RoutedEventArgs __)
        {
            bs.ShowTransmitted = chkT.IsChecked;
            owner.contexte.UpdateTransform();
        }

        internal void OnConversionClick(object _, RoutedEventArgs __)
        {
            bs.ShowConversion = chkC.IsChecked;
            owner.contexte.UpdateTransform();
        }

        internal void OnSurfaceWaveClick(object _, RoutedEventArgs __)
        {
            bs.ShowSurfaceWave = chkS.IsChecked;
            owner.contexte.UpdateTransform();
        }

        internal void OnDiffractionClick(object _, RoutedEventArgs __)
        {
            bs.ShowDiffraction = chkDiffraction.IsChecked;
            owner.contexte.UpdateTransform();
        }

        internal void OnBackwallEchoClick(object _, RoutedEventArgs __)
        {
            bs.ShowBackwallEcho = chkFond.IsChecked;
            owner.contexte.UpdateTransform();
        }

        internal void OnLargeur6dBClick(object _, RoutedEventArgs __)
        {
            bs.ShowLargeur6dB = chk6dB.IsChecked;
            owner.contexte.UpdateTransform();
        }
    }

    /// <summary>
    /// Holds the editable profile. `pointsSurface[i]` and `pointsFond[i]` form a pair at the same
    /// X. `handleDefinitions` maps each handle to a list and an index, and `startY` is the fallback
    /// Y when a list is empty.
    /// </summary>
    private sealed class cg
    {
        public UTModule rl;
        public PointCollection pointsSurface;
        public PointCollection pointsFond;
        public List<HandleDef> handleDefinitions;
        public Path pathSurface;
        public Polyline hitZone;
        public bool isModeLectureSeule;
        public double startY;

        /// <summary>
        /// Enters edit mode by showing every profile handle.
        /// </summary>
        internal void rm(object s, MouseButtonEventArgs e)
        {
            rq(true);
            e.Handled = true;
        }

        /// <summary>
        /// Opens a one-item menu that adds a point pair where the user clicked. The position is
        /// captured in canvas coordinates now, because the lambda runs later.
        /// </summary>
        internal void rn(object s, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Point clickPos = e.GetPosition(rl.Canvas);
            
            var menu = new ContextMenu();
            var itemAdd = new System.Windows.Controls.MenuItem { Header = "➕ Ajouter un couple de points ici" };
            
            itemAdd.Click += (s2, e2) => rs(clickPos);
            
            menu.Items.Add(itemAdd);
            menu.PlacementTarget = hitZone;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Leaves edit mode. This hides the handles and removes any beam guide lines.
        /// </summary>
        internal void ro(object s, MouseButtonEventArgs e)
        {
            rq(false);
        }

        /// <summary>
        /// Rebuilds only the surface curve from `pointsSurface`. Backwall points do not affect this
        /// path.
        /// </summary>
        internal void rp()
        {
            pathSurface.Data = rl.GetSmoothGeometry(pointsSurface, 0.5);
        }

        /// <summary>
        /// Finds handles and guides by their string Tag. Guide lines are removed only when leaving
        /// edit mode.
        /// </summary>
        internal void rq(bool editMode)
        {
            var toRemove = new List<UIElement>();
            foreach (var child in rl.Canvas.Children)
            {
                if (child is FrameworkElement fe)
                {
                    string tag = fe.Tag as string;
                    if (tag == "ProfilHandle")
                    {
                        fe.Visibility = editMode ? Visibility.Visible : Visibility.Collapsed;
                    }
                    if (!editMode && tag == "ProfilGuide")
                    {
                        toRemove.Add(fe);
                    }
                }
            }
            // Removal happens in a second pass, so `Canvas.Children` is not changed while it is
            // being enumerated.
            foreach (var g in toRemove) rl.Canvas.Children.Remove(g);
        }

        /// <summary>
        /// Creates the visual and the drag behaviour for one handle. Surface handles are 8×8
        /// squares and backwall handles are 8×8 circles. In read-only mode the handle is drawn but
        /// gets no mouse handlers.
        /// </summary>
        internal void rr(HandleDef newDef)
        {
            Shape newHandle;
            if (newDef.IsTop)
            {
                newHandle = new Rectangle { Width = 8, Height = 8, Fill = Brushes.Yellow, Stroke = Brushes.Black, StrokeThickness = 1 };
            }
            else
            {
                newHandle = new Ellipse { Width = 8, Height = 8, Fill = Brushes.Yellow, Stroke = Brushes.Black, StrokeThickness = 1 };
            }

            newHandle.Cursor = Cursors.Hand;
            newHandle.Tag = "ProfilHandle";
            newHandle.Visibility = Visibility.Visible; 

            // The definition keeps its visual, so the point menu and the label code can find the
            // shape from the definition.
            newDef.VisualElement = newHandle; 

            rl.PositionnerCentré(newHandle, newDef.ContextPoints[newDef.Index]);
            rl.Canvas.Children.Add(newHandle);

            if (!isModeLectureSeule)
            {
                // Each handle has its own drag flag, captured by the lambdas below.
                bool isDraggingNew = false;
                newHandle.MouseLeftButtonDown += (s, e) => 
                {
                    isDraggingNew = true;
                    // Capturing the mouse keeps MouseMove events arriving when the cursor leaves
                    // the small handle during a fast drag.
                    newHandle.CaptureMouse();
                    e.Handled = true;
                };
                newHandle.MouseRightButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    rl.AfficherMenuPoint(newDef, handleDefinitions);
                };
                newHandle.MouseMove += (s, e) => 
                {
                    if (!isDraggingNew) return;

                    // The path is pinned at the canvas origin, because its geometry is built from
                    // canvas coordinates.
                    Canvas.SetLeft(pathSurface, 0);
                    Canvas.SetTop(pathSurface, 0);
                    
                    Point p = e.GetPosition(rl.Canvas);
                    // The dragged position is written back into the point list, so the smoothed
                    // path and the refreshed surface caches both see the new point.
                    newDef.ContextPoints[newDef.Index] = p;
                    
                    rl.PositionnerCentré(newHandle, p);
                    newDef.OnPositionChanged?.Invoke(p);
                    rl.RefreshCurrentSurfaceCaches();

                    if (newDef.IsTop) rp();
                };
                newHandle.MouseLeftButtonUp += (s, e) => 
                {
                    isDraggingNew = false;
                    newHandle.ReleaseMouseCapture();
                    e.Handled = true;
                };
            }
        }

        /// <summary>
        /// Inserts a surface point and a backwall point at the clicked X. Each new Y is
        /// interpolated from the neighbouring pair. Before the first point or after the last, the Y
        /// is copied from the end point. On an empty list, `startY` is used.
        /// </summary>
        internal void rs(Point position)
        {
            // Finds the first point to the right of the click. If there is none, the index is set
            // to Count, which appends. For example, X values 10, 50 and 90 with a click at 70 give
            // an index of 2.
            int insertIndex = 0;
            for (int i = 0; i < pointsSurface.Count; i++)
            {
                if (pointsSurface[i].X > position.X)
                {
                    insertIndex = i;
                    break;
                }
                if (i == pointsSurface.Count - 1) insertIndex = i + 1;
            }

            double yFond = startY; 
            
            if (insertIndex > 0 && insertIndex < pointsFond.Count)
            {
                double x1 = pointsSurface[insertIndex - 1].X;
                double x2 = pointsSurface[insertIndex].X;
                // Neighbours closer than 0.1 in X would divide by almost zero, so the left
                // neighbour's Y is used instead.
                if (Math.Abs(x2 - x1) > 0.1)
                {
                    // Backwall Y uses the surface X values for interpolation, so the code relies
                    // on the pairs sharing X. For example, X 50→90 with a click at 70 gives a
                    // ratio of 0.5, so Y 100→120 becomes 110.
                    double ratio = (position.X - x1) / (x2 - x1);
                    yFond = pointsFond[insertIndex - 1].Y + (ratio * (pointsFond[insertIndex].Y - pointsFond[insertIndex - 1].Y));
                }
                else
                {
                    yFond = pointsFond[insertIndex - 1].Y;
                }
            }
            else if (insertIndex == 0 && pointsFond.Count > 0)
            {
                yFond = pointsFond[0].Y;
            }
            else if (pointsFond.Count > 0)
            {
                yFond = pointsFond[pointsFond.Count - 1].Y;
            }

            double ySurf = startY; 
            
            // This is the same interpolation, applied to the surface list's own Y values.
            if (insertIndex > 0 && insertIndex < pointsSurface.Count)
            {
                double x1 = pointsSurface[insertIndex - 1].X;
                double x2 = pointsSurface[insertIndex].X;
                if (Math.Abs(x2 - x1) > 0.1)
                {
                    double ratio = (position.X - x1) / (x2 - x1);
                    ySurf = pointsSurface[insertIndex - 1].Y + (ratio * (pointsSurface[insertIndex].Y - pointsSurface[insertIndex - 1].Y));
                }
                else
                {
                    ySurf = pointsSurface[insertIndex - 1].Y;
                }
            }
            else if (insertIndex == 0 && pointsSurface.Count > 0)
            {
                ySurf = pointsSurface[0].Y;
            }
            else if (pointsSurface.Count > 0)
            {
                ySurf = pointsSurface[pointsSurface.Count - 1].Y;
            }

            Point ptS = new Point(position.X, ySurf);
            Point ptF = new Point(position.X, yFond);

            // Both lists get an insert at the same index, which keeps each surface/backwall pair
            // aligned.
            pointsSurface.Insert(insertIndex, ptS);
            pointsFond.Insert(insertIndex, ptF);

            // Handles at or after the insert point now refer to points one slot later. Their
            // indices are shifted so each handle still tracks its own point. The list match uses
            // reference equality.
            foreach (var def in handleDefinitions)
            {
                if (def.ContextPoints == pointsSurface && def.Index >= insertIndex)
                    def.Index++;
                
                if (def.ContextPoints == pointsFond && def.Index >= insertIndex)
                    def.Index++;
            }

            var defSurf = new HandleDef { IsTop = true, Index = insertIndex, Type = BeamPointType.YellowFree, ContextPoints = pointsSurface };
            var defFond = new HandleDef { IsTop = false, Index = insertIndex, Type = BeamPointType.YellowFree, ContextPoints = pointsFond };

            handleDefinitions.Add(defSurf);
            handleDefinitions.Add(defFond);

            // The new handles are created after the indices are fixed, so their drag code writes
            // to the right slot.
            rr(defSurf);
            rr(defFond);

            rp(); 
            
            rl.RefreshCurrentSurfaceCaches();
        }
    }

    /// <summary>
    /// Links a handle and its definition to the profile `cg`. Its `rv` method opens the point menu
    /// for that definition on right-click.
    /// </summary>
    private sealed class ci
    {
        public Shape newHandle;
        public HandleDef newDef;
        public UTModule.cg ru;

        internal void rv(object s, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ru.rl.AfficherMenuPoint(newDef, ru.handleDefinitions);
        }
    }

    /// <summary>
    /// Holds the drag state for one handle and moves its point with the mouse while a drag is
    /// active.
    /// </summary>
    private sealed class cj
    {
        public bool isDraggingNew;
        public UTModule.ci rw;

        internal void rx(object s, MouseButtonEventArgs e)
        {
            isDraggingNew = true;
            rw.newHandle.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Moves are ignored unless a left-button press started a drag. Only surface handles
        /// trigger a rebuild of the smoothed path.
        /// </summary>
        internal void ry(object s, MouseEventArgs e)
        {
            if (!isDraggingNew) return;

            Canvas.SetLeft(rw.ru.pathSurface, 0);
            Canvas.SetTop(rw.ru.pathSurface, 0);
            
            Point p = e.GetPosition(rw.ru.rl.Canvas);
            rw.newDef.ContextPoints[rw.newDef.Index] = p;
            
            rw.ru.rl.PositionnerCentré(rw.newHandle, p);
            rw.newDef.OnPositionChanged?.Invoke(p);
            rw.ru.rl.RefreshCurrentSurfaceCaches();

            if (rw.newDef.IsTop) rw.ru.rp();
        }

        internal void rz(object s, MouseButtonEventArgs e)
        {
            isDraggingNew = false;
            rw.newHandle.ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Opens the point menu only for YellowFree and BlueMaster handles. For other types the event
    /// is left unhandled.
    /// </summary>
    private sealed class cn
    {
        public HandleDef def;
        public UTModule.cg sf;

        internal void sg(object s, MouseButtonEventArgs e)
        {
            if (def.Type == BeamPointType.YellowFree || def.Type == BeamPointType.BlueMaster)
            {
                e.Handled = true;
                sf.rl.AfficherMenuPoint(def, sf.handleDefinitions);
            }
        }
    }

 /// <summary>
 /// Pairs a handle shape with the `cn` that holds its definition and profile.
 /// </summary>
 private sealed class co
    {
        public Shape handle;
        public UTModule.cn sh;
    }

    /// <summary>
    /// Lets the user double-click a point's label to retype it.
    /// </summary>
    private sealed class cp
    {
        public TextBlock tb;
        public UTModule.co si;

        internal void sj(object s, MouseButtonEventArgs e)
        {
            // Only a double-click, with `ClickCount` equal to 2, opens the editor. Single clicks
            // pass through.
            if (e.ClickCount == 2)
            {
                e.Handled = true;
                var inputW = new InputBoxWindow("Numéro du point :", "Édition", tb.Text);
                if (inputW.ShowDialog() == true)
                {
                    // The text from a confirmed dialog is used as it was entered, with no check on
                    // its format.
                    tb.Text = inputW.ResponseText;

                    if (si.sh.def.VisualElement != null)
                    {
                        // The label is re-placed at the handle's centre, which is Left plus half
                        // the Width. For example, Left 96 and Width 8 give 100.
                        double cx = Canvas.GetLeft(si.sh.def.VisualElement) + (si.sh.def.VisualElement.Width / 2.0);
                        double cy = Canvas.GetTop(si.sh.def.VisualElement) + (si.sh.def.VisualElement.Height / 2.0);
                        si.sh.sf.rl.PositionnerLabel(tb, new Point(cx, cy));
                    }
                }
            }
        }
    }

    private sealed partial class cq
    {
        public bool isDragging;
        public Point lastMouse;
        public double pivotRadius;
        public Line guideFaisceau;
        public UTModule.co sk;

        /// <summary>
        /// Starts a handle drag. It records the start position and, for blue handles with a link
        /// and for yellow handles, draws a guide line from the surface point to the backwall point.
        /// </summary>
        internal void sl(object s, MouseButtonEventArgs e)
        {
            isDragging = true;
            lastMouse = e.GetPosition(sk.sh.sf.rl.Canvas);

            if (sk.sh.def.Type == BeamPointType.BlueSlave && sk.sh.def.LinkedDef != null)
            {
                // For a linked BlueSlave, the drag radius is the distance from the linked surface
                // point to this backwall point. For example, (0,0) and (30,40) give 50.
                Point sourcePt = sk.sh.sf.pointsSurface[sk.sh.def.LinkedDef.Index];
                Point currentPt = sk.sh.sf.pointsFond[sk.sh.def.Index];
                pivotRadius = (currentPt - sourcePt).Length;
            }

            if (sk.sh.def.Type == BeamPointType.BlueMaster || sk.sh.def.Type == BeamPointType.BlueSlave)
            {
                if (sk.sh.def.LinkedDef != null)
                {
                    guideFaisceau = sk.sh.sf.rl.CreerGuideFaisceau();
                    // The "ProfilGuide" tag lets `rq(false)` remove this line when edit mode ends.
                    guideFaisceau.Tag = "ProfilGuide";

                    // A master indexes the surface with its own index and the backwall with its
                    // link's index. A slave uses the reverse.
                    if (sk.sh.def.Type == BeamPointType.BlueMaster)
                    {
                        Point pStart = sk.sh.sf.pointsSurface[sk.sh.def.Index];
                        Point pEnd = sk.sh.sf.pointsFond[sk.sh.def.LinkedDef.Index];
                        sk.sh.sf.rl.MettreAJourGuideFaisceau(guideFaisceau, pStart, pEnd, sk.sh.sf.pointsSurface, sk.sh.def.Index);
                    }
                    else
                    {
                        Point pStart = sk.sh.sf.pointsSurface[sk.sh.def.LinkedDef.Index];
                        Point pEnd = sk.sh.sf.pointsFond[sk.sh.def.Index];
                        sk.sh.sf.rl.MettreAJourGuideFaisceau(guideFaisceau, pStart, pEnd, sk.sh.sf.pointsSurface, sk.sh.def.LinkedDef.Index);
                    }
                }
            }
            else if (sk.sh.def.Type == BeamPointType.YellowFree)
            {
                // A YellowFree handle uses one index for both lists. The bounds check skips the
                // guide if either list has no point at that index.
                if (sk.sh.def.Index < sk.sh.sf.pointsSurface.Count && sk.sh.def.Index < sk.sh.sf.pointsFond.Count)
                {
                    guideFaisceau = sk.sh.sf.rl.CreerGuideFaisceau();
                    guideFaisceau.Tag = "ProfilGuide";
                    Point pStart = sk.sh.sf.pointsSurface[sk.sh.def.Index];
                    Point pEnd = sk.sh.sf.pointsFond[sk.sh.def.Index];
                    sk.sh.sf.rl.MettreAJourGuideFaisceau(guideFaisceau, pStart, pEnd, sk.sh.sf.pointsSurface, sk.sh.def.Index);
                }
            }

            // Captures the mouse on the handle, so the following move and release events reach it.
            sk.handle.CaptureMouse();
            e.Handled = true;
        }
    }
}
