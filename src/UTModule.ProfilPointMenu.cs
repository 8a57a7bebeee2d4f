/*
 * Builds the per-point context menu of the weld-profile editor, plus the measuring and drawing
 * helpers it uses. Each menu action adds or strips the WPF visuals hung on a HandleDef and keeps
 * the shared allHandles list and the point collections in step. Deleting a couple also rebuilds
 * the smoothed profile path, and that action and V removal both recompute the V label.
 * MettreAJourDistanceV links the reference V to the weld axis through CalculerDistanceMetal, which
 * clips profile segments with InterpolatePointOnSegment and converts units to millimetres. The
 * remaining methods place axes, circles, angular dimensions and editable labels on the canvas,
 * layered by Z index and wired through the context's AttachEventsToElement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public partial class UTModule
    {
        /// <summary>
        /// A new ContextMenu is built on every call, so each header, weight and handler reflects
        /// the handle's state when the menu opens. The handlers capture handleClicked and
        /// allHandles and change them later, at click time. Removals from allHandles change what
        /// later lookups over that shared list can find.
        /// </summary>
        private void AfficherMenuPoint(HandleDef handleClicked, List<HandleDef> allHandles)
        {
            ContextMenu menu = new ContextMenu();
            
            // Both labels wire to the same DefinirAxeSurPoint call; only the header and the bold
            // weight depend on IsWeldAxis.
            string labelText = handleClicked.IsWeldAxis ? "Supprimer l'Axe Soudure" : "Définir l'Axe Soudure ICI";
            MenuItem itemWeldAxis = new MenuItem { Header = labelText };
            if (handleClicked.IsWeldAxis) itemWeldAxis.FontWeight = FontWeights.Bold; 
            
            itemWeldAxis.Click += (s, e) => {
                DefinirAxeSurPoint(handleClicked, allHandles);
            };
            menu.Items.Add(itemWeldAxis);
            
            // A V counts as present when V_VisualElement is set. The other three V fields are
            // checked one by one on removal because any of them may be null.
            bool hasV = handleClicked.V_VisualElement != null;
            MenuItem itemReferenceV = new MenuItem();

            if (hasV) {
                itemReferenceV.Header = "Supprimer le V";
                itemReferenceV.FontWeight = FontWeights.Bold;
                itemReferenceV.Click += (s, e) => {
                    if(handleClicked.V_VisualElement != null) Canvas.Children.Remove(handleClicked.V_VisualElement);
                    if(handleClicked.V_Tige != null) Canvas.Children.Remove(handleClicked.V_Tige);
                    if(handleClicked.V_Label != null) Canvas.Children.Remove(handleClicked.V_Label);
                    if(handleClicked.V_LabelContainer != null) Canvas.Children.Remove(handleClicked.V_LabelContainer);
                    
                    // Nulling the fields after removing the visuals makes the next menu offer
                    // placement again, and MettreAJourDistanceV no longer picks this handle as the
                    // reference.
                    handleClicked.V_VisualElement = null;
                    handleClicked.V_Tige = null;
                    handleClicked.V_Label = null;
                    handleClicked.V_LabelContainer = null;
                    
                    // Recomputes the label from whichever handle still holds a V; if none does, it
                    // returns without changes.
                    MettreAJourDistanceV(allHandles);
                };
            } else {
                itemReferenceV.Header = "Placer le V (Réf) ICI";
                itemReferenceV.Click += (s, e) => {
                    DefinirVSurPoint(handleClicked, allHandles);
                };
            }
            menu.Items.Add(itemReferenceV);
            menu.Items.Add(new Separator());

            // The 'a' mark is keyed on Petita_Line, and removing it clears the line, arrow and
            // label together.
            bool hasPetita = handleClicked.Petita_Line != null;
            MenuItem itemPetita = new MenuItem();
            
            if (hasPetita) {
                itemPetita.Header = "Supprimer 'a'";
                itemPetita.FontWeight = FontWeights.Bold;
                itemPetita.Click += (s, e) => {
                    if(handleClicked.Petita_Line != null) Canvas.Children.Remove(handleClicked.Petita_Line);
                    if(handleClicked.Petita_Arrow != null) Canvas.Children.Remove(handleClicked.Petita_Arrow);
                    if(handleClicked.Petita_Label != null) Canvas.Children.Remove(handleClicked.Petita_Label);
                    handleClicked.Petita_Line = null; 
                    handleClicked.Petita_Arrow = null; 
                    handleClicked.Petita_Label = null;
                };
            } else {
                itemPetita.Header = "Placer 'a' ICI";
                itemPetita.Click += (s, e) => {
                    DefinirPetitaSurPoint(handleClicked, allHandles);
                };
            }
            menu.Items.Add(itemPetita);
            menu.Items.Add(new Separator());

            bool hasWeldEdge = handleClicked.WeldLine != null;
            MenuItem itemWeldEdge = new MenuItem();

            if (hasWeldEdge) {
                itemWeldEdge.Header = "Supprimer ce Bord Soudure";
                itemWeldEdge.FontWeight = FontWeights.Bold;
                // Besides the canvas visuals, the edge's green handle is dropped from allHandles,
                // so later lookups over the list no longer reach it. IsWeldEdge is cleared so the
                // flag matches the now-null visuals.
                itemWeldEdge.Click += (s, e) => {
                    if(handleClicked.WeldLine != null) Canvas.Children.Remove(handleClicked.WeldLine);
                    if(handleClicked.WeldCircle != null) Canvas.Children.Remove(handleClicked.WeldCircle);
                    if(handleClicked.WeldGreenHandle != null) {
                        if(handleClicked.WeldGreenHandle.VisualElement != null) Canvas.Children.Remove(handleClicked.WeldGreenHandle.VisualElement);
                        allHandles.Remove(handleClicked.WeldGreenHandle);
                    }
                    handleClicked.WeldLine = null; 
                    handleClicked.WeldCircle = null; 
                    handleClicked.WeldGreenHandle = null;
                    handleClicked.IsWeldEdge = false; 
                };
            } else {
                itemWeldEdge.Header = "Ajouter un Bord Soudure";
                itemWeldEdge.Click += (s, e) => { 
                    AjouterBordSoudure(handleClicked, allHandles);
                    // IsWeldEdge is set here whatever AjouterBordSoudure did. The next menu's
                    // choice still follows WeldLine, not this flag.
                    handleClicked.IsWeldEdge = true; 
                };
            }
            menu.Items.Add(itemWeldEdge);

            // Deleting a couple is offered only on free yellow points. The partner is the yellow
            // handle with the same Index on the opposite side (IsTop differs). When it is absent,
            // only the clicked handle is removed.
            if (handleClicked.Type == BeamPointType.YellowFree)
            {
                menu.Items.Add(new Separator());
                MenuItem itemDeleteCoupleFromMenu = new MenuItem();
                itemDeleteCoupleFromMenu.Header = "❌ Supprimer ce couple de points";
                itemDeleteCoupleFromMenu.Foreground = System.Windows.Media.Brushes.DarkRed;
                itemDeleteCoupleFromMenu.Click += (s, e) => {
                    HandleDef oppHandle = allHandles.FirstOrDefault(h => h.Index == handleClicked.Index && h.IsTop != handleClicked.IsTop && h.Type == BeamPointType.YellowFree);
                    List<HandleDef> coupleHandles = new List<HandleDef> { handleClicked };
                    if (oppHandle != null) coupleHandles.Add(oppHandle);

                    // Every visual either handle may own is detached. The green handles of its
                    // weld edge and weld axis are also taken out of allHandles.
                    foreach (var h in coupleHandles)
                    {
                        if (h.V_VisualElement != null) Canvas.Children.Remove(h.V_VisualElement);
                        if (h.V_Tige != null) Canvas.Children.Remove(h.V_Tige);
                        if (h.V_Label != null) Canvas.Children.Remove(h.V_Label);
                        if (h.V_LabelContainer != null) Canvas.Children.Remove(h.V_LabelContainer);
                        if (h.Petita_Line != null) Canvas.Children.Remove(h.Petita_Line);
                        if (h.Petita_Arrow != null) Canvas.Children.Remove(h.Petita_Arrow);
                        if (h.Petita_Label != null) Canvas.Children.Remove(h.Petita_Label);
                        if (h.Petita_ProbeVisual != null) Canvas.Children.Remove(h.Petita_ProbeVisual as UIElement);
                        if (h.WeldLine != null) Canvas.Children.Remove(h.WeldLine);
                        if (h.WeldCircle != null) Canvas.Children.Remove(h.WeldCircle);
                        if (h.WeldGreenHandle != null) {
                            if (h.WeldGreenHandle.VisualElement != null) Canvas.Children.Remove(h.WeldGreenHandle.VisualElement);
                            allHandles.Remove(h.WeldGreenHandle);
                        }
                        if (h.WeldAxisLine != null) Canvas.Children.Remove(h.WeldAxisLine);
                        if (h.WeldAxisLabel != null) Canvas.Children.Remove(h.WeldAxisLabel);
                        if (h.WeldAxisGreenHandle != null) {
                            if (h.WeldAxisGreenHandle.VisualElement != null) Canvas.Children.Remove(h.WeldAxisGreenHandle.VisualElement);
                            allHandles.Remove(h.WeldAxisGreenHandle);
                        }
                        if (h.VisualElement != null) Canvas.Children.Remove(h.VisualElement);
                        if (h.StaticMarker != null) Canvas.Children.Remove(h.StaticMarker);
                        if (h.IdLabel != null) Canvas.Children.Remove(h.IdLabel);
                    }
                    
                    // The clicked handle's IsTop decides which collection counts as top and which
                    // as bottom. Without a partner, the partner's side stays null and is skipped.
                    int idx = handleClicked.Index;
                    PointCollection targetCollectionTop = handleClicked.IsTop ? handleClicked.ContextPoints : (oppHandle != null ? oppHandle.ContextPoints : null);
                    PointCollection targetCollectionBottom = handleClicked.IsTop ? (oppHandle != null ? oppHandle.ContextPoints : null) : handleClicked.ContextPoints;

                    // The Count guard skips a collection that is already too short for idx instead
                    // of throwing.
                    if (targetCollectionTop != null && idx < targetCollectionTop.Count) targetCollectionTop.RemoveAt(idx);
                    if (targetCollectionBottom != null && idx < targetCollectionBottom.Count) targetCollectionBottom.RemoveAt(idx);

                    // After RemoveAt, every later point has moved down one slot, so handles on the
                    // same collections (matched by reference) with a larger Index are decremented.
                    // Example: removing idx 2 from five points turns handles 3 and 4 into 2 and 3.
                    // The couple itself keeps Index idx and leaves the list only afterwards.
                    foreach (var other in allHandles)
                    {
                        if (other.ContextPoints == targetCollectionTop && other.Index > idx) other.Index--;
                        if (other.ContextPoints == targetCollectionBottom && other.Index > idx) other.Index--;
                    }

                    foreach (var h in coupleHandles) allHandles.Remove(h);
                    
                    // Only the first Path tagged ProfilSurfaceLisse is rebuilt, and only from the
                    // top collection. Nothing is rebuilt when there was no top collection.
                    foreach (UIElement child in Canvas.Children)
                    {
                        if (child is System.Windows.Shapes.Path p && p.Tag as string == "ProfilSurfaceLisse" && targetCollectionTop != null)
                        {
                            p.Data = GetSmoothGeometry(targetCollectionTop, 0.5); 
                            break;
                        }
                    }

                    // Caches are refreshed first, then the V label is recomputed against the
                    // shortened collections.
                    RefreshCurrentSurfaceCaches();
                    MettreAJourDistanceV(allHandles);
                };
                menu.Items.Add(itemDeleteCoupleFromMenu);
            }

            // The insert entry appears only when an insertion callback has been supplied.
            if (_insererCoupleJauneCallback != null)
            {
                menu.Items.Add(new Separator());
                MenuItem itemInsertCoupleFromMenu = new MenuItem();
                itemInsertCoupleFromMenu.Header = "➕ Ajouter un couple de points après";
                itemInsertCoupleFromMenu.Foreground = System.Windows.Media.Brushes.DarkGreen;
                itemInsertCoupleFromMenu.Click += (s, e) => {
                    // The new couple goes halfway to the next point's X, or 30 units to the right
                    // when this is the last point, and Y is copied from the current point.
                    // Example: X 100 with next X 140 gives 120. The callback performs the actual
                    // insertion.
                    var currentPoint = handleClicked.ContextPoints[handleClicked.Index];
                    double newX = currentPoint.X + 30.0;
                    if (handleClicked.Index + 1 < handleClicked.ContextPoints.Count) {
                        double nextX = handleClicked.ContextPoints[handleClicked.Index + 1].X;
                        newX = (currentPoint.X + nextX) / 2.0;
                    }
                    this._insererCoupleJauneCallback(new System.Windows.Point(newX, currentPoint.Y));
                };
                menu.Items.Add(itemInsertCoupleFromMenu);
            }

            menu.Items.Add(new Separator());
            MenuItem itemValidationProfilAvance = new MenuItem();
            itemValidationProfilAvance.Header = "💾 Figer le tracé vers Tableau Avancé";
            itemValidationProfilAvance.FontWeight = FontWeights.Bold;
            itemValidationProfilAvance.Foreground = System.Windows.Media.Brushes.DarkBlue;
            itemValidationProfilAvance.Click += (s, e) => {
                // Extraction overwrites the advanced-profile table, so it runs only after an
                // explicit Yes.
                var result = MessageBox.Show("Cela va écraser les données du tableau 'Profil Avancé' avec la géométrie actuelle.\nContinuer ?", "Extraction du Profil", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes) ExtraireProfilVersTableauAvance();
            };
            menu.Items.Add(itemValidationProfilAvance);

            // Anchoring the menu to the handle's visual places it at that point before it opens.
            menu.PlacementTarget = handleClicked.VisualElement;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Finds the first handle carrying a V and the first weld-axis handle, then writes the
        /// metal length between their X positions into the V label. The length is measured along
        /// the V handle's own point collection, even when the axis lies on the other one, because
        /// only the axis's X is used. Without an axis the label is emptied but still repositioned.
        /// </summary>
        private void MettreAJourDistanceV(List<HandleDef> allHandles)
        {
            HandleDef refV = allHandles.FirstOrDefault(h => h.V_VisualElement != null);
            HandleDef axeSoudure = allHandles.FirstOrDefault(h => h.IsWeldAxis);

            // Returns without touching anything when there is no V or its label parts are missing.
            if (refV == null || refV.V_LabelContainer == null || refV.V_Label == null) return;

            double vX = refV.ContextPoints[refV.Index].X;

            if (axeSoudure == null)
            {
                refV.V_Label.Text = "";
            }
            else
            {
                double axeX = axeSoudure.ContextPoints[axeSoudure.Index].X;
                double distMetal = CalculerDistanceMetal(refV.ContextPoints, vX, axeX);
                refV.V_Label.Text = $"// Axe: {distMetal:F1} mm"; 
            }

            // Measuring with an unbounded size updates DesiredSize for the current text before its
            // width is read for placement.
            refV.V_LabelContainer.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double labelWidth = refV.V_LabelContainer.DesiredSize.Width;
            double hypoDist = 80.0; 
            double yOffset = 35.0;  

            // The container is centred on the V's X, then shifted 40 left, and raised 115 (80 +
            // 35) above the point. Example: vX 300, width 100 and Y 500 give left 210 and top 385.
            Canvas.SetLeft(refV.V_LabelContainer, vX - (labelWidth / 2.0) - 40.0); 
            Canvas.SetTop(refV.V_LabelContainer, refV.ContextPoints[refV.Index].Y - hypoDist - yOffset); 
        }

        /// <summary>
        /// Returns the point on the polyline at targetX by linear interpolation on the first
        /// segment whose X span contains it; segments may run in either direction. Example:
        /// (0,10)-(10,20) at X 4 gives (4,14). Outside every span it returns the first point when
        /// targetX is left of it, otherwise the last point. With fewer than two points it returns
        /// (targetX, 0).
        /// </summary>
        private System.Windows.Point GetSurfacePointAtX(PointCollection points, double targetX)
        {
            if (points == null || points.Count < 2) return new System.Windows.Point(targetX, 0);
            for (int i = 0; i < points.Count - 1; i++)
            {
                System.Windows.Point p1 = points[i]; System.Windows.Point p2 = points[i + 1];
                double minX = Math.Min(p1.X, p2.X); 
                double maxX = Math.Max(p1.X, p2.X);

                if (targetX >= minX && targetX <= maxX)
                {
                    if (p2.X == p1.X) return new System.Windows.Point(targetX, p1.Y);
                    double slope = (p2.Y - p1.Y) / (p2.X - p1.X);
                    return new System.Windows.Point(targetX, p1.Y + slope * (targetX - p1.X));
                }
            }
            if (targetX < points[0].X) return points[0];
            return points[points.Count - 1];
        }

        /// <summary>
        /// Sums the true lengths of the polyline pieces lying between x1 and x2, given in either
        /// order, and converts the total from WPF units to millimetres. With fewer than two points
        /// it returns 0.
        /// </summary>
        private double CalculerDistanceMetal(PointCollection points, double x1, double x2)
        {
            if (points == null || points.Count < 2) return 0;
            double searchMinX = Math.Min(x1, x2);
            double searchMaxX = Math.Max(x1, x2);
            double totalLength = 0.0;

            for (int i = 0; i < points.Count - 1; i++)
            {
                System.Windows.Point p1 = points[i];
                System.Windows.Point p2 = points[i + 1];
                double segMinX = Math.Min(p1.X, p2.X); double segMaxX = Math.Max(p1.X, p2.X);
                // Segments entirely outside the range are skipped, and overlaps narrower than
                // 0.0001 add nothing and are skipped too.
                if (segMaxX < searchMinX || segMinX > searchMaxX) continue;

                double intersectMinX = Math.Max(segMinX, searchMinX);
                double intersectMaxX = Math.Min(segMaxX, searchMaxX);
                if (intersectMaxX - intersectMinX < 0.0001) continue;

                // Each overlapping segment is clipped at the range edges so only the part inside
                // counts. Its Euclidean length, not just its X width, is added.
                System.Windows.Point clipP1 = InterpolatePointOnSegment(p1, p2, intersectMinX);
                System.Windows.Point clipP2 = InterpolatePointOnSegment(p1, p2, intersectMaxX);
                totalLength += (clipP2 - clipP1).Length;
            }
            // WPF units are 1/96 inch, so 96 / 25.4 = 3.7795... units make one millimetre.
            // Example: a segment (0,0)-(30,40) fully in range is 50 units, about 13.2 mm.
            return (totalLength / Constants.PxPerMm);
        }

        /// <summary>
        /// Interpolates along the line through A and B, so a targetX outside A..B extrapolates.
        /// When A and B share X within 0.0001 the slope is undefined, and A's Y is returned
        /// instead.
        /// </summary>
        private System.Windows.Point InterpolatePointOnSegment(System.Windows.Point A, System.Windows.Point B, double targetX) {
            if (Math.Abs(B.X - A.X) < 0.0001) return new System.Windows.Point(targetX, A.Y);
            double ratio = (targetX - A.X) / (B.X - A.X);
            double targetY = A.Y + (B.Y - A.Y) * ratio;
            return new System.Windows.Point(targetX, targetY);
        }

        /// <summary>
        /// Gives the shortest distance from point to segment AB. The projection parameter t =
        /// (AP·AB)/|AB|² is clamped to 0..1 so the nearest point stays on the segment. Example: A
        /// (0,0), B (10,0) and P (15,5) give t 1.5, clamped to 1, and a distance of about 7.07. A
        /// near-zero segment is treated as the point A.
        /// </summary>
        private double DistancePointSegment(System.Windows.Point point, System.Windows.Point segA, System.Windows.Point segB) {
            Vector AB = segB - segA; 
            Vector AP = point - segA; 
            double ab2 = AB.LengthSquared;
            if (ab2 < 1e-10) return AP.Length;
            
            double t = Math.Max(0, Math.Min(1, Vector.Multiply(AP, AB) / ab2));
            System.Windows.Point proj = segA + (t * AB);
            return (point - proj).Length;
        }

        /// <summary>
        /// Draws two dashed lines through centre. Each runs between the points
        /// Maths.GetPointOnEllipse returns at an angle and at that angle plus 180, with radius
        /// rayonMax + 150. The horizontal line uses rotationDeg - 90 and the vertical one uses
        /// rotationDeg. Both sit at Z index 3, above the circles and the mask.
        /// </summary>
        private void TracerAxes(System.Windows.Point centre, double rayonMax, double rotationDeg)
        {
            double cercleSize = rayonMax + 150.0;
            var dash = new System.Windows.Media.DoubleCollection { 10.0, 2.0, 2.0, 2.0 }; 

            double angleH = rotationDeg - 90.0;
            var (hX1, hY1) = Maths.GetPointOnEllipse(centre.X, centre.Y, cercleSize, cercleSize, angleH);
            var (hX2, hY2) = Maths.GetPointOnEllipse(centre.X, centre.Y, cercleSize, cercleSize, angleH + 180.0);
            var lineH = new System.Windows.Shapes.Line { X1 = hX1, Y1 = hY1, X2 = hX2, Y2 = hY2, Stroke = System.Windows.Media.Brushes.Black, StrokeThickness = 0.5, StrokeDashArray = dash, Opacity = 0.5 }; 
            System.Windows.Controls.Panel.SetZIndex(lineH, 3); 
            Canvas.Children.Add(lineH);

            double angleV = rotationDeg;
            var (vX1, vY1) = Maths.GetPointOnEllipse(centre.X, centre.Y, cercleSize, cercleSize, angleV); 
            var (vX2, vY2) = Maths.GetPointOnEllipse(centre.X, centre.Y, cercleSize, cercleSize, angleV + 180.0);
            var lineV = new System.Windows.Shapes.Line { X1 = vX1, Y1 = vY1, X2 = vX2, Y2 = vY2, Stroke = System.Windows.Media.Brushes.Black, StrokeThickness = 0.5, StrokeDashArray = dash, Opacity = 0.5 }; 
            System.Windows.Controls.Panel.SetZIndex(lineV, 3); 
            Canvas.Children.Add(lineV);                       
            
            // Only the vertical line is passed to AttachEventsToElement; the horizontal one gets
            // no events from it.
            _context.AttachEventsToElement(lineV);
        }

        /// <summary>
        /// Centres an ellipse of diameter 2 × rayon on centre by offsetting Left and Top by rayon.
        /// Z index 0 keeps it under the characteristic circle and the mask. isFTU thickens the
        /// stroke to 2.5, and enPlein chooses a solid outline over a 4-2 dash.
        /// </summary>
        private void TracerCercleBase(System.Windows.Point centre, double rayon, bool enPlein, bool isFTU=false)
        {
            double diameter = rayon * 2.0;
            var cercle = new System.Windows.Shapes.Ellipse { 
                Width = diameter, Height = diameter, 
                Stroke = System.Windows.Media.Brushes.Black, 
                StrokeThickness = isFTU ? 2.5 : 1.0, 
                Opacity = 1, 
                // Fill explicite pour capturer la souris
                Fill = System.Windows.Media.Brushes.Transparent, 
                StrokeDashArray = enPlein ? null : new System.Windows.Media.DoubleCollection { 4.0, 2.0 } 
            }; 
            Canvas.SetLeft(cercle, centre.X - rayon); 
            Canvas.SetTop(cercle, centre.Y - rayon); 
            Panel.SetZIndex(cercle, 0); 
            
            cercle.Name = "CercleBase_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            
            Canvas.Children.Add(cercle); 
            _context.AttachEventsToElement(cercle);
        }

        /// <summary>
        /// Paints a white disc 20 units narrower than 2 × rayon, shifted 10 right and down so it
        /// stays concentric, giving a radius of rayon - 10. Example: rayon 100 gives a 180-wide
        /// disc at centre minus 90. At Z index 2 it covers what lies inside it at levels 0 and 1,
        /// while the axes at 3 still show.
        /// </summary>
        private void TracerCercleMasque(System.Windows.Point centre, double rayon) 
        { 
            double diameter = rayon * 2.0; 
            var cercle = new System.Windows.Shapes.Ellipse { Width = diameter - 20.0, Height = diameter - 20.0, Stroke = System.Windows.Media.Brushes.Transparent, Opacity = 1, Fill = System.Windows.Media.Brushes.White }; 
            Canvas.SetLeft(cercle, centre.X + 10.0 - rayon); 
            Canvas.SetTop(cercle, centre.Y + 10.0 - rayon); 
            Panel.SetZIndex(cercle, 2); 
            
            cercle.Name = "CercleMasque_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            
            Canvas.Children.Add(cercle); 
            _context.AttachEventsToElement(cercle);
        }

        /// <summary>
        /// Draws a red dotted (1-1) circle centred the same way as the base circle, at Z index 1
        /// between the base circle and the mask.
        /// </summary>
        private void TracerCercleCarac(System.Windows.Point centre, double rayon) { 
            double diameter = rayon * 2.0; 
            var cercle = new System.Windows.Shapes.Ellipse { 
                Width = diameter, Height = diameter, 
                Stroke = System.Windows.Media.Brushes.Red, 
                StrokeThickness = 0.5, 
                Opacity = 1, 
                // Fill explicite pour capturer la souris
                Fill = System.Windows.Media.Brushes.Transparent, 
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 1.0, 1.0 } 
            }; 
            Canvas.SetLeft(cercle, centre.X - rayon); 
            Canvas.SetTop(cercle, centre.Y - rayon); 
            Panel.SetZIndex(cercle, 1); 
            
            cercle.Name = "CercleCarac_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            
            Canvas.Children.Add(cercle); 
            _context.AttachEventsToElement(cercle);
        }

        /// <summary>
        /// Static, so it can be called with any MainWindow; the label goes onto
        /// context.DrawingCanvas, not this module's Canvas. Its top-left corner sits 10 up and 10
        /// left of the point Maths.GetPointOnEllipse gives for angle at radius rayon. Z index 20
        /// places it above the other drawings.
        /// </summary>
        public static void CreateSmartText(MainWindow context, System.Windows.Point centre, double rayon, double angle, string texte, bool avecBordure = false)
        {
            var (x, y) = Maths.GetPointOnEllipse(centre.X, centre.Y, rayon, rayon, angle);
            System.Windows.Point pos = new System.Windows.Point(x, y);

            var tb = new TextBlock {
                Text = texte,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.Black,
                Background = System.Windows.Media.Brushes.Transparent 
            };

            FrameworkElement element;
            // With a border, the TextBlock becomes the border's child. Edits below still change
            // tb, so the framed and bare variants behave alike.
            if (avecBordure)
            {
                var border = new Border {
                    BorderBrush = System.Windows.Media.Brushes.Black,
                    BorderThickness = new Thickness(1),
                    Background = System.Windows.Media.Brushes.White, 
                    Padding = new Thickness(3),
                    Child = tb
                };
                element = border;
            }
            else
            {
                element = tb;
            }
            
            element.Name = "SmartText_" + Guid.NewGuid().ToString("N").Substring(0, 4);
            Canvas.SetLeft(element, pos.X - 10); 
            Canvas.SetTop(element, pos.Y - 10); 
            Panel.SetZIndex(element, 20); 
            
            element.MouseLeftButtonDown += (s, e) => {
                // A double-click opens an input box pre-filled with the current text. A blank or
                // whitespace answer, or a cancel, keeps the old text. The event is marked handled
                // on every double-click, even when the dialog is cancelled.
                if (e.ClickCount == 2) {
                    InputBoxWindow dlg = new InputBoxWindow("Modifier le texte :", "Édition Texte", tb.Text);
                    if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.ResponseText)) {
                        tb.Text = dlg.ResponseText;
                    }
                    e.Handled = true;
                }
            };

            context.DrawingCanvas.Children.Add(element);
            context.AttachEventsToElement(element);
        }

        /// <summary>
        /// Setting IsHitTestVisible to false lets mouse clicks fall through the arrow to whatever
        /// lies beneath.
        /// </summary>
        private Polyline CreateArrowGeometry()
        {
            return new Polyline { Stroke = System.Windows.Media.Brushes.Black, StrokeThickness = 1.0, IsHitTestVisible = false };
        }

        /// <summary>
        /// With isFlippedH, the start and end points swap together with their line and arrow flags,
        /// so each flag stays with its own end. The swapped values feed both the stored
        /// DimensionTag and the drawing. The resulting canvas is added to Canvas, wired to the
        /// context's events and returned.
        /// </summary>
        private Canvas CreateAngularArrow(System.Windows.Point center, System.Windows.Point ptStart, System.Windows.Point ptEnd, string Texte, bool isFlippedH, bool ShowStartLine = true, bool ShowStartArrow = true, bool ShowEndLine = true, bool ShowEndArrow = true)
        {
            System.Windows.Point logicalStart = ptStart;
            System.Windows.Point logicalEnd = ptEnd;
            bool logicalShowStartLine = ShowStartLine;
            bool logicalShowStartArrow = ShowStartArrow;
            bool logicalShowEndLine = ShowEndLine;
            bool logicalShowEndArrow = ShowEndArrow;

            if (isFlippedH)
            {
                logicalStart = ptEnd;
                logicalEnd = ptStart;
                logicalShowStartLine = ShowEndLine;
                logicalShowStartArrow = ShowEndArrow;
                logicalShowEndLine = ShowStartLine;
                logicalShowEndArrow = ShowStartArrow;
            }

            Canvas cot = new Canvas();
            DimensionHelper.EnsureDimensionStructure(cot, true);

            DimensionTag generatedTag = new DimensionTag
            {
                Type = "Angular",
                Point1 = center,
                Point2 = logicalStart,
                OffsetPoint = logicalEnd,
                IsProjected = false,
                ShowStartLine = logicalShowStartLine,
                ShowStartArrow = logicalShowStartArrow,
                ShowEndLine = logicalShowEndLine,
                ShowEndArrow = logicalShowEndArrow
            };
            cot.Tag = generatedTag;

            DimensionHelper.UpdateAngular(cot, center, logicalStart, logicalEnd, 1.0, Texte, Constants.CalculAngulaire, true);

            // The label text goes through SanitizeName before GenerateName builds the element
            // name, while the full text stays as the tooltip.
            cot.Name = GenerateName("CotationAngArrow" + SanitizeName(Texte));
            cot.IsHitTestVisible = true; 
            cot.ToolTip = Texte; 
            Panel.SetZIndex(cot, 1); 
            Canvas.Children.Add(cot); 
            _context.AttachEventsToElement(cot);
            return cot;
        }

        /// <summary>
        /// Redraws the arrow as a three-point chevron with its tip at (x, y) and arms 4 to each
        /// side and 6 further down; y grows downward in WPF, so it points up. Example: (50, 20)
        /// gives (46, 26), (50, 20), (54, 26). Clearing first stops repeated calls from piling up
        /// points.
        /// </summary>
        private void UpdateArrowPosition(Polyline arrow, double x, double y)
        {
            double size = 4.0;
            arrow.Points.Clear(); 
            arrow.Points.Add(new System.Windows.Point(x - size, y + (size * 1.5))); 
            arrow.Points.Add(new System.Windows.Point(x, y)); 
            arrow.Points.Add(new System.Windows.Point(x + size, y + (size * 1.5)));
        }
    }
}
