/*
 * Builds the WPF shapes of an inspection sketch and adds them straight to the main window's
 * drawing canvas, usually registering each one through the window's AttachEventsToElement. Defect
 * arcs and angular or linear dimensions are computed from canvas points and wrapped in elements
 * that carry a Tag describing their geometry. Handle definitions share their point collections
 * with the polylines they edit, so moving a handle rewrites the drawn shape in place. The weld
 * axis is a toggle over a list of handles: it draws an axis line, a label and a green pivot
 * handle, then follows its parent handle through OnPositionChanged. Tooltip text, zigzag break
 * lines and the static presented-profile marker are independent helpers that use the same canvas.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public partial class UTModule
    {
        /// <summary>
        /// Every drawing helper reaches the canvas through this context, so a null context is
        /// rejected here rather than failing at the first draw.
        /// </summary>
        public UTModule(MainWindow context) => _context = context ?? throw new ArgumentNullException(nameof(context));
        public UTWindow ParentWindow { get; set; }

        private List<TraducteurInfo> _listeTraducteurs = new();
        private List<Point> _currentCorrectedSurfacePoints = new List<Point>();
        private List<HandleDef> _activeHandles = new List<HandleDef>();
        private List<DefautPhysique> _defautsActifs = new List<DefautPhysique>();

        // Raccourcis internes 
        private Canvas Canvas => _context.DrawingCanvas;
        private Path CreateDefect(Point center, Point pt1, Point pt2, string TexteDefaut, double thickness, Brush color, bool arrondir)
        {
            // 1. Calcul des angles
            double angleStart = Maths.GetAngleFromPoint(center.X, center.Y, pt1.X, pt1.Y);
            // The arc always runs from pt1 to pt2 in increasing angle, so an end angle smaller
            // than the start means the arc crosses 0°; adding 360 keeps the span positive, e.g.
            // 350° and 10° become 350° and 370°, which gives a middle of 360°.
            double angleEnd = Maths.GetAngleFromPoint(center.X, center.Y, pt2.X, pt2.Y);
            if (angleEnd < angleStart) angleEnd += 360;
            // The middle angle picks a third point on the circle so that the arc geometry bulges
            // along the intended side.
            double midAngle = (angleStart + angleEnd) / 2.0;

            // 2. Calcul du point pour la deformation de l'Arc
            double radiusDist = Maths.Distance(center.X, center.Y, pt1.X, pt1.Y);
            // The radius comes from pt1 only, so if pt2 lies at a different distance from the
            // centre, the arc still passes through both end points but its midpoint sits on pt1's
            // circle.
            var midPointCoords = Maths.GetPointOnEllipse(center.X, center.Y, radiusDist, radiusDist, midAngle);
            Point dPt = new Point(midPointCoords.X, midPointCoords.Y);

            // 3. Création de l'élément visuel (le défaut)
            Path path = new Path
            {
                Stroke = color,
                StrokeThickness = thickness,
                Opacity = 0.5,
                IsHitTestVisible = true,
                ToolTip = TexteDefaut + "°",
                Tag = new Point[] { pt1, dPt, pt2, new Point(0, 0) },
                Data = GeometryProvider.CreateArcGeometry(pt1, dPt, pt2, false, false, thickness),
                StrokeStartLineCap = arrondir ? PenLineCap.Round : PenLineCap.Flat,
                StrokeEndLineCap = arrondir ? PenLineCap.Round : PenLineCap.Flat,
                Fill = Brushes.Transparent,
            };
            // The defect text goes through SanitizeName so the generated element name keeps only
            // letters, digits and underscores, while the tooltip keeps the original text.
            path.Name = GenerateName("ArcDefaut" + SanitizeName(TexteDefaut));
            // Z-index 5 keeps the arc above the dimension groups at 1.
            Panel.SetZIndex(path, 5);

            Canvas.Children.Add(path);
            _context.AttachEventsToElement(path);

            return path;
        }
        private Canvas CreateAngularDimensionDefect(Point center, Point pt1, Point pt2, string TradAngle, string Long = "")
        {
            // 1. Création du conteneur (Canvas Virtuel)
            Canvas dimGroup = new Canvas();
            // The Tag keeps the centre and both arm points, so the group's geometry is described
            // by its data and not only by the child shapes.
            DimensionTag tag = new DimensionTag
            {
                Type = "Angular",
                Point1 = center,
                Point2 = pt1,
                OffsetPoint = pt2,
                IsProjected = false
            };
            dimGroup.Tag = tag;
            // The helper fills the empty group with the child shapes of the angular dimension, so
            // the group must already carry its Tag before this call.
            DimensionHelper.UpdateAngular(dimGroup, center, pt1, pt2, 1, Long, TradAngle, false);
            dimGroup.Name = GenerateName("CotationAngDefaut" + SanitizeName(TradAngle));
            dimGroup.IsHitTestVisible = true;
            dimGroup.ToolTip = TradAngle + "°";
            Canvas.Children.Add(dimGroup);
            Panel.SetZIndex(dimGroup, 1); // Z-Index bas pour être derrière poignées
            _context.AttachEventsToElement(dimGroup);
            return dimGroup;
        }

        /// <summary>
        /// Static because it only needs the window's canvas; it converts a position along the
        /// circumference into a point on the tube circle and joins that point to a boxed label with
        /// a dashed polyline.
        /// </summary>
        public static void AddProfilPresente(MainWindow context, Point centre, double profilValeur, double circonference, double rayonTube, double rotationOrigine, double dirH)
        {

            // ==========================================
            // 2. CALCUL GÉOMÉTRIQUE EXACT DU POINT D'ANCRAGE
            // ==========================================
            double anglePointDepart = (profilValeur * 360.0) / circonference;

            // 1. On calcule l'angle absolu sur l'écran
            double angleAbsolu = rotationOrigine + (anglePointDepart * dirH);

            // 2. On laisse ton outil mathématique trouver les bonnes coordonnées X et Y !
            var point = Maths.GetPointOnEllipse(centre.X, centre.Y, rayonTube, rayonTube, angleAbsolu);
            // Only the Y coordinate of the point on the circle is kept here, and it serves as the
            // height of the first two polyline points.
            double sinA = point.Y;

            // ==========================================
            // 3. CONSTRUCTION DU LABEL ET DU ZIGZAG
            // ==========================================

            // Le panel de la valeur
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = "PROFIL PRÉSENTÉ : ", FontSize = 11, FontWeight = FontWeights.Medium, Foreground = Brushes.DarkSlateGray });

            // The value block is kept in a variable because the double-click handler below
            // rewrites its text.
            TextBlock tbValeur = new TextBlock { Text = $"{profilValeur} mm", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Brushes.Crimson };
            sp.Children.Add(tbValeur);

            // Le cadre autour du texte
            Border frame = new Border
            {
                Child = sp,
                Padding = new Thickness(6, 4, 6, 4),
                Background = new SolidColorBrush(Colors.White) { Opacity = 0.85 },
                BorderBrush = Brushes.Crimson,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(4),
                Tag = "PROFIL_LABEL" // Tag spécial pour les exceptions de sélection
            };

            // Positionnement du cadre (Par défaut, en bas à gauche du centre de la pièce)
            double finalX = centre.X - 80;
            double finalY = centre.Y + 40;
            Canvas.SetLeft(frame, finalX);
            Canvas.SetTop(frame, finalY);

            // La courbe formant le Zigzag (Ligne brisée)
            double startX = point.X + (5 * dirH);
            // The first point is nudged 5 px along dirH from the point on the circle, so the line
            // begins with a short horizontal stub before the elbow.
            double startY = sinA;

            Polyline zigzag = new Polyline
            {
                Stroke = Brushes.Crimson,
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 2 }, // Pointillés
                Points = new PointCollection
                {
                    new Point(startX, startY),                      // 1. Point sur le cercle
                    new Point(point.X, sinA),                       // 2. Le coude
                    new Point(point.X - (20 * dirH), finalY - 10),  // 3. Point de passage
                    new Point(finalX, finalY + 15)                  // 4. Point d'attache (sur le bord gauche du cadre)
                }
            };

            Panel.SetZIndex(zigzag, 10);
            Panel.SetZIndex(frame, 10);

            context.DrawingCanvas.Children.Add(zigzag);
            context.DrawingCanvas.Children.Add(frame);
            // Both names are built from the value at creation time and are not renamed when the
            // value is edited later.
            zigzag.Name = $"ProfilPrésenté_{SanitizeName(profilValeur.ToString())}";
            frame.Name = $"CadreProfilPrésenté_{SanitizeName(profilValeur.ToString())}";

            context.AttachEventsToElement(zigzag);
            context.AttachEventsToElement(frame);

            // ==========================================
            // 4. ÉVÉNEMENTS (Double-clic original = Édition)
            // ==========================================
            frame.MouseLeftButtonDown += (s, e) =>
            {
                // Only a double click opens the editor; single clicks pass through to the handlers
                // attached by the window.
                if (e.ClickCount == 2)
                {
                    // The current text is offered without its " mm" suffix, and the suffix is
                    // appended again on save, so the unit is never typed by the user.
                    var inputWin = new InputBoxWindow("Modifier le profil :", "Édition Profil", tbValeur.Text.Replace(" mm", ""));
                    // A cancelled dialog or a blank answer leaves the label unchanged.
                    if (inputWin.ShowDialog() == true && !string.IsNullOrWhiteSpace(inputWin.ResponseText))
                    {
                        tbValeur.Text = inputWin.ResponseText + " mm";
                    }
                    e.Handled = true;
                }
            };
        }
        /// <summary>
        /// Draws a thin, semi-transparent reference line and centres its label 12 px above the
        /// start point.
        /// </summary>
        private void CreateAxisLine(double x1, double y1, double x2, double y2, string label, bool isDashed = false)
        {
            var line = new Line
            {
                X1 = x1,Y1 = y1,X2 = x2,Y2 = y2,
                Stroke = Brushes.Black,StrokeThickness = 0.5,Opacity = 0.6
            };

            // The 4-on, 4-off dash pattern is applied only when requested; the default is a solid
            // line.
            if (isDashed) line.StrokeDashArray = new DoubleCollection { 4, 4 };

            Canvas.Children.Add(line);
            CreateText(x1, y1 - 12, label, false, true);
        }

        private void CreateText(double x, double y, string text, bool isBold, bool centerAlign)
        {
            var txt = new TextBlock
            {
                Text = text,
                Foreground = Brushes.Black,
                FontSize = 9,
                FontWeight = isBold ? FontWeights.Bold : FontWeights.Normal
            };
            // Measuring with unlimited space fills DesiredSize before any layout pass, so the
            // width is known immediately for centring.
            txt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double offset = centerAlign ? txt.DesiredSize.Width / 2 : 0;
            Canvas.SetLeft(txt, x - offset); Canvas.SetTop(txt, y);
            Canvas.Children.Add(txt);
        }

        /// <summary>
        /// Builds a linear dimension whose dimension line is offset above or below the measured
        /// segment, depending on the side.
        /// </summary>
        private Canvas CreateLinearDimensionDefect(
            Point ptStart,
            Point ptEnd,
            string texteValeur, bool isSideA)
        {
            // 1. Création du conteneur (Groupe)
            Canvas dimGroup = new Canvas();
            // The Tag stores the two measured points and turns on both extension lines and both
            // arrows for the helper that draws the group.
            DimensionTag tag = new DimensionTag
            {
                Type = "Linear",
                Point1 = ptStart,
                Point2 = ptEnd,
                IsProjected = true,
                ShowStartLine = true,
                ShowEndLine = true,
                ShowStartArrow = true,
                ShowEndArrow = true
            };
            dimGroup.Tag = tag;

            // Début
            double OffsetDistance = 25; // Hauteur de la ligne de cote
                                        // Si SideA est true, on monte (-Y), sinon on descend (+Y)
            double sideMultiplier = isSideA ? -1 : 1;

            // The dimension line's reference point is the segment's horizontal middle, 25 px from
            // the start point's height: for (100,200) to (160,210) on side A it is (130,175), on
            // the other side (130,225).
            Point dimLinePt = new Point(
                (ptStart.X + ptEnd.X) / 2,
                ptStart.Y + ((OffsetDistance * sideMultiplier)));
            // Fin

            // On laisse le Helper calculer les pixels relativement à cette pos stockée
            DimensionHelper.UpdateLinear(dimGroup, ptStart, ptEnd, dimLinePt, true, 1.0, texteValeur, true);

            dimGroup.Name = GenerateName("CoteLong_" + texteValeur);
            dimGroup.IsHitTestVisible = true;
            dimGroup.ToolTip = "Longueur : " + texteValeur + " mm";
            // Z-index 5 is the same level as the defect arcs and stays below the handles.
            Panel.SetZIndex(dimGroup, 5); // Derrière les poignées mais bien visible
            Canvas.Children.Add(dimGroup);
            _context.AttachEventsToElement(dimGroup);
            return dimGroup;

        }
        /// <summary>
        /// Centres the text block on the reference point and raises it 25 px; measuring first gives
        /// the width before the block is laid out.
        /// </summary>
        private void PositionnerLabel(TextBlock tb, Point pRef)
        {
            // On le centre horizontalement sur le point et on le surélève verticalement
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(tb, pRef.X - (tb.DesiredSize.Width / 2));
            Canvas.SetTop(tb, pRef.Y - 25);
        }
        /// <summary>
        /// Chooses the tooltip from the handle type: measurement data for the blue points, the
        /// current role for yellow interpolation points, and a short hint for green break handles.
        /// </summary>
        private string GenererTooltipTexte(HandleDef def)
        {
            // The blue variants need SourceData; when it is null, the method falls through to the
            // later checks and returns null.
            if (def.Type == BeamPointType.BlueMaster && def.SourceData != null)
            {
                return $"📍 Point N° {def.SourceData.NumPoint}\n" +
                       $"Position X : {def.SourceData.PositionX} mm\n" +
                       $"Épaisseur brute : {def.SourceData.Epaisseur:F2} mm\n" +
                       $"Épaisseur corrigée : {def.SourceData.EpCorrigee:F2} mm\n" +
                       $"----------------------\n" +
                       $"🖱\uFE0F Maintenez pour déplacer\n" +
                       $"🖱\uFE0F Double-clic sur le N° pour renommer";
            }

            if (def.Type == BeamPointType.BlueSlave && def.SourceData != null)
            {
                return $"📉 Mesure de Fond (N° {def.SourceData.NumPoint})\n" +
                       $"Épaisseur corrigée : {def.SourceData.EpCorrigee:F2} mm\n" +
                       $"Épaisseur brute : {def.SourceData.Epaisseur:F2} mm\n" +
                       $"Amplitude : {def.SourceData.dB} dB\n" +
                       $"Incertitude : ±{def.SourceData.Incertitude} mm";
            }
            // The text lists every role marker that is currently set, so one point can
            // report several roles at once.
            if (def.Type == BeamPointType.YellowFree)
            {
                string facade = def.IsTop ? "Surface" : "Fond";
                string infoText = $"⚠\uFE0F Point d'Interpolation ({facade})\n" +
                                 $"Ce point sert au lissage de la courbe.\n" +
                                 $"----------------------\n" +
                                 $"🖱\uFE0F [Clic Droit] : Ouvrir Menu Définition";

                if (def.IsWeldEdge) infoText += "\n✅ (Actuellement : Bord Soudure)";
                if (def.IsWeldAxis) infoText += "\n✅ (Actuellement : Axe Soudure)";
                if (def.V_VisualElement != null) infoText += "\n✅ (Actuellement : Repère V)";
                if (def.Petita_Line != null) infoText += "\n✅ (Actuellement : Repère 'a')";

                return infoText;
            }

            if (def.Type == BeamPointType.GreenHandle)
            {
                return "✂\uFE0F Poignée de Brisure\nAjustez la forme de la coupe.";
            }
            // Any other type, or a blue handle without data, yields null, so the caller gets no
            // text.
            return null;
        }
        /// <summary>
        /// Draws the line between a surface handle and a bottom handle either straight or as a
        /// zigzag break, and optionally adds green handles to reshape the zigzag.
        /// </summary>
        private void GenererBrisure(HandleDef hSurf, HandleDef hFond, List<HandleDef> handlesList, bool isDroite, bool isReadOnly)
        {
            // Either handle missing means nothing is drawn and no handler is attached.
            if (hSurf == null || hFond == null) return;

            // Each handle's position is read from its shared point list at its index, so the index
            // must be valid for that list.
            Point ptSurf = hSurf.ContextPoints[hSurf.Index];
            Point ptFond = hFond.ContextPoints[hFond.Index];
            PointCollection ptsBrisure;

            if (isDroite)
            {
                ptsBrisure = new PointCollection { ptSurf, ptFond };
            }
            else
            {
                // 1. Calcul du milieu et de la direction
                Vector vLigne = ptFond - ptSurf;
                double longueur = vLigne.Length;
                // Handles closer than 0.1 px have no usable direction, since dividing by the
                // length would blow up, so a straight two-point line is used instead.
                if (longueur < 0.1)
                {
                    ptsBrisure = new PointCollection { ptSurf, ptFond };
                }
                else
                {
                    Point ptMilieu = ptSurf + (vLigne * 0.5);
                    Vector vDir = vLigne / longueur;
                    // The perpendicular is the direction turned by 90°, so the two peaks sit on
                    // opposite sides of the line.
                    Vector vPerp = new Vector(-vDir.Y, vDir.X);

                    // --- PARAMÈTRES DU ZIG-ZAG (Ajustables) ---
                    double R = 20.0;    // Distance depuis le milieu pour l'ouverture extérieure
                    double S = 10.0;    // Amplitude (écart vers le nord-est)

                    // --- CALCUL DES POINTS ---
                    PointCollection pts = new PointCollection
                    {
                        ptSurf,                                 // 1. Départ
                        ptMilieu - (vDir * R),                  // 2. Ouverture extérieure gauche
                        ptMilieu - (vDir * 7) + (vPerp * S),    // 3. Premier pic
                        ptMilieu + (vDir * 7) - (vPerp * S),    // 4. Deuxième pic (vers le bas)
                        ptMilieu + (vDir * R),                  // 5. Ouverture extérieure droite
                        ptFond                                  // 6. Destination
                    };

                    ptsBrisure = pts;
                }
            }

            // The polyline draws from the same collection that the handles rewrite, so changing a
            // point redraws the line.
            Polyline brisurePoly = new Polyline
            {
                Stroke = Brushes.Black,
                StrokeThickness = 1.5,
                StrokeLineJoin = PenLineJoin.Round,
                Points = ptsBrisure,
                Stretch = Stretch.None
            };

            Canvas.Children.Add(brisurePoly);

            // La mise à jour se fait sur les extrémités (fixes) du zig-zag
            hSurf.OnPositionChanged += (p) => ptsBrisure[0] = p;
            hFond.OnPositionChanged += (p) => ptsBrisure[ptsBrisure.Count - 1] = p;

            // Génération des poignées vertes utilisateur (uniquement pour le mode zig-zag)
            if (!isDroite && !isReadOnly && ptsBrisure.Count > 2)
            {
                // On commence à 1 et on fini à Count-1 (les ouvertures extérieures)
                // L'utilisateur peut déplacer les pics (2 et 3) et les ouvertures (1 et 4)
                for (int i = 1; i < ptsBrisure.Count - 1; i++)
                {
                    // The handle shares ptsBrisure as its point list, so writing at its index
                    // moves the matching vertex of the drawn polyline.
                    HandleDef defVert = new HandleDef
                    {
                        Type = BeamPointType.GreenHandle,
                        ContextPoints = ptsBrisure,
                        Index = i,
                        IsTop = false
                    };
                    handlesList.Add(defVert);

                    Rectangle handle = new Rectangle
                    {
                        Width = 6,
                        Height = 6,
                        Fill = Brushes.LimeGreen,
                        Stroke = Brushes.Black,
                        StrokeThickness = 1,
                        Cursor = Cursors.Hand,
                        Visibility = Visibility.Collapsed
                    };
                    defVert.VisualElement = handle;

                    PositionnerCentré(handle, ptsBrisure[i]);
                    Canvas.Children.Add(handle);

                    // Each handle has its own drag flag captured in the closure, and mouse capture
                    // keeps the moves coming even when the pointer leaves the small square.
                    bool dragging = false;
                    handle.MouseLeftButtonDown += (s, e) => { dragging = true; handle.CaptureMouse(); e.Handled = true; };
                    handle.MouseMove += (s, e) =>
                    {
                        if (dragging)
                        {
                            Point currentPos = e.GetPosition(Canvas);
                            // The index is read from the definition at each move, and the new
                            // position is written directly into the shared collection, which
                            // updates the polyline.
                            ptsBrisure[defVert.Index] = currentPos;
                            PositionnerCentré(handle, currentPos);
                        }
                    };
                    handle.MouseLeftButtonUp += (s, e) => { dragging = false; handle.ReleaseMouseCapture(); };
                }
            }
        }
        /// <summary>
        /// Toggles the weld axis on one handle: any axis held by another handle is taken down
        /// first, so at most one handle carries an axis; calling it again on the same handle
        /// removes that axis.
        /// </summary>
        private void DefinirAxeSurPoint(HandleDef targetDef, List<HandleDef> allHandles)
        {
            // 1. Nettoyage de l'ancien axe
            foreach (var h in allHandles)
            {
                // The target handle is skipped here so that its own state decides below whether to
                // add or remove.
                if (h.IsWeldAxis && h != targetDef)
                {
                    if (h.WeldAxisLine != null) Canvas.Children.Remove(h.WeldAxisLine);
                    if (h.WeldAxisLabel != null) Canvas.Children.Remove(h.WeldAxisLabel);
                    if (h.WeldAxisGreenHandle != null)
                    {
                        if (h.WeldAxisGreenHandle.VisualElement != null)
                            Canvas.Children.Remove(h.WeldAxisGreenHandle.VisualElement);

                        // On le masque en cas d'annulation
                        h.WeldAxisGreenHandle.VisualElement.Visibility = Visibility.Collapsed;
                    }
                    h.WeldAxisLine = null;
                    h.WeldAxisLabel = null;
                    h.WeldAxisGreenHandle = null;
                    h.IsWeldAxis = false;
                }
            }

            // 2. Activation ou Annulation du nouveau Traducteur
            if (!targetDef.IsWeldAxis)
            {
                AjouterAxeSoudure(targetDef, allHandles);
                targetDef.IsWeldAxis = true;
            }
            else
            {
                if (targetDef.WeldAxisLine != null) Canvas.Children.Remove(targetDef.WeldAxisLine);
                if (targetDef.WeldAxisLabel != null) Canvas.Children.Remove(targetDef.WeldAxisLabel);
                if (targetDef.WeldAxisGreenHandle != null)
                {
                    if (targetDef.WeldAxisGreenHandle.VisualElement != null)
                        Canvas.Children.Remove(targetDef.WeldAxisGreenHandle.VisualElement);

                    // Removing the pivot's definition from the list keeps later scans of
                    // allHandles from finding a handle with no visual on the canvas.
                    allHandles.Remove(targetDef.WeldAxisGreenHandle); // On retire proprement de la liste
                }
                targetDef.WeldAxisLine = null;
                targetDef.WeldAxisLabel = null;
                targetDef.WeldAxisGreenHandle = null;
                targetDef.IsWeldAxis = false;
            }

            // 3. Recalcul intelligent de "V" (continue de fonctionner avec tes scénarios)
            MettreAJourDistanceV(allHandles);
        }

        /// <summary>
        /// Draws a dash-dot axis through the parent handle's point, vertical or tilted clockwise by
        /// angleDeg (the "AXE@n" tag of the advanced profile), a renamable label at its top, and a
        /// green pivot handle at its bottom that rotates the axis around that point.
        /// </summary>
        private void AjouterAxeSoudure(HandleDef parentDef, List<HandleDef> allHandles, double angleDeg = 0)
        {
            var pPivot = parentDef.ContextPoints[parentDef.Index];
            // The axis extends 150 px above and 230 px below the pivot point; the upper length is
            // reused as the fixed radius when the axis rotates.
            double extensionHaut = 150.0;
            double extensionBas = 230.0;
            double sinA = Math.Sin(angleDeg * Math.PI / 180.0), cosA = Math.Cos(angleDeg * Math.PI / 180.0);

            // ================= 1. L'AXE =================
            var axe = new Line
            {
                X1 = pPivot.X + sinA * extensionHaut,
                Y1 = pPivot.Y - cosA * extensionHaut,
                X2 = pPivot.X - sinA * extensionBas,
                Y2 = pPivot.Y + cosA * extensionBas,
                Stroke = Brushes.Black,
                StrokeThickness = 1.2,
                StrokeDashArray = new DoubleCollection { 10, 2, 2, 2 }, // Trait mixte
                IsHitTestVisible = false
            };
            // Z-index 4 keeps the line under the defect arcs and dimensions at 5, and the line
            // ignores hits so clicks reach the elements behind it.
            Panel.SetZIndex(axe, 4);
            Canvas.Children.Add(axe);
            parentDef.WeldAxisLine = axe;

            // ================= 2. L'ÉTIQUETTE =================
            var tbAxe = new TextBlock
            {
                Text = "Axe Soudure",
                FontSize = 11,
                Background = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
                Padding = new Thickness(2),
                Cursor = Cursors.Hand,
                Foreground = Brushes.Black
            };

            tbAxe.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount == 2)
                {
                    var inputWindow = new InputBoxWindow("Renommer l'axe :", "Édition Axe", tbAxe.Text);
                    if (inputWindow.ShowDialog() == true)
                    {
                        tbAxe.Text = inputWindow.ResponseText;
                        // This uses ActualWidth from the last layout pass, so right after renaming
                        // the centring relies on the previous text width until UpdateLabelPos runs
                        // again.
                        Canvas.SetLeft(tbAxe, axe.X1 - (tbAxe.ActualWidth / 2));
                    }
                    e.Handled = true;
                }
            };
            Canvas.Children.Add(tbAxe);
            parentDef.WeldAxisLabel = tbAxe;

            // Variable locale pour calculer la position du texte en fonction de l'axe courant
            Action UpdateLabelPos = () =>
            {
                tbAxe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(tbAxe, axe.X1 - (tbAxe.DesiredSize.Width / 2));
                Canvas.SetTop(tbAxe, axe.Y1 - 20);
            };
            UpdateLabelPos(); // Premier placement

            // ================= 3. LE POINT VERT (BASE) =================
            var hGreen = new HandleDef
            {
                Type = BeamPointType.GreenHandle,
                VisualElement = new Rectangle
                {
                    Width = 8,
                    Height = 8,
                    Fill = Brushes.LimeGreen,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1,
                    Tag = "ProfilHandle",
                    Cursor = Cursors.Hand,
                    ToolTip = "Pivot Axe Soudure"
                }
            };

            parentDef.WeldAxisGreenHandle = hGreen;
            allHandles.Add(hGreen);
            Canvas.Children.Add(hGreen.VisualElement);
            // The pivot starts at the lower end of the axis, 230 px below the parent point.
            PositionnerCentré(hGreen.VisualElement, new Point(axe.X2, axe.Y2));

            bool isDraggingGreen = false;

            hGreen.VisualElement.MouseLeftButtonDown += (s, e) =>
            {
                isDraggingGreen = true;
                hGreen.VisualElement.CaptureMouse();
                e.Handled = true;
            };

            hGreen.VisualElement.MouseMove += (s, e) =>
            {
                if (!isDraggingGreen) return;

                Point mousePos = e.GetPosition(Canvas);
                PositionnerCentré(hGreen.VisualElement, mousePos);

                // La base de l'axe suit la souris
                axe.X2 = mousePos.X;
                axe.Y2 = mousePos.Y;

                // Rayon constant de 150 (extensionHaut) autour du pivot
                double dx = mousePos.X - pPivot.X;
                double dy = mousePos.Y - pPivot.Y;
                // The top end is put 150 px from the pivot in the opposite direction of the mouse,
                // so the axis always passes through the pivot: with the pivot at (100,100) and the
                // mouse at (200,100) the angle is 0 and the top goes to (-50,100).
                double angle = Math.Atan2(dy, dx);

                axe.X1 = pPivot.X - (Math.Cos(angle) * extensionHaut);
                axe.Y1 = pPivot.Y - (Math.Sin(angle) * extensionHaut);

                UpdateLabelPos();

                
            };

            hGreen.VisualElement.MouseLeftButtonUp += (s, e) =>
            {
                isDraggingGreen = false;
                hGreen.VisualElement.ReleaseMouseCapture();
            };

            // Liaison magnétique : si le point pivot bouge à cause des calculs, on déplace tout !
            parentDef.OnPositionChanged += (newPivotPos) =>
            {
                double dx = newPivotPos.X - pPivot.X;
                double dy = newPivotPos.Y - pPivot.Y;
                pPivot = newPivotPos;

                // Both ends move by the same delta, so the angle and both lengths of the axis are
                // kept when the parent point moves.
                axe.X1 += dx; axe.Y1 += dy;
                axe.X2 += dx; axe.Y2 += dy;

                PositionnerCentré(hGreen.VisualElement, new Point(axe.X2, axe.Y2));
                UpdateLabelPos();
                // Each move of the pivot triggers a recalculation of V over the whole handle list,
                // because V depends on where the axis now sits.
                MettreAJourDistanceV(allHandles);

            };
        }
    }
}
