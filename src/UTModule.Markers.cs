/*
 * Draws inspection annotations on a shared Canvas and keeps them attached to draggable HandleDef
 * points. The marker builders add WPF shapes to the Canvas and store them on a HandleDef so a
 * later call can remove them. They then subscribe to that handle's OnPositionChanged, so the
 * shapes are rebuilt from the new point on every move. The Petita and V builders first strip their
 * own shapes from every handle, so each kind of marker sits on one point at a time.
 * CalculerNormaleSurface supplies the surface normal that MettreAJourGuideFaisceau compares with
 * the master-to-slave beam direction to restyle a guide line created once by CreerGuideFaisceau.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw;

public partial class UTModule
{
    private HandleDef _petitaPositionHandle;
    private Action<Point> _petitaPositionHandler;
    private HandleDef _vPositionHandle;
    private Action<Point> _vPositionHandler;

    // ===========================================================================
    // 2. METHODE PETITA (LIAISON TERMINALE)
    // ===========================================================================
    private void DefinirPetitaSurPoint(HandleDef targetDef, List<HandleDef> allHandles)
    {
        // Removes every existing Petita stem, arrow and label from the Canvas and clears their
        // references, on all handles and not only the target, so the marker appears on only one
        // point after this call.
        if (_petitaPositionHandle != null) _petitaPositionHandle.OnPositionChanged -= _petitaPositionHandler;

        foreach (var h in allHandles)
        {
            if (h.Petita_Line != null)
            {
                Canvas.Children.Remove(h.Petita_Line);
                h.Petita_Line = null;
            }

            if (h.Petita_Arrow != null)
            {
                Canvas.Children.Remove(h.Petita_Arrow);
                h.Petita_Arrow = null;
            }

            if (h.Petita_Label != null)
            {
                Canvas.Children.Remove(h.Petita_Label);
                h.Petita_Label = null;
            }
        }

        // The target's current position is read from its ContextPoints at its Index; the later
        // geometry is built from this point.
        var p = targetDef.ContextPoints[targetDef.Index];

        // A handle flagged IsWeldAxis gives the axis X directly. Otherwise the axis is the
        // midpoint of the X span of all handles that have ContextPoints, e.g. X values 100 and 300
        // give 200. If no handle has ContextPoints, Min throws InvalidOperationException.
        var axisHandle = allHandles.FirstOrDefault(h => h.IsWeldAxis);

        double axisX;

        if (axisHandle != null)
        {
            axisX = axisHandle.ContextPoints[axisHandle.Index].X;
        }
        else
        {
            var validHandles = allHandles.Where(h => h.ContextPoints != null);

            var xMin = validHandles.Min(h => h.ContextPoints[h.Index].X);

            var xMax = validHandles.Max(h => h.ContextPoints[h.Index].X);

            axisX = (xMin + xMax) / 2.0;
        }

        // dir is +1 for a point left of the axis and -1 for one to its right, so the arrow always
        // points toward the axis. For example, p.X = 150 with the axis at 200 gives dir = 1.
        double dir = (p.X < axisX) ? 1 : -1;
        // WPF Y grows downward, so subtracting hTrait draws the stem 70 units above the point.
        var hTrait = 70.0;
        var lenArrow = 30.0;
        var headLength = 10.0;
        var headWidth = 3.5;

        var trait = new Line
        {
            X1 = p.X,
            Y1 = p.Y,
            X2 = p.X,
            Y2 = p.Y - hTrait,
            Stroke = Brushes.Black,
            StrokeThickness = 1.2,
            IsHitTestVisible = false
        };

        Canvas.Children.Add(trait);
        targetDef.Petita_Line = trait;

        // The shaft and the filled head share one container, so a single Canvas child can be
        // removed later. The container is never positioned, so its children use canvas
        // coordinates.
        var arrowContainer = new Canvas
        {
            IsHitTestVisible = false
        };

        var tigeFleche = new Line { Stroke = Brushes.Black, StrokeThickness = 1.2 };
        arrowContainer.Children.Add(tigeFleche);

        var pointePleine = new Polygon
        {
            Fill = Brushes.Black,
            Stroke = Brushes.Black,
            StrokeThickness = 1
        };

        arrowContainer.Children.Add(pointePleine);
        Canvas.Children.Add(arrowContainer);
        targetDef.Petita_Arrow = arrowContainer;

        // ========================================================
        // CRÉATION DU LABEL 'a'
        // ========================================================
        var tbA = new TextBlock
        {
            Text = "a",
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black,
            IsHitTestVisible = false
        };

        Canvas.Children.Add(tbA);
        targetDef.Petita_Label = tbA;

        // ========================================================
        // METHODE INTERNE DE MISE A JOUR (GEOMETRIE/POSITION)
        // ========================================================
        Action<Point> updateGeometry = newPos =>
        {
            // Mise à jour de la tige
            trait.X1 = newPos.X;
            trait.Y1 = newPos.Y;
            trait.X2 = newPos.X;
            trait.Y2 = newPos.Y - hTrait;

            // The arrow runs 5 units below the stem top. Tracing p = (150, 400) with dir = 1: the
            // stem goes to (150, 330) and yFleche = 335. The tip is at X 180 and the shaft stops
            // at X 170, where the head triangle (180,335), (170,331.5), (170,338.5) begins.
            var yFleche = newPos.Y - (hTrait - 5);
            var ptBase = newPos.X;
            var ptTip = newPos.X + (lenArrow * dir);

            tigeFleche.X1 = ptBase;
            tigeFleche.Y1 = yFleche;
            tigeFleche.X2 = ptTip - (headLength * dir);
            tigeFleche.Y2 = yFleche;

            pointePleine.Points.Clear();
            pointePleine.Points.Add(new Point(ptTip, yFleche));
            pointePleine.Points.Add(new Point(ptTip - (headLength * dir), yFleche - headWidth));
            pointePleine.Points.Add(new Point(ptTip - (headLength * dir), yFleche + headWidth));

            // === FORCER LE REDESSIN DU TEXTE A POUR EVITER LE DECALAGE ===
            tbA.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // Measure runs first so DesiredSize holds the text width before the first layout pass.
            // The label is then centred over the middle of the arrow, at X + 15·dir, and sits 18
            // units above it.
            Canvas.SetLeft(tbA, (newPos.X + (lenArrow * dir) / 2.0) - tbA.DesiredSize.Width / 2);
            Canvas.SetTop(tbA, yFleche - 18);
        };

        updateGeometry(p);
        // Each move recomputes everything from the new point; dir keeps the side chosen at
        // creation even if the point is dragged across the axis.
        _petitaPositionHandler = newPos => updateGeometry(newPos);
        _petitaPositionHandle = targetDef;
        targetDef.OnPositionChanged += _petitaPositionHandler;

        // ActiverModeStagiaire is called with a point 160 units above the target, after the marker
        // is drawn.
        ActiverModeStagiaire(p.X, p.Y - 160);
    }

    // ===========================================================================
    // 3. METHODES VISUELLES V
    // ===========================================================================
    private void DefinirVSurPoint(HandleDef targetDef, List<HandleDef> allHandles)
    {
        // As with Petita, all V shapes on every handle are removed first, so only the target
        // carries the V marker.
        foreach (var h in allHandles)
        {
            if (h.V_VisualElement != null)
            {
                Canvas.Children.Remove(h.V_VisualElement);
                h.V_VisualElement = null;
            }

            if (h.V_Tige != null)
            {
                Canvas.Children.Remove(h.V_Tige);
                h.V_Tige = null;
            }

            if (h.V_Label != null)
            {
                Canvas.Children.Remove(h.V_Label);
                h.V_Label = null;
            }

            if (h.V_LabelContainer != null)
            {
                Canvas.Children.Remove(h.V_LabelContainer);
                h.V_LabelContainer = null;
            }
        }

        var p = targetDef.ContextPoints[targetDef.Index];

        // Here the axis is always the midpoint of the handles' X span; an IsWeldAxis handle is not
        // consulted.
        var validHandles = allHandles.Where(h => h.ContextPoints != null);

        var axisX = (validHandles.Min(h => h.ContextPoints[h.Index].X) +
                     validHandles.Max(h => h.ContextPoints[h.Index].X)) / 2.0;

        var pointOnLeftOfAxis = p.X < axisX;
        // The sign is the reverse of the Petita case: the V vertex sits on the stem and its arms
        // extend away from the axis. For a point left of the axis, dir = -1 and the arms reach 15
        // units further left.
        var dir = pointOnLeftOfAxis ? -1.0 : 1.0;
        var hauteurTige = 80.0;
        var largeurV = 15.0;
        var demiHauteurV = 8.0;
        // DecalV lowers the V vertex 5 units below the stem top, so for p.Y = 400 the vertex is at
        // Y 325 and the arms end at Y 317 and 333.
        var DecalV = 5.0;

        // 1. TIGE
        var tige = new Line
        {
            X1 = p.X,
            Y1 = p.Y,
            X2 = p.X,
            Y2 = p.Y - hauteurTige,
            Stroke = Brushes.Black,
            StrokeThickness = 1.2,
            IsHitTestVisible = false
        };

        Canvas.Children.Add(tige);

        // 2. SYMBOLE V
        var yTipicV = p.Y - (hauteurTige - DecalV);

        // The three points are upper arm end, vertex and lower arm end; the drag handler below
        // overwrites them by index 0 to 2.
        var vShape = new Polyline
        {
            Stroke = Brushes.Black,
            StrokeThickness = 1.5,
            Points =
            [
                new Point(p.X + (largeurV * dir), yTipicV - demiHauteurV),
                new Point(p.X, yTipicV),
                new Point(p.X + (largeurV * dir), yTipicV + demiHauteurV)
            ],

            IsHitTestVisible = false
        };

        Canvas.Children.Add(vShape);

        // 3. LABEL ET CONTENEUR
        var tbDist = new TextBlock
        {
            Text = "",
            FontSize = 10,
            Foreground = Brushes.Black,
            FontWeight = FontWeights.Normal,
            Padding = new Thickness(4, 2, 4, 2)
        };

        // The label is wrapped in a rounded, semi-transparent Border that is tagged "ProfilHandle"
        // and ignores hit testing.
        var container = new Border
        {
            Child = tbDist,
            Background = new SolidColorBrush(Color.FromArgb(230, 245, 245, 245)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(200, 150, 150, 150)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Tag = "ProfilHandle",
            IsHitTestVisible = false
        };

        Canvas.Children.Add(container);

        targetDef.V_Label = tbDist;
        targetDef.V_LabelContainer = container;
        // The container starts Collapsed; it stays hidden unless other code changes its
        // Visibility.
        targetDef.V_LabelContainer.Visibility = Visibility.Collapsed;

        // These references are what the clearing loop at the top of the next call uses to remove
        // the shapes.
        targetDef.V_VisualElement = vShape;
        targetDef.V_Tige = tige;

        // =========================================================================
        // 4. MISE A JOUR DES POSITIONS (MOUVEMENT DRAG)
        // =========================================================================
        if (_vPositionHandle != null) _vPositionHandle.OnPositionChanged -= _vPositionHandler;

        _vPositionHandler = newPos =>
        {
            // The stem's base follows the dragged point and keeps its 80-unit height.
            tige.X1 = newPos.X;
            tige.Y1 = newPos.Y;

            tige.X2 = newPos.X;
            tige.Y2 = newPos.Y - hauteurTige;

            var yTipicV = newPos.Y - (hauteurTige - DecalV);

            // The existing PointCollection is edited in place instead of being replaced, so the
            // Polyline keeps the same collection.
            var vPoints = vShape.Points;

            vPoints[0] = new Point(newPos.X + (largeurV * dir), yTipicV - demiHauteurV);
            vPoints[1] = new Point(newPos.X, yTipicV);
            vPoints[2] = new Point(newPos.X + (largeurV * dir), yTipicV + demiHauteurV);

            // The distance label is recomputed over the full handle list after every move, as it
            // is once at creation below.
            MettreAJourDistanceV(allHandles);
        };
        _vPositionHandle = targetDef;
        targetDef.OnPositionChanged += _vPositionHandler;

        MettreAJourDistanceV(allHandles);
    }

    // ============================================================================================
    // AFFICHAGE DES POINTS DES MESURES MINI (10/10/10)
    // ============================================================================================
    private void TracerPointsMini(IEnumerable<MesureProfil> mesures, double startX, double startY, double scaleX,
        double scaleY, List<HandleDef> handles)
    {
        // The sequence is materialised once because it is enumerated several times; with no
        // measurements nothing is drawn.
        var listMesures = mesures.ToList();

        if (listMesures.Count == 0)
        {
            return;
        }

        var minEp = listMesures.Min(m => m.Epaisseur);
        // Every measurement within 0.001 of the minimum is kept, so ties all get markers;
        // thicknesses 4.2, 4.2 and 5.0 yield two minima.
        var minMesures = listMesures.Where(m => Math.Abs(m.Epaisseur - minEp) < 0.001).ToList();

        // Liste pour varier légèrement l'extension bas des lignes (60, 80, 100)
        double[] extensions = [60, 80, 100];
        var indexMesure = 0;

        foreach (var pm in minMesures)
        {
            // The downward extensions cycle through 60, 80 and 100 so neighbouring labels are
            // staggered; a fourth minimum reuses 60. The counter advances before the handle check,
            // so a skipped measurement still uses up one value.
            var extensionBas = extensions[indexMesure % extensions.Length];
            indexMesure++; // Passe à la suivante pour le prochain point

            // 2. Recuperation des Handles correspondants a cette mesure precise
            var handleSurf =
                handles.FirstOrDefault(h => h.IsTop && h.SourceData == (object)pm);
            var handleFond = handles.FirstOrDefault(h =>
                !h.IsTop && h.SourceData == (object)pm);

            // Si on a trouve les deux points, on dessine la ligne 2 points noire
            if (handleSurf == null || handleFond == null)
            {
                // Without both handles there is nothing to anchor the line, so this measurement
                // draws nothing.
                continue;
            }

            // Ligne 2 points noire (trait fin)
            var ligneIndic = new Polyline
            {
                Stroke = Brushes.Black,
                StrokeThickness = 0.5,
                IsHitTestVisible = false
            };

            Canvas.Children.Add(ligneIndic);

            // 1. Créer les têtes de flèche
            var arrowSurf = CreateArrowGeometry();
            // Two arrow shapes are created, one for each handle; their positions are set in
            // updatePosition.
            Canvas.Children.Add(arrowSurf);
            var arrowFond = CreateArrowGeometry();
            Canvas.Children.Add(arrowFond);

            // Texte Epaisseur (Mini) - EN NOIR
            var tbMini = new TextBlock
            {
                Text = pm.Epaisseur.ToString("F1"),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black,
                Background = Brushes.White,
                IsHitTestVisible = false
            };

            // The thickness is shown with one decimal in the current culture, e.g. 4.27 shows as
            // 4.3.
            Canvas.Children.Add(tbMini);

            // Texte Epaisseur Corrigee - EN NOIR
            var tbCorrig = new TextBlock
            {
                Text = $"Corrigé: {pm.EpCorrigee:F1}",
                FontSize = 10,
                Foreground = Brushes.Black,
                FontStyle = FontStyles.Italic,
                IsHitTestVisible = false
            };

            Canvas.Children.Add(tbCorrig);

            // Closure pour mettre a jour la position (On capture extensionBas)
            Action updatePosition = () =>
            {
                // Recupere les positions actuelles des handles
                var pS = handleSurf.ContextPoints[handleSurf.Index];
                var pF = handleFond.ContextPoints[handleFond.Index];

                // Mise à jour du graphique : 2 points + un point bas prolonge
                ligneIndic.Points.Clear();
                // The polyline runs from the surface point to the bottom point, then straight down
                // by extensionBas.
                ligneIndic.Points.Add(pS);
                ligneIndic.Points.Add(pF);
                ligneIndic.Points.Add(new Point(pF.X, pF.Y + extensionBas));

                // Positionner les flèches
                UpdateArrowPosition(arrowSurf, pS.X, pS.Y);
                UpdateArrowPosition(arrowFond, pF.X, pF.Y);

                // Texte Epaisseur (Mini) : Positionne entre les deux points SUR la ligne
                tbMini.Measure(new Size(double.PositiveInfinity,
                    double.PositiveInfinity));

                // Tracing pS = (200,100), pF = (210,140) and extension 60: the third point is
                // (210,200) and the midpoint is (205,120). The thickness text starts at X 208,
                // centred vertically on Y 120, and the corrected text is centred on X 210 with its
                // top at Y 202.
                var midX = (pS.X + pF.X) / 2;
                var midY = (pS.Y + pF.Y) / 2;

                Canvas.SetLeft(tbMini, midX + 3);
                Canvas.SetTop(tbMini, midY - (tbMini.DesiredSize.Height / 2));

                // Texte Corrigee : pose sous le dernier point dinamiquement
                tbCorrig.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // The corrected value is centred horizontally under the end of the extension, 2
                // units below it.
                Canvas.SetLeft(tbCorrig, (pF.X - tbCorrig.DesiredSize.Width / 2));
                Canvas.SetTop(tbCorrig, pF.Y + extensionBas + 2);
            };

            // Abonnement aux changements de position
            handleSurf.OnPositionChanged += p => updatePosition();
            // A move of either handle triggers a full recompute, because the line and both labels
            // depend on both points.
            handleFond.OnPositionChanged += p => updatePosition();

            // Premier appel pour initialiser
            updatePosition();
        }
    }

    // ============================================================================================
    // 6. CALCUL DE NORMALE VIA TANGENTE (Gestion ordre LTR/RTL via tri X)
    // ============================================================================================
    /// <summary>
    /// Calcule la normale extérieure à la surface en un point donné par la tangente locale.
    /// </summary>
    private Vector CalculerNormaleSurface(PointCollection surfacePoints, int index)
    {
        // With fewer than two points no tangent exists, and the default normal (0, 1) is returned.
        if (surfacePoints.Count < 2)
        {
            return new Vector(0, 1);
        }

        Vector vertical;

        // Calculer la tangente au point d'index donné
        if (index <= 0)
        {
            // End points use a one-sided difference and interior points a central difference over
            // both neighbours; despite its name, vertical holds the tangent.
            vertical = surfacePoints[1] - surfacePoints[0];
        }
        else if (index >= surfacePoints.Count - 1)
        {
            vertical = surfacePoints[^1] - surfacePoints[^2];
        }
        else
        {
            vertical = surfacePoints[index + 1] - surfacePoints[index - 1];
        }

        // sert à que la normale ait toujours une composante Y positive
        // Normale = perpendiculaire à la tangente
        var normal = new Vector(-vertical.Y, vertical.X);

        // The tangent (x, y) is turned 90° into (-y, x), then flipped so Y is positive, which
        // points down the screen. Points listed left to right or right to left therefore give the
        // same normal: a tangent of (10, 0) or (-10, 0) gives (0, 1).
        if (normal.Y < 0)
        {
            normal = -normal;
        }

        // Two coincident neighbours give a zero tangent; normalising it is skipped and (0, 0) is
        // returned.
        if (normal.Length > 0)
        {
            normal.Normalize();
        }

        return normal;
    }

    // ===========================================================================
    // 6. MÉTHODES MAGNÉTIQUES
    // ===========================================================================

    private Line CreerGuideFaisceau()
    {
        // The guide is created hidden and dashed grey. ZIndex 50 draws it above canvas children
        // with a lower ZIndex, and MettreAJourGuideFaisceau shows and restyles it.
        var ligneGuide = new Line
        {
            Stroke = Brushes.Gray,
            StrokeThickness = 1,
            StrokeDashArray = [6, 3],
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };

        Panel.SetZIndex(ligneGuide, 50);
        Canvas.Children.Add(ligneGuide);
        return ligneGuide;
    }

    /// <summary>
    /// Draws the guide from master to slave and compares the beam direction with the surface normal
    /// at masterIndex. It returns true when the angle is under toleranceDeg.
    /// </summary>
    private bool MettreAJourGuideFaisceau(Line guide, Point ptMaster, Point ptSlave,
        PointCollection surfacePoints, int masterIndex, double toleranceDeg = 4.0)
    {
        guide.X1 = ptMaster.X;
        guide.Y1 = ptMaster.Y;
        guide.X2 = ptSlave.X;
        guide.Y2 = ptSlave.Y;
        guide.Visibility = Visibility.Visible;

        var normale = CalculerNormaleSurface(surfacePoints, masterIndex);
        var dirFaisceau = ptSlave - ptMaster;

        // Below a length of 0.1 the beam direction is undefined, so the stroke turns grey and the
        // method returns false without an angle test.
        if (dirFaisceau.Length < 0.1)
        {
            guide.Stroke = Brushes.Gray;
            return false;
        }

        dirFaisceau.Normalize();
        // Vector.Multiply of two vectors is their dot product, which is the cosine of the angle
        // because both are unit length. Clamping guards Acos against rounding just outside [-1,
        // 1], and Abs counts a beam along either sense of the normal. A zero normal gives dot 0
        // and an angle of 90°.
        var dot = Vector.Multiply(dirFaisceau, normale);
        dot = Math.Max(-1, Math.Min(1, dot));
        var angleDeg = Math.Acos(Math.Abs(dot)) * (180.0 / Math.PI);

        const double angleTolePerfection = 1.0;

        // Under 1° the line is solid green, under toleranceDeg solid orange, and otherwise dashed
        // grey. A dot of 0.99863 gives 3°, which is orange with the default 4°.
        if (angleDeg < angleTolePerfection)
        {
            guide.Stroke = new SolidColorBrush(Color.FromRgb(0, 200, 0));
            guide.StrokeThickness = 2.2;
            guide.StrokeDashArray = null;
        }
        else if (angleDeg < toleranceDeg)
        {
            guide.Stroke = Brushes.Orange;
            guide.StrokeThickness = 1.8;
            guide.StrokeDashArray = null;
        }
        else
        {
            guide.Stroke = Brushes.Gray;
            guide.StrokeThickness = 1;
            guide.StrokeDashArray = new DoubleCollection { 6, 3 };
        }

        // True for both the green and the orange cases.
        return angleDeg < toleranceDeg;
    }

    // ===========================================================================
    // 7. METHODE BORD DE SOUDURE
    // ===========================================================================
    private void AjouterBordSoudure(HandleDef parentDef, List<HandleDef> allHandles)
    {
        // Builds a stem 90 units above the parent point, a 20-unit circle and an 8×8 green handle
        // at its top; the head can be dragged freely and follows the parent.
        var p1 = parentDef.ContextPoints[parentDef.Index];

        var offsetX = 0.0;
        var offsetY = -90.0;

        var tige = new Line
        {
            X1 = p1.X,
            Y1 = p1.Y,
            X2 = p1.X + offsetX,
            Y2 = p1.Y + offsetY,
            Stroke = Brushes.Black,
            StrokeThickness = 1.5,
            IsHitTestVisible = false
        };

        Canvas.Children.Add(tige);
        parentDef.WeldLine = tige;

        var cercle = new Ellipse
        {
            Width = 20,
            Height = 20,
            Stroke = Brushes.Black,
            Fill = Brushes.White,
            IsHitTestVisible = false
        };

        Canvas.Children.Add(cercle);
        parentDef.WeldCircle = cercle;
        PositionnerCentré(cercle, new Point(tige.X2, tige.Y2));

        // greenDef is given no ContextPoints here, so the ContextPoints != null filters in the
        // axis computations skip it while that stays null.
        var greenDef = new HandleDef
        {
            Type = BeamPointType.GreenHandle,
            VisualElement = new Rectangle
            {
                Width = 8,
                Height = 8,
                Fill = Brushes.LimeGreen,
                Stroke = Brushes.Black,
                Tag = "ProfilHandle"
            }
        };

        parentDef.WeldGreenHandle = greenDef;
        allHandles.Add(greenDef);

        Canvas.Children.Add(greenDef.VisualElement);
        PositionnerCentré(greenDef.VisualElement, new Point(tige.X2, tige.Y2));

        // The flag is shared by the three mouse handlers. CaptureMouse keeps MouseMove events
        // arriving when the pointer leaves the small rectangle, and Handled stops the press from
        // bubbling further.
        var isDraggingGreen = false;

        greenDef.VisualElement.MouseLeftButtonDown += (s, e) =>
        {
            isDraggingGreen = true;
            greenDef.VisualElement.CaptureMouse();
            e.Handled = true;
        };

        greenDef.VisualElement.MouseMove += (s, e) =>
        {
            if (!isDraggingGreen)
            {
                return;
            }

            // Only the head moves: the stem end, the circle and the handle go to the pointer,
            // while the base stays on the parent point.
            var pos = e.GetPosition(Canvas);
            tige.X2 = pos.X;
            tige.Y2 = pos.Y;
            PositionnerCentré(cercle, pos);
            PositionnerCentré(greenDef.VisualElement, pos);
        };

        greenDef.VisualElement.MouseLeftButtonUp += (s, e) =>
        {
            isDraggingGreen = false;
            greenDef.VisualElement.ReleaseMouseCapture();
        };

        parentDef.OnPositionChanged += newBase =>
        {
            // The head's offset from the base is kept when the parent moves. Base (100,200) with
            // head (130,110) gives an offset of (30,-90); moving the base to (120,210) puts the
            // head at (150,120).
            var relX = tige.X2 - tige.X1;
            var relY = tige.Y2 - tige.Y1;

            tige.X1 = newBase.X;
            tige.Y1 = newBase.Y;
            tige.X2 = newBase.X + relX;
            tige.Y2 = newBase.Y + relY;

            var newTetePos = new Point(tige.X2, tige.Y2);
            PositionnerCentré(cercle, newTetePos);
            PositionnerCentré(greenDef.VisualElement, newTetePos);
        };
    }
}
