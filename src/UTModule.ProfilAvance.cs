/*
 * Draws a measured thickness profile on the working layer as a smoothed surface curve, a dashed
 * bottom line and numbered markers, lets the user drag handles to reshape it, then writes the
 * edited points back as a new measurement list. DrawAdvancedProfilLongitudinal turns each
 * MesureProfil into a surface point and a bottom point and wraps them in HandleDef entries. Those
 * entries index straight into two shared PointCollections, so the mouse handlers edit the
 * collections in place and the polylines follow without being rebuilt. The draw stores the scales,
 * the start Y, both collections and the handle list in instance fields.
 * ExtraireProfilVersTableauAvance depends on those fields, so it only does work after a draw. It
 * reverses the drawing formulas to rebuild positions, thicknesses, angles and tag strings, then
 * replaces the parent window's table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using System.Text.Json;
using System.Collections.ObjectModel;

namespace MiniVectorDraw
{
    public partial class UTModule
    {
        private MouseButtonEventHandler _profilCanvasClickHandler;

        /// <summary>
        /// Rebuilds the whole editable profile from scratch on each call. Each handle gets its own
        /// closure state for dragging, and every shape shares the same two PointCollections.
        /// </summary>
        public void DrawAdvancedProfilLongitudinal(IEnumerable<MesureProfil> mesures, double centerX, double startY, double scaleX, double scaleY)
        {
            // These cached values let ExtraireProfilVersTableauAvance invert the vY and thickness
            // formulas later. They are stored before the empty-input return, so they change even
            // when nothing is drawn.
            this._cachedStartY = startY;
            this._cachedScaleX = scaleX;
            this._cachedScaleY = scaleY;

            // Called on every invocation, before the working layer is cleared and before the input
            // is checked for emptiness.
            _context.RegisterChangeForUndo();

            // 1. Nettoyage de l'ancien profil sur le calque de travail
            if (Canvas != null)
            {
                _context.ClearWorkingLayer();
            }

            var listeMesures = mesures.ToList();
            // With no measures the method returns after the layer has been cleared. The previous
            // collections and _activeHandles remain in their fields, so a later extraction still
            // works on the old handles.
            if (listeMesures.Count == 0) return;

            // 2. Détermination de l'axe de symétrie (Point A / a)
            double axeSymetrie = (listeMesures.Min(m => m.PositionX) +
                                  listeMesures.Max(m => m.PositionX)) / 2.0;

            // Utilitaire pour appliquer une rotation autour du centre de l'élément visuel
            void AppliquerRotation(UIElement element, double angle)
            {
                // Any existing RenderTransform is replaced by a group holding one rotation about
                // the element's centre. GetAngle in the extraction reads the first RotateTransform
                // of such a group, so the angle survives a round trip.
                if (element == null) return;
                TransformGroup tg = new TransformGroup();
                element.RenderTransformOrigin = new Point(0.5, 0.5);
                tg.Children.Add(new RotateTransform(angle));
                element.RenderTransform = tg;
            }

            // Utilitaire pour extraire les angles de l'XML "V@90|---"
            double ExtraireAngle(string tagComplet, string prefixe)
            {
                // Takes the first '|' segment that starts with the prefix and parses what follows
                // '@'. For example, "a|V@-90|AXE@0|BORD" with "V" yields -90, and "V@12,5" yields
                // 12.5 because the comma is changed to a dot. A missing segment, a missing '@' or
                // unparsable text all give 0.
                var part = tagComplet.Split('|').FirstOrDefault(s => s.StartsWith(prefixe));
                if (part != null && part.Contains("@"))
                {
                    string valStr = part.Split('@')[1].Replace(",", ".");
                    if (double.TryParse(valStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val))
                        return val;
                }
                return 0;
            }

            // Shifts the drawing so the midpoint of the X range lands on centerX. For example,
            // positions -20 and 40 give an axis of 10. With centerX 500 and scaleX 2,
            // visualCenterX is 480, and the point at 10 is drawn at 480 + 20 = 500.
            double visualCenterX = centerX - (axeSymetrie * scaleX);

            PointCollection pointsSurface = new PointCollection();
            PointCollection pointsFond = new PointCollection();
            var handleDefinitions = new List<HandleDef>();

            // 3. Création des Points (A ou a)
            for (int i = 0; i < listeMesures.Count; i++)
            {
                var m = listeMesures[i];
                double vX = visualCenterX + (m.PositionX * scaleX);
                double vY = startY + (m.PositionY * scaleY);
                var pTop = new Point(vX, vY);
                pointsSurface.Add(pTop);

                double angleRad = m.Delta * (Math.PI / 180.0);
                // The bottom point is the surface point pushed by the thickness along Delta
                // degrees, with X scaled by scaleX and Y by scaleY. Canvas Y grows downward, so
                // Delta 90, Epaisseur 10 and scaleY 2 put the bottom point 20 units straight below
                // the surface point.
                pointsFond.Add(new Point(vX + Math.Cos(angleRad) * m.Epaisseur * scaleX, vY + Math.Sin(angleRad) * m.Epaisseur * scaleY));

                // An integer NumPoint makes a blue master/slave pair that moves together. Any
                // other label, including empty, gives two independent green handles.
                bool isNumeric = int.TryParse(m.NumPoint, out _);
                // ContextPoints holds a reference to the shared collection, not a copy. Writing
                // ContextPoints[Index] during a drag therefore moves the vertex of the polyline
                // that displays it.
                var upDef = new HandleDef { IsTop = true, Index = i, Type = isNumeric ? BeamPointType.BlueMaster : BeamPointType.GreenHandle, ContextPoints = pointsSurface, LabelID = m.NumPoint, SourceData = m };
                var downDef = new HandleDef { IsTop = false, Index = i, Type = isNumeric ? BeamPointType.BlueSlave : BeamPointType.GreenHandle, ContextPoints = pointsFond, SourceData = m };
                // The link runs both ways. The master can then carry its bottom point along, and
                // the slave can find the surface point it pivots around.
                if (isNumeric) { upDef.LinkedDef = downDef; downDef.LinkedDef = upDef; }

                handleDefinitions.Add(upDef);
                handleDefinitions.Add(downDef);
            }

            // 4. Lecture des axes de soudure depuis le fichier
            var surfaceHandles = handleDefinitions.ToList();
            // Loops over a copy, because the helpers called inside receive handleDefinitions
            // itself. Only surface entries with source data are inspected. AjouterAxeSoudure sets
            // h.WeldAxisLine with its ends already turned by the tag's angle about the point.
            foreach (var h in surfaceHandles)
            {
                if (h.IsTop && h.SourceData != null)
                {
                    var md = h.SourceData;

                    // AXE
                    if (!string.IsNullOrEmpty(md.PointOrigine) && md.PointOrigine.Contains("AXE"))
                    {
                        AjouterAxeSoudure(h, handleDefinitions, ExtraireAngle(md.PointOrigine, "AXE"));
                        h.IsWeldAxis = true;
                    }
                }
            }

            // 5. Lecture des blocs complets depuis le fichier (Petita, V, Bord)
            foreach (var h in surfaceHandles)
            {
                if (h.IsTop && h.SourceData != null)
                {
                    var md = h.SourceData;

                    // --- LECTURE DES INDICES SELON LA LETTRE EXACTE ---
                    if (!string.IsNullOrEmpty(md.PointOrigine))
                    {
                        // Each test is independent, so one point can carry several annotations.
                        // The "a" test matches any lowercase a anywhere in the tag string.
                        if (md.PointOrigine.Contains("a")) DefinirPetitaSurPoint(h, handleDefinitions);
                        if (md.PointOrigine.Contains("V"))
                        {
                            DefinirVSurPoint(h, handleDefinitions);
                            double angleV = ExtraireAngle(md.PointOrigine, "V");
                            // The V rotation is applied only when a non-zero angle was parsed;
                            // otherwise the element keeps the orientation the helper gave it.
                            if (angleV != 0) AppliquerRotation(h.V_VisualElement, angleV);
                        }
                        if (md.PointOrigine.Contains("BORD"))
                        {
                            AjouterBordSoudure(h, handleDefinitions);
                            h.IsWeldEdge = true;
                        }
                    }
                }
            }

            // 6. SYNCHRONISATION INITIALE : Met à jour le label "d = ..."
            MettreAJourDistanceV(handleDefinitions);

            // 7. Création du Trait Fond (Épaisseur)
            var bottomPolyline = new Polyline { Stroke = Brushes.Black, StrokeThickness = 1.1338582677165354, StrokeDashArray = new DoubleCollection { 4, 2 }, Points = pointsFond };

            // 8. Création du Trait Surface (Original) avec Bézier lisse
            var surfacePath = new Path
            {
                Stroke = Brushes.Black,
                StrokeThickness = 2.645669291338583,
                Data = GetSmoothGeometry(pointsSurface, 0.5),
                Tag = "ProfilSurfaceLisse"
            };

            // Polyline invisible pour le hit-test (reste synchro avec les points bruts)
            var surfacePolyline = new Polyline
            {
                Stroke = Brushes.Transparent,
                StrokeThickness = 20,
                Points = pointsSurface,
                Cursor = Cursors.Hand,
                Tag = "ProfilHitZone"
            };
            // The transparent 20-wide stroke gives a wide click zone along the raw surface points.
            // Its ZIndex of 10 keeps it above the two visible lines, and the handles use 100 so
            // they stay clickable above it.
            Panel.SetZIndex(surfacePolyline, 10);

            // Surface <= Fond <= Invisible
            Canvas.Children.Add(surfacePath);
            Canvas.Children.Add(bottomPolyline);
            Canvas.Children.Add(surfacePolyline);
        
            // 9. Gestion des Poignées & Marqueurs
            bool isExamen = _context.CurrentSettings != null && (_context.CurrentSettings.IsPedagogicalMode || _context.CurrentSettings.IsExamMode);

            // This loop also covers any entries the annotation helpers added to handleDefinitions.
            // Entries without a point collection get no marker or handle.
            foreach (var def in handleDefinitions)
            {
                if (def.ContextPoints == null) continue;

                // Marqueurs Bleus Système
                if (def.Type == BeamPointType.BlueMaster)
                {
                    Point realPos = def.ContextPoints[def.Index];
                    var tiret = new System.Windows.Shapes.Rectangle { Width = 1, Height = 6, Fill = Brushes.Black, StrokeThickness = 0, Tag = "ProfilMarker", IsHitTestVisible = false };
                    
                    // The 1×6 tick is centred horizontally on the point and sits with its bottom
                    // edge on it, so it rises above the surface line.
                    Canvas.SetLeft(tiret, realPos.X - (tiret.Width / 2));
                    Canvas.SetTop(tiret, realPos.Y - tiret.Height);
                    tiret.Name = GenerateName("TiretAdv_" + def.LabelID);
                    Canvas.Children.Add(tiret);
                    def.StaticMarker = tiret;

                    // An empty label is shown as "?". Since masters come only from integer
                    // NumPoint values, this covers just a non-empty-string edge case of the source
                    // data.
                    string txt = !string.IsNullOrEmpty(def.LabelID) ? def.LabelID : "?"; 
                    var numMaitre = new TextBlock { Text = txt, FontSize = 10, Foreground = Brushes.Black, Background = Brushes.Transparent, Tag = "ProfilMarker", Cursor = Cursors.Hand };
                    string mesureTooltip = GenererTooltipTexte(def);
                    if (!string.IsNullOrEmpty(mesureTooltip)) numMaitre.ToolTip = new ToolTip { Content = new TextBlock { Text = mesureTooltip } };
                    numMaitre.Name = GenerateName("NumAdv_" + def.LabelID);
                    PositionnerLabel(numMaitre, realPos);
                    Canvas.Children.Add(numMaitre);
                    def.IdLabel = numMaitre;
                }
                // Marqueurs Bleus Miroir
                else if (def.Type == BeamPointType.BlueSlave)
                {
                    // Slave points get a small black dot that ignores hit testing. Clicks on that
                    // spot reach the draggable handle on top of it instead.
                    var pointMiroir = new Ellipse { Width = 4, Height = 4, Fill = Brushes.Black, StrokeThickness = 0, Tag = "ProfilMarker", IsHitTestVisible = false };
                    PositionnerCentré(pointMiroir, def.ContextPoints[def.Index]);
                    Canvas.Children.Add(pointMiroir);
                    def.StaticMarker = pointMiroir;
                }

                // Masters and slaves are blue and green handles are lime green. Yellow only
                // appears for a def of some other type, such as one added by the helpers.
                var baseBrush = (def.Type == BeamPointType.BlueMaster || def.Type == BeamPointType.BlueSlave) ? Brushes.Blue : Brushes.Yellow;
                if (def.Type == BeamPointType.GreenHandle) baseBrush = Brushes.LimeGreen;

                // Surface handles are squares and bottom handles are circles. All of them start
                // hidden until the surface hit zone is clicked.
                Shape handle = def.IsTop ? (Shape)new System.Windows.Shapes.Rectangle { Width = 8, Height = 8, Fill = baseBrush, Stroke = Brushes.Black, StrokeThickness = 1 }
                                         : (Shape)new Ellipse { Width = 8, Height = 8, Fill = baseBrush, Stroke = Brushes.Black, StrokeThickness = 1 };

                handle.Cursor = Cursors.Hand;
                handle.Visibility = Visibility.Hidden;
                
                string ttText = GenererTooltipTexte(def);
                if (!string.IsNullOrEmpty(ttText)) handle.ToolTip = new ToolTip { Content = new TextBlock { Text = ttText } };
                
                def.VisualElement = handle;
                PositionnerCentré(handle, def.ContextPoints[def.Index]);
                Panel.SetZIndex(handle, 100);
                Canvas.Children.Add(handle);

                // In pedagogical or exam mode the handles exist but get no mouse handlers, and the
                // hit zone never shows them. The profile is then effectively read-only.
                if (!isExamen)
                {
                    // These locals are declared inside the loop, so each handle's lambdas capture
                    // their own drag flag, pivot radius and guide line.
                    bool isDragging = false;
                    double pivotRadius = 0;
                    Line guideFaisceau = null;

                    handle.MouseLeftButtonDown += (s, e) =>
                    {
                        isDragging = true;
                        // The slave's drag radius is fixed at press time as the current
                        // surface-to-bottom distance. Moving the slave then changes only the beam
                        // angle, not the thickness.
                        if (def.Type == BeamPointType.BlueSlave && def.LinkedDef != null)
                        {
                            Point pMaitre = pointsSurface[def.LinkedDef.Index];
                            Point pEsc = pointsFond[def.Index];
                            pivotRadius = (pEsc - pMaitre).Length;
                        }

                        if (def.Type == BeamPointType.BlueMaster || def.Type == BeamPointType.BlueSlave)
                        {
                            if (def.LinkedDef != null)
                            {
                                guideFaisceau = CreerGuideFaisceau();
                                guideFaisceau.Tag = "ProfilGuide";
                                if (def.Type == BeamPointType.BlueMaster)
                                    MettreAJourGuideFaisceau(guideFaisceau, pointsSurface[def.Index], pointsFond[def.LinkedDef.Index], pointsSurface, def.Index, 4d);
                                else
                                    MettreAJourGuideFaisceau(guideFaisceau, pointsSurface[def.LinkedDef.Index], pointsFond[def.Index], pointsSurface, def.LinkedDef.Index, 4d);
                            }
                        }
                        else if (def.Type == BeamPointType.GreenHandle && def.Index < pointsSurface.Count && def.Index < pointsFond.Count)
                        {
                            guideFaisceau = CreerGuideFaisceau();
                            guideFaisceau.Tag = "ProfilGuide";
                            MettreAJourGuideFaisceau(guideFaisceau, pointsSurface[def.Index], pointsFond[def.Index], pointsSurface, def.Index, 4d);
                        }
                        // Capturing the mouse keeps MouseMove arriving when the cursor leaves the
                        // 8-pixel handle. Marking the event handled stops the canvas handler from
                        // hiding the handles and removing the guide just created.
                        handle.CaptureMouse(); e.Handled = true;
                    };

                    handle.MouseRightButtonDown += (s, e) =>
                    {
                        // Only green handles and blue masters open the point menu. Right-clicks on
                        // slaves pass through unhandled.
                        if (def.Type == BeamPointType.GreenHandle || def.Type == BeamPointType.BlueMaster)
                        {
                            e.Handled = true;
                            AfficherMenuPoint(def, handleDefinitions);
                        }
                    };

                    handle.MouseMove += (s, e) =>
                    {
                        if (!isDragging) return;

                        // Annuler le pivotement permanent de la Path pour ne plus l'écraser
                        Canvas.SetLeft(surfacePath, 0);
                        Canvas.SetTop(surfacePath, 0);
                        // The position is taken relative to the Canvas, the same space the
                        // PointCollections use, so it can be written straight into them.
                        Point mousePos = e.GetPosition(Canvas);

                        if (def.Type == BeamPointType.GreenHandle)
                        {
                            // A green handle moves only its own vertex. The smooth surface
                            // geometry is rebuilt only when that vertex belongs to the surface
                            // collection; the bottom polyline redraws from the shared collection
                            // by itself.
                            def.ContextPoints[def.Index] = mousePos;
                            PositionnerCentré(handle, mousePos);
                            def.OnPositionChanged?.Invoke(mousePos);

                            if (def.IsTop)
                                surfacePath.Data = GetSmoothGeometry(pointsSurface, 0.5);

                            if (guideFaisceau != null && def.Index < pointsSurface.Count && def.Index < pointsFond.Count) MettreAJourGuideFaisceau(guideFaisceau, pointsSurface[def.Index], pointsFond[def.Index], pointsSurface, def.Index, 4d);
                        }
                        else if (def.Type == BeamPointType.BlueMaster)
                        {
                            // The delta must be taken before the master's point is overwritten.
                            // For example, a master going from (100,50) to (110,55) gives (10,5),
                            // which moves the linked bottom point from (100,70) to (110,75) and
                            // keeps the pair's offset.
                            Vector delta = mousePos - def.ContextPoints[def.Index];
                            def.ContextPoints[def.Index] = mousePos;
                            PositionnerCentré(handle, mousePos);

                            if (def.StaticMarker != null)
                            {
                                Canvas.SetLeft(def.StaticMarker, mousePos.X - (def.StaticMarker.Width / 2));
                                Canvas.SetTop(def.StaticMarker, mousePos.Y - def.StaticMarker.Height);
                            }
                            if (def.IdLabel != null) PositionnerLabel(def.IdLabel, mousePos);

                            if (def.LinkedDef != null)
                            {
                                // The linked bottom handle, its dot and its position callback are
                                // all updated, so both halves of the pair stay consistent during a
                                // drag.
                                def.LinkedDef.ContextPoints[def.LinkedDef.Index] += delta;
                                if (def.LinkedDef.VisualElement != null) PositionnerCentré(def.LinkedDef.VisualElement, def.LinkedDef.ContextPoints[def.LinkedDef.Index]);
                                if (def.LinkedDef.StaticMarker != null) PositionnerCentré(def.LinkedDef.StaticMarker, def.LinkedDef.ContextPoints[def.LinkedDef.Index]);
                                def.LinkedDef.OnPositionChanged?.Invoke(def.LinkedDef.ContextPoints[def.LinkedDef.Index]);
                                
                                if (guideFaisceau != null) MettreAJourGuideFaisceau(guideFaisceau, mousePos, def.LinkedDef.ContextPoints[def.LinkedDef.Index], pointsSurface, def.Index, 4d);
                            }

                            def.OnPositionChanged?.Invoke(mousePos);

                            if (def.IsTop)
                                surfacePath.Data = GetSmoothGeometry(pointsSurface, 0.5);
                        }
                        else if (def.Type == BeamPointType.BlueSlave)
                        {
                            if (def.LinkedDef != null && pivotRadius > 0)
                            {
                                Point pMaitre = pointsSurface[def.LinkedDef.Index];
                                Vector directionSouris = mousePos - pMaitre;

                                // The mouse direction from the master is normalised and scaled to
                                // the stored radius. For example, a master at (100,50), a radius
                                // of 20 and the mouse at (130,50) give the locked point (120,50).
                                // When the mouse sits exactly on the master the vector has no
                                // direction, so the move is skipped.
                                if (directionSouris.Length > 0)
                                {
                                    directionSouris.Normalize();
                                    Point pVerrouille = pMaitre + (directionSouris * pivotRadius);

                                    def.ContextPoints[def.Index] = pVerrouille;
                                    PositionnerCentré(handle, pVerrouille);

                                    if (def.StaticMarker != null) PositionnerCentré(def.StaticMarker, pVerrouille);
                                    def.OnPositionChanged?.Invoke(pVerrouille);

                                    if (guideFaisceau != null) MettreAJourGuideFaisceau(guideFaisceau, pMaitre, pVerrouille, pointsSurface, def.LinkedDef.Index, 4d);
                                }
                            }
                            else
                            {
                                // Without a link, or when the bottom point started on top of its
                                // master (radius 0), the slave simply follows the mouse.
                                def.ContextPoints[def.Index] = mousePos;
                                PositionnerCentré(handle, mousePos);
                                def.OnPositionChanged?.Invoke(mousePos);

                                if (def.StaticMarker != null)
                                {
                                    PositionnerCentré(def.StaticMarker, mousePos);
                                }

                                if (guideFaisceau != null && def.LinkedDef != null)
                                    MettreAJourGuideFaisceau(guideFaisceau, pointsSurface[def.LinkedDef.Index], mousePos, pointsSurface, def.LinkedDef.Index, 4d);
                            }
                        }

                        // Rafraîchir le cache partagé avec MesureLongitudinal
                        RefreshCurrentSurfaceCaches();
                    };

                    handle.MouseLeftButtonUp += (s, e) =>
                    {
                        isDragging = false;
                        // Releasing the capture hands mouse input back to the rest of the canvas
                        // once the drag ends.
                        handle.ReleaseMouseCapture();

                        // Le guide des poignées du profil reste affiché jusqu'au prochain clic sur le canvas
                        if (guideFaisceau != null)
                        {
                            if (def.Type == BeamPointType.BlueMaster || def.Type == BeamPointType.BlueSlave || def.Type == BeamPointType.GreenHandle)
                            {
                                // The guide line stays on the canvas. Only the local reference is
                                // dropped, and the canvas click handler later removes every line
                                // tagged "ProfilGuide".
                                guideFaisceau = null;
                            }
                            else
                            {
                                Canvas.Children.Remove(guideFaisceau);
                                guideFaisceau = null;
                            }
                        }
                       
                        e.Handled = true;
                    };
                }
            }

            if (!isExamen)
            {
                // Marking the event handled stops it from bubbling to the Canvas handler below,
                // which would otherwise hide the handles it just showed. An armed probe placement
                // leaves the click to the canvas.
                surfacePolyline.MouseLeftButtonDown += (s, e) => { if (_enModePosePalpeur) return; foreach (var h in handleDefinitions) if (h.VisualElement != null) h.VisualElement.Visibility = Visibility.Visible; e.Handled = true; };
                if (_profilCanvasClickHandler != null) Canvas.MouseLeftButtonDown -= _profilCanvasClickHandler;
                _profilCanvasClickHandler = (s, e) => {
                    foreach (var h in handleDefinitions) if (h.VisualElement != null) h.VisualElement.Visibility = Visibility.Hidden;
                    var gList = new List<UIElement>();
                    // Guides are gathered into a separate list first, because removing items from
                    // Canvas.Children while enumerating it would throw.
                    foreach (var child in Canvas.Children) if (child is Line gLine && gLine.Tag as string == "ProfilGuide") gList.Add(gLine);
                    foreach (var gObj in gList) Canvas.Children.Remove(gObj);
                };
                Canvas.MouseLeftButtonDown += _profilCanvasClickHandler;
            }

            // Génération des BrisureRect au départ (Premier et Dernier point)
            if (pointsSurface.Count > 0)
            {
                // Break marks are generated only at the two ends of the profile. With a single
                // measure, both calls receive the same pair of handles.
                int lastIndex = pointsSurface.Count - 1;

                HandleDef firstTop = handleDefinitions.FirstOrDefault(h => h.IsTop && h.Index == 0);
                HandleDef firstBot = handleDefinitions.FirstOrDefault(h => !h.IsTop && h.Index == 0);
                HandleDef lastTop = handleDefinitions.FirstOrDefault(h => h.IsTop && h.Index == lastIndex);
                HandleDef lastBot = handleDefinitions.FirstOrDefault(h => !h.IsTop && h.Index == lastIndex);

                GenererBrisure(firstTop, firstBot, handleDefinitions, false, isExamen);
                GenererBrisure(lastTop, lastBot, handleDefinitions, false, isExamen);
            }

            // 10. Indicateur d'échelle
            double maxEp = listeMesures.Max(m => m.Epaisseur);
            // The scale indicator sits 100 units left of the visual origin and 150 units below
            // startY plus the largest thickness scaled by scaleY.
            AddScaleIndicator(new Point(visualCenterX - 100, startY + (maxEp * scaleY) + 150), 30);

            // These are the live collections the polylines and handles edit, so they keep tracking
            // later drags.
            _currentSurfacePointCollection = pointsSurface;
            _currentBottomPointCollection = pointsFond;

            // ── Compatibilité RefreshMesureTable (legacy profil simple) ──
            _currentSurfacePoints = pointsSurface.ToList();
            // ToList makes snapshots, so these lists keep the positions from draw time and do not
            // see later drags.
            _currentBottomPoints = pointsFond.ToList();

            // ExtraireProfilVersTableauAvance reads this list. It refers to the handles of the
            // most recent non-empty draw.
            _activeHandles = handleDefinitions;
            // Yellow couple insertion belongs to the simple profile; a callback left by an earlier
            // simple profile would insert into its cleared point lists.
            _insererCoupleJauneCallback = null;

            // Fills the shared caches once so they are valid before any drag happens.
            RefreshCurrentSurfaceCaches();
        }

        /// <summary>
        /// Rebuilds the measurement table from the current on-canvas handle positions by inverting
        /// the drawing formulas, then replaces the parent window's list.
        /// </summary>
        public void ExtraireProfilVersTableauAvance()
        {
            // Does nothing without a parent window or without handles from a previous draw.
            if (ParentWindow == null || _activeHandles == null || _activeHandles.Count == 0) return;

            double A_Abs = 0;
            // The X origin comes from the first handle carrying an "a" line. Failing that it comes
            // from the first handle with a V element, and failing both from the first handle in
            // the list.
            var masterHandle = _activeHandles.FirstOrDefault(h => h.Petita_Line != null);

            // Utilitaire pour lire l'angle actuel d'un visuel SANS jamais inverser le signe
            double GetAngle(UIElement element)
            {
                if (element == null) return 0;
                // Reads either a bare RotateTransform or the first rotation in a TransformGroup,
                // the shape AppliquerRotation creates. Any other transform reads as 0.
                if (element.RenderTransform is RotateTransform rt) return rt.Angle;
                if (element.RenderTransform is TransformGroup tg)
                    return tg.Children.OfType<RotateTransform>().FirstOrDefault()?.Angle ?? 0;
                return 0;
            }

            // 1. Déterminer le point A global (Origine théorique)
            if (masterHandle != null)
            {
                A_Abs = masterHandle.ContextPoints[masterHandle.Index].X;
            }
            else
            {
                var vHandle = _activeHandles.FirstOrDefault(h => h.V_VisualElement != null);
                if (vHandle != null) A_Abs = vHandle.ContextPoints[vHandle.Index].X;
                else A_Abs = _activeHandles.First().ContextPoints[_activeHandles.First().Index].X;
            }

            // 2. Construire la nouvelle collection triée
            var newCollection = new ObservableCollection<MesureProfil>();

            // Trier strictement selon la position X réelle dans le Canvas pour que VA voie les vraies distances
            var surfaceHandles = _activeHandles.Where(h => h.IsTop).OrderBy(h => h.ContextPoints[h.Index].X).ToList();

            // Surface handles are sorted by their current canvas X, so after drags the rows follow
            // the on-screen left-to-right order rather than the original indices.
            foreach (var hSurf in surfaceHandles)
            {
                Point pSurf = hSurf.ContextPoints[hSurf.Index];
                // The bottom partner is found by matching index in a different collection, which
                // skips surface entries that share the same Index.
                var hFond = _activeHandles.FirstOrDefault(h => !h.IsTop && h.Index == hSurf.Index && h.ContextPoints != hSurf.ContextPoints);

                if (hFond != null)
                {
                    Point pFond = hFond.ContextPoints[hFond.Index];

                    // Formatage : C'est ICI que l'on recrée "Num0"
                    string num = (hSurf.Type == BeamPointType.BlueMaster && hSurf.SourceData != null)
                                 ? hSurf.SourceData.NumPoint
                                 : $"I-{hSurf.Index}";

                    // The horizontal position is the canvas offset from the origin handle divided
                    // by a fixed factor, and it is rounded to 0.1 when stored.
                    double positionX = (pSurf.X - A_Abs) / Constants.PxPerMm;
                    // The depth inverts vY = startY + PositionY × scaleY. For example, startY 100,
                    // scaleY 2 and a surface Y of 130 give 15.
                    double profondeur_mm = (pSurf.Y - _cachedStartY) / _cachedScaleY;

#pragma warning disable CS0618
                    // The thickness is the straight distance between the surface and bottom
                    // points, divided by the cached vertical scale.
                    double epaisseur_mm = Maths.Distance(pSurf.X, pSurf.Y, pFond.X, pFond.Y) / _cachedScaleY;
#pragma warning restore CS0618

                    // Recovers Delta as the direction from the surface point to the bottom point
                    // in degrees, matching how the drawing used it. A bottom point straight below
                    // gives 90, and one straight to the right gives 0.
                    double ang = Math.Atan2(pFond.Y - pSurf.Y, pFond.X - pSurf.X) * (180.0 / Math.PI);

                    // FORMATAGE DES ATTRIBUTS : RECONSTRUCTION DES CLÉS EXACTES POUR LE XML
                    var attributes = new List<string>();

                    // La clé DOIT être exactement "a" pour être lue par le "ReadXml" standard
                    if (hSurf.Petita_Line != null || Math.Abs(positionX) < 0.1)
                        attributes.Add("a");

                    // The tags are rebuilt in the same "KEY@angle" form, joined with '|', that
                    // ExtraireAngle parses. A comma produced by the F1 format is turned back into
                    // a dot when the tags are read.
                    if (hSurf.V_VisualElement != null) attributes.Add($"V@{GetAngle(hSurf.V_VisualElement):F1}");
                    // The axis angle is read from its end points, which the pivot drag moves:
                    // the clockwise tilt from vertical of the bottom-to-top direction.
                    if (hSurf.IsWeldAxis && hSurf.WeldAxisLine is Line ax) attributes.Add($"AXE@{Math.Atan2(ax.X1 - ax.X2, ax.Y2 - ax.Y1) * (180.0 / Math.PI):F1}");
                    if (hSurf.IsWeldEdge) attributes.Add("BORD");

                    // Epaisseur and EpCorrigee both get the same measured value, rounded to two
                    // decimals.
                    newCollection.Add(new MesureProfil
                    {
                        NumPoint = num, // "Num0", "I-1"...
                        PositionX = Math.Round(positionX, 1),
                        PositionY = Math.Round(profondeur_mm, 1),
                        PointOrigine = string.Join("|", attributes), // "a|V@-90|AXE@0|BORD"
                        Delta = Math.Round(ang, 1),
                        Epaisseur = Math.Round(epaisseur_mm, 2),
                        EpCorrigee = Math.Round(epaisseur_mm, 2)
                    });
                }
            }

            // 3. Affectation à la fenêtre parente (Rendu immédiat)
            if (ParentWindow != null)
            {
                // The list is replaced rather than edited in place, and the grid is pointed at the
                // new instance directly, so the table shows the result even where no binding picks
                // up the property change.
                ParentWindow.ListeMesuresProfilUTAvance = newCollection;
 
                if (ParentWindow.DataGridMesuresProfilUTAvance != null)
                {
                    ParentWindow.DataGridMesuresProfilUTAvance.ItemsSource = newCollection;
                    ParentWindow.DataGridMesuresProfilUTAvance.Items.Refresh();
                }
 
                // The confirmation appears after every successful rebuild, even when no row was
                // produced because no bottom partners were found.
                MessageBox.Show("Profil Avancé sauvegardé !", "Succès");
            }
        }
    }
}
