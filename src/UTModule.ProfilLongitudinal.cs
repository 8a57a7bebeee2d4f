/*
 * Rebuilds a longitudinal thickness profile from scratch on the working layer. It first caches the
 * scale and registers an undo step, then builds two parallel point collections: a surface line
 * held at startY and a bottom line at startY plus thickness times scaleY. Alongside them it builds
 * a list of HandleDef records, each naming a collection and an index into it. Reference roles are
 * then assigned to some of these handles: V, weld axis, weld edges and a. Next it renders the
 * smoothed surface, the bottom line, a click zone, break marks, markers and hidden handles. Last,
 * it stores the live collections and handle list in fields, where later edits and callbacks use
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public partial class UTModule
    {
        private MouseButtonEventHandler _profilLongitudinalClickHandler;

        // --- FONCTION PRINCIPALE ---
        public void DrawProfilLongitudinal(
            IEnumerable<MesureProfil> mesures,
            double startX,  // Origine X écran (ex: 50)
            double startY,  // Origine Y écran (ex: 200)
            double scaleX,  // Zoom Horizontal (1.0 = 1mm pour 1mm)
            double scaleY,  // Zoom Vertical
            bool TraceMini = true,
            bool TraceV = false,
            bool TraceA = false,
            ProfilPointConfig configPoints = null,
            bool IsEtalon = false // Indique si on dessine un étalon
        )
        {
            // --- SAUVEGARDE CACHE POUR MESURES MANUELLES ---
            _cachedStartY = startY;
            // The scale is cached before the empty-list check, so these fields are updated even
            // when nothing gets drawn.
            _cachedScaleX = scaleX;
            _cachedScaleY = scaleY;

            // --- UNDO / CLEAR ---
            _context.RegisterChangeForUndo();
            // Undo is registered and the layer cleared before the empty-list check, so an empty
            // input still leaves a cleared working layer.
            if (Canvas != null) _context.ClearWorkingLayer();

            // 1. RECUPERATION ET CONVERSION
            var listeMesures = mesures.ToList();
            // With no measurement the method stops here; First, Last and Max below each need at
            // least one element.
            if (listeMesures.Count == 0) return;
            // Without a point configuration, the default point counts are used.
            configPoints ??= new ProfilPointConfig();

            // Variables locales
            PointCollection pointsSurface = new PointCollection();
            // Every step below appends one surface point and one bottom point together, so a given
            // index names the same column in both collections.
            PointCollection pointsFond = new PointCollection();
            // Each definition refers to its point by collection reference plus index rather than
            // by a copied Point, so writing through ContextPoints moves the drawn line.
            var handleDefinitions = new List<HandleDef>();
            // The spacing, in measurement units, of extrapolated end points; it is multiplied by
            // scaleX like any PositionX.
            double DistanceConventionnelle = 10.0;

            // ===========================================================
            // 1. CONFIGURATION ET CONSTRUCTION GEOMETRIQUE
            // ===========================================================

            var premiereMesure = listeMesures.First();
            var derniereMesure = listeMesures.Last();
            // The largest thickness is used only to place the scale indicator below the deepest
            // part of the bottom line.
            double epaisseurMax = listeMesures.Max(m => m.Epaisseur);

            // --- AJOUT : INDICATEUR D'ÉCHELLE ---
            double scaleHeightPx = epaisseurMax * scaleY;
            // Example: a maximum thickness of 12 with scaleY 3.78 gives about 45.4 px, so
            // scaleBottomY is startY + 45.4.
            double scaleBottomY = startY + scaleHeightPx;

            // Position X = X - 30mm (113.38 px)
            Point scalePosition = new Point(startX - 113.38582677165356, (scaleBottomY + 200.0));
            // The indicator sits 200 px below the deepest bottom point and 113.39 px left of
            // startX, which is 30 mm at 96 px per inch.
            AddScaleIndicator(scalePosition, 30);
            // FIN AJOUT -----------------------

            // --- EXTRAPOLATION GAUCHE (AMONT) ---
            int pointsAmont = Math.Max(0, configPoints.Amont);
            // The loop counts down so the farthest point is added first and the surface stays
            // ordered left to right. Example: Amont 2 and a first PositionX of 0 give X = -20 then
            // -10.
            for (int i = pointsAmont; i >= 1; i--)
            {
                double xRetire = premiereMesure.PositionX - (i * DistanceConventionnelle);
                pointsSurface.Add(new Point(startX + (xRetire * scaleX), startY));
                // Index is read as Count - 1 right after Add, so it is the position of the point
                // just appended.
                handleDefinitions.Add(new HandleDef { IsTop = true, Index = pointsSurface.Count - 1, Type = BeamPointType.YellowFree, ContextPoints = pointsSurface });
                // Upstream extrapolated points reuse the first measurement's thickness, so the
                // bottom line runs flat to the left.
                pointsFond.Add(new Point(startX + (xRetire * scaleX), startY + (premiereMesure.Epaisseur * scaleY)));
                handleDefinitions.Add(new HandleDef { IsTop = false, Index = pointsFond.Count - 1, Type = BeamPointType.YellowFree, ContextPoints = pointsFond });
            }

            // --- LECTURE DES MESURES ---
            int pointsCentre = Math.Max(0, Math.Min(2, configPoints.Centre));

            // Each measurement yields one linked surface/bottom pair, followed by up to two
            // interpolated pairs toward the next measurement.
            for (int i = 0; i < listeMesures.Count; i++)
            {
                var m = listeMesures[i];
                // nextMesure is only assigned inside the interpolation branch and stays null
                // otherwise.
                MesureProfil nextMesure = null;

                // Surface Y is always startY; only the bottom Y carries the measured thickness.
                double xF = startX + (m.PositionX * scaleX);
                double yS = startY;
                double yB = startY + (m.Epaisseur * scaleY);

                // A. AJOUT AU CHEMIN
                pointsSurface.Add(new Point(xF, yS));
                // Only the surface master carries the measurement number as LabelID; both master
                // and slave keep the source measurement.
                var defBlueSurface = new HandleDef
                {
                    IsTop = true,
                    Index = pointsSurface.Count - 1,
                    Type = BeamPointType.BlueMaster,
                    ContextPoints = pointsSurface,
                    LabelID = m.NumPoint,
                    SourceData = m
                };

                pointsFond.Add(new Point(xF, yB));
                var defBlueFond = new HandleDef
                {
                    IsTop = false,
                    Index = pointsFond.Count - 1,
                    Type = BeamPointType.BlueSlave,
                    ContextPoints = pointsFond,
                    SourceData = m
                };

                // Lier les deux points (Maître <-> Esclave)
                defBlueSurface.LinkedDef = defBlueFond;
                // The link goes both ways, so either point of the pair can reach its partner.
                defBlueFond.LinkedDef = defBlueSurface;

                handleDefinitions.Add(defBlueSurface);
                handleDefinitions.Add(defBlueFond);

                // --- EXTRAPOLATION ENTRE LES POINTS ---
                // On vérifie qu'il reste des points à extrapoler et qu'on n'est pas à la dernière mesure
                if (pointsCentre > 0 && i < listeMesures.Count - 1)
                {
                    // The last measurement never interpolates, because the condition above needs a
                    // following measurement.
                    nextMesure = listeMesures[i + 1];

                    // Coordonnées du prochain point
                    double xF_Raw = startX + (nextMesure.PositionX * scaleX);
                    double yB_Raw = startY + (nextMesure.Epaisseur * scaleY);
                    // yS_Raw equals yS, so interpolated surface points stay on the same flat line.
                    double yS_Raw = startY;

                    // Calcul des points intermédiaires
                    // numInsertions = pointsCentre (si config 2, on boucle 1 et 2, donc 2 points)
                    for (int k = 1; k <= pointsCentre; k++)
                    {
                        // Ratio de progression (e.g. 0.33, 0.66 pour 2 points)
                        double fraction = (double)k / (double)(pointsCentre + 1);

                        // Straight-line interpolation between the two screen points, with Centre
                        // clamped to 0..2. Example: Centre 2, xF 100 and xF_Raw 130 give fractions
                        // 1/3 and 2/3, so points land at X 110 and 120.
                        double newXf = xF + (xF_Raw - xF) * fraction;
                        double newYs = yS + (yS_Raw - yS) * fraction;
                        double newYb = yB + (yB_Raw - yB) * fraction;

                        // Ajout géométrie Surface
                        pointsSurface.Add(new Point(newXf, newYs));
                        // Interpolated points get free yellow handles with no label or source
                        // data, so no tooltip data comes from a measurement.
                        handleDefinitions.Add(new HandleDef
                        {
                            Type = BeamPointType.YellowFree,
                            Index = pointsSurface.Count - 1,
                            IsTop = true,
                            ContextPoints = pointsSurface
                        });

                        // Ajout géométrie Fond
                        pointsFond.Add(new Point(newXf, newYb));
                        handleDefinitions.Add(new HandleDef
                        {
                            Type = BeamPointType.YellowFree,
                            Index = pointsFond.Count - 1,
                            IsTop = false,
                            ContextPoints = pointsFond
                        });
                    }
                }
            }

            // --- EXTRAPOLATION DROITE (AVAL) ---
            int pointsAval = Math.Max(0, configPoints.Aval);
            // Downstream points are appended after the last measurement in increasing X. Example:
            // Aval 2 and a last PositionX of 200 give 210 then 220.
            for (int i = 1; i <= pointsAval; i++)
            {
                double xAvantage = derniereMesure.PositionX + (i * DistanceConventionnelle);
                pointsSurface.Add(new Point(startX + (xAvantage * scaleX), startY));
                handleDefinitions.Add(new HandleDef { IsTop = true, Index = pointsSurface.Count - 1, Type = BeamPointType.YellowFree, ContextPoints = pointsSurface });
                // The last measurement's thickness is reused, so the bottom line runs flat to the
                // right.
                pointsFond.Add(new Point(startX + (xAvantage * scaleX), startY + (derniereMesure.Epaisseur * scaleY)));
                handleDefinitions.Add(new HandleDef { IsTop = false, Index = pointsFond.Count - 1, Type = BeamPointType.YellowFree, ContextPoints = pointsFond });
            }


            // AJOUT DES POINTS DE REPERES
            if (!IsEtalon)
            {
                // The V reference is put on the surface handle with Index 2, the third surface
                // point whatever its type; if there is no such handle nothing is set.
                if (TraceV)
                {
                    // Point 3 (Index 2 car Index 0 est le 1er point à gauche)
                    var p3 = handleDefinitions.FirstOrDefault(h => h.IsTop && h.Index == 2);
                    if (p3 != null) DefinirVSurPoint(p3, handleDefinitions);
                }

                // Calcul du point "Nez" (Centre géométrique)
                int indexMilieu = pointsSurface.Count / 2;

                // On cherche le handle (Top) qui est le plus proche de l'index du milieu
                var handleMilieu = handleDefinitions
                    .Where(h => h.IsTop && h.ContextPoints != null)
                    .OrderBy(h => Math.Abs(h.Index - indexMilieu))
                    .FirstOrDefault();

                // Every surface point has a top handle, so the nearest index always matches
                // exactly. Example: 9 surface points give indexMilieu 4, and the handle at index 4
                // becomes the weld axis.
                if (handleMilieu != null)
                {
                    // 1. On appelle la méthode qui definit le point comme nez de soudure (invisible mais logique)
                    AjouterAxeSoudure(handleMilieu, handleDefinitions);

                    // 2. On marque la poignée elle-meme comme axe de soudure
                    handleMilieu.IsWeldAxis = true;
                }
                // -----------------------------------------

                // --- RECHERCHE DES BORDS DE SOUDURE ---
                if (handleMilieu != null)
                {
                    // On cherche les index attendus : Centre - 2 et Centre + 2
                    // Attention aux bornes si le profil est très court (cas rare mais possible)
                    foreach (int offset in new int[] { -2, 2 })
                    {
                        // Edges sit two surface points either side of the axis. Example: an axis
                        // at 4 gives 2 and 6; an index outside the profile finds no handle and
                        // gets no edge.
                        int targetIndex = handleMilieu.Index + offset;

                        var edgeHandle = handleDefinitions
                                         .FirstOrDefault(h => h.IsTop && h.ContextPoints != null && h.Index == targetIndex);

                        if (edgeHandle != null)
                        {
                            AjouterBordSoudure(edgeHandle, handleDefinitions);
                            // The edge flag is set after AjouterBordSoudure, just as the axis flag
                            // is set after AjouterAxeSoudure.
                            edgeHandle.IsWeldEdge = true;
                        }
                    }
                }
            }

            if (TraceA)
            {
                // For a reference block the a point goes on the first surface point; otherwise it
                // goes on index 2, the same point used for V.
                int targetIndex = IsEtalon ? 0 : 2;
                var p3 = handleDefinitions.FirstOrDefault(h => h.IsTop && h.Index == targetIndex);
                if (p3 != null) DefinirPetitaSurPoint(p3, handleDefinitions);
            }

            // --- INITIALISER VALEUR DANS LE TOOLTIP---
            MettreAJourDistanceV(handleDefinitions);


            // --- RENDU GRAPHIQUE ---

            // ===========================================================
            // AJOUT : LA COURBE LISSÉE (VISUEL UNIQUEMENT)
            // On crée un 2ème path pour la surface uniquement.
            // ===========================================================
            Polyline polylineEpaisseur = new Polyline
            {
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 2.645669291338583, // 0,7 mm
                Points = pointsSurface,
                Stretch = System.Windows.Media.Stretch.None,
                Tag = "ProfilSurface"
            };

            // Pas de pointillé pour les étalons
            Polyline polylineFond = new Polyline
            {
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 1.1338582677165354, // 0,3 mm
                StrokeDashArray = IsEtalon ? null : new DoubleCollection { 4, 2 },
                Points = pointsFond,
                Tag = "ProfilFond"
            };

            // --- ZONE INVISIBLE (HIT TEST) ---
            // On crée une ligne beaucoup plus épaisse que la courbe
            var hitZone = new Polyline
            {
                Stroke = System.Windows.Media.Brushes.Transparent, // Invisible
                StrokeThickness = 20, // 20 pixels de tolérance au clic
                Points = pointsSurface,
                Cursor = Cursors.Hand,
                Tag = "ProfilHitZone"
            };

            // On dessine la courbe lissée (Path) au lieu de la ligne brute
            Path ProfilSurfacePath = new Path
            {
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 2.645669291338583,
                Data = GetSmoothGeometry(pointsSurface, 0.5), // Tension 0.5 pour arrondir joliment
                Tag = "ProfilSurfaceLisse"
            };

            // The smoothed path is built from the surface points here and rebuilt by
            // MettreAJourSurfaceLissee when a surface point moves, while the bottom polyline and
            // the hit zone share the live collections. Insertion order also sets the z-order.
            Canvas.Children.Add(ProfilSurfacePath);
            Canvas.Children.Add(polylineFond);
            // A Transparent stroke still takes hit tests in WPF, so the 20 px band makes the
            // surface line clickable while staying invisible.
            Canvas.Children.Add(hitZone); // On ajoute que la zone de HitTest en surface

            // ===========================================================
            // AJOUT : BRISURES (AUX EXTRÉMITÉS)
            // ===========================================================
            if (pointsSurface.Count > 0)
            {
                // The two collections always have the same length, so lastIndex is valid for both
                // the surface and the bottom.
                int lastIndex = pointsSurface.Count - 1;

                // 1. Identification des extrémités
                var sStart = handleDefinitions.FirstOrDefault(h => h.IsTop && h.Index == 0);
                // The bottom handle at the same index pairs with the surface handle, giving each
                // break mark both ends of the section.
                var sStartBottom = handleDefinitions.FirstOrDefault(h => !h.IsTop && h.Index == 0);

                var sEnd = handleDefinitions.FirstOrDefault(h => h.IsTop && h.Index == lastIndex);
                var sEndBottom = handleDefinitions.FirstOrDefault(h => !h.IsTop && h.Index == lastIndex);

                // 2. Dessin des brisures (Etalon: en bas, pas d'angle)
                GenererBrisure(sStart, sStartBottom, handleDefinitions, IsEtalon, false);
                // Both ends are called with the same flags, so they differ only by which handles
                // they are given.
                GenererBrisure(sEnd, sEndBottom, handleDefinitions, IsEtalon, false);
            }


            // 6. POIGNEES (HANDLES) & EVENTS
            // Dessin des poignées
            bool isModeLectureSeule = _context.CurrentSettings != null &&
                                      (_context.CurrentSettings.IsPedagogicalMode || _context.CurrentSettings.IsExamMode);

            // Handles are drawn in definition order, so later shapes lie above earlier ones.
            foreach (var def in handleDefinitions)
            {
                // A definition with no point collection has no position and gets no visual.
                if (def.ContextPoints == null) continue;

                // --- MUFFIN SIMPLE : Point esclave (fond de cuve) ---
                if (!IsEtalon && def.Type == BeamPointType.BlueSlave)
                {
                    // The 4 px dot marks the measured bottom point; it is not hit-testable, so
                    // clicks reach the handle drawn on top of it.
                    var mufWait = new Ellipse
                    {
                        Width = 4, Height = 4,
                        Fill = System.Windows.Media.Brushes.Black,
                        StrokeThickness = 0,
                        Tag = "ProfilMarker"
                    };
                    mufWait.IsHitTestVisible = false;

                    var muffin = mufWait;
                    Point pFond = def.ContextPoints[def.Index];
                    PositionnerCentré(muffin, pFond);
                    muffin.Name = GenerateName($"Point_{def.Index}");
                    Canvas.Children.Add(muffin);
                    // The marker is kept on the definition so the tooltip step below can give it
                    // the same text.
                    def.StaticMarker = muffin; // Store in StaticMarker
                }

                // --- TIRET ET NUMÉRO : Point maître (surface) ---
                if (!IsEtalon && def.Type == BeamPointType.BlueMaster)
                {
                    // For a top handle this is the same point as ContextPoints[Index], read
                    // directly from the surface collection.
                    Point pSurf = pointsSurface[def.Index];

                    // 1. MUFFIN (TIRET VERTICAL)
                    var mufWait = new Rectangle
                    {
                        Width = 1,
                        Height = 6,
                        Fill = System.Windows.Media.Brushes.Black,
                        StrokeThickness = 0,
                        Tag = "ProfilMarker"
                    };
                    mufWait.IsHitTestVisible = false;

                    // Position : Centré (X) et juste au-dessus du point (Y - Height)
                    Canvas.SetLeft(mufWait, pSurf.X - mufWait.Width / 2);
                    // Subtracting the height puts the bottom of the 6 px tick on the surface line,
                    // so the tick rises above the point.
                    Canvas.SetTop(mufWait, pSurf.Y - mufWait.Height);

                    mufWait.Name = GenerateName($"Tiret_{SanitizeName(def.LabelID)}");
                    Canvas.Children.Add(mufWait);
                    def.StaticMarker = mufWait;

                    // 2. NUMÉRO DU POINT (ETIQUETTE)
                    string txt = !string.IsNullOrEmpty(def.LabelID) ? def.LabelID : "?";

                    var tb = new TextBlock
                    {
                        Text = txt,
                        FontSize = 10,
                        Foreground = System.Windows.Media.Brushes.Black,
                        Background = System.Windows.Media.Brushes.Transparent,
                        Tag = "ProfilMarker",
                        Cursor = Cursors.Hand // Petite amélioration UX (curseur main)
                    };

                    string tooltip = GenererTooltipTexte(def);
                    if (!string.IsNullOrEmpty(tooltip))
                    {
                        tb.ToolTip = new ToolTip { Content = new TextBlock { Text = tooltip } };
                    }

                    // Abonnement à l'événement clic
                    // Note: Sender sera le TextBlock
                    tb.MouseDown += (s, e) => Canvas_MouseDown(s, e);

                    // Lets the user double-click the point's label to retype it.
                    void Canvas_MouseDown(object s, MouseButtonEventArgs e)
                    {
                        // Only a double-click, with `ClickCount` equal to 2, opens the editor.
                        // Single clicks pass through.
                        if (e.ClickCount == 2)
                        {
                            e.Handled = true;
                            var inputW = new InputBoxWindow("Numéro du point :", "Édition", tb.Text);
                            if (inputW.ShowDialog() == true)
                            {
                                // The text from a confirmed dialog is used as it was entered, with
                                // no check on its format.
                                tb.Text = inputW.ResponseText;

                                if (def.VisualElement != null)
                                {
                                    // The label is re-placed at the handle's centre, which is Left
                                    // plus half the Width. For example, Left 96 and Width 8 give
                                    // 100.
                                    double cx = Canvas.GetLeft(def.VisualElement) + (def.VisualElement.Width / 2.0);
                                    double cy = Canvas.GetTop(def.VisualElement) + (def.VisualElement.Height / 2.0);
                                    PositionnerLabel(tb, new Point(cx, cy));
                                }
                            }
                        }
                    }

                    // Label names are built from LabelID, while bottom dots use the collection
                    // index.
                    tb.Name = GenerateName($"Num_{SanitizeName(def.LabelID)}");

                    // On le pose au-dessus du tiret
                    PositionnerLabel(tb, pSurf);

                    Canvas.Children.Add(tb);
                    // The label is stored so the handle tooltip below can overwrite it with the
                    // same text.
                    def.IdLabel = tb; // Store in IdLabel
                }

                // Yellow is the default for free points; blue marks measured pairs and lime green
                // marks GreenHandle definitions.
                System.Windows.Media.Brush handleColor = System.Windows.Media.Brushes.Yellow;

                // Ajustement couleur selon type
                if (def.Type == BeamPointType.BlueMaster || def.Type == BeamPointType.BlueSlave)
                {
                    handleColor = System.Windows.Media.Brushes.Blue;
                }

                if (def.Type == BeamPointType.GreenHandle)
                {
                    handleColor = System.Windows.Media.Brushes.LimeGreen; // Bien vert
                }

                // Création de la forme : Carré/Cercle (pour les repères)
                Shape handle;
                // The shape depends on the role: a 6 px square for green handles, an 8 px square
                // on the surface and an 8 px circle on the bottom.
                if (def.Type == BeamPointType.GreenHandle)
                {
                    handle = new Rectangle
                    {
                        Width = 6,
                        Height = 6,
                        Fill = handleColor,
                        Stroke = System.Windows.Media.Brushes.Black,
                        StrokeThickness = 1
                    };
                }
                else if (def.IsTop)
                {
                    handle = new Rectangle
                    {
                        Width = 8,
                        Height = 8,
                        Fill = handleColor,
                        Stroke = System.Windows.Media.Brushes.Black,
                        StrokeThickness = 1
                    };
                }
                else
                {
                    handle = new Ellipse
                    {
                        Width = 8,
                        Height = 8,
                        Fill = handleColor,
                        Stroke = System.Windows.Media.Brushes.Black,
                        StrokeThickness = 1
                    };
                }

                handle.Cursor = Cursors.Hand;
                handle.Tag = "ProfilHandle";

                // --- AJOUT TOOLTIP ---
                string txtTooltip = GenererTooltipTexte(def);
                if (!string.IsNullOrEmpty(txtTooltip))
                {
                    handle.ToolTip = new ToolTip { Content = new TextBlock { Text = txtTooltip } };
                    // The marker and label get their own ToolTip objects with the same text, so
                    // hovering any of them shows the same information.
                    if (def.StaticMarker != null)
                        def.StaticMarker.ToolTip = new ToolTip { Content = new TextBlock { Text = txtTooltip } };
                    if (def.IdLabel != null)
                        def.IdLabel.ToolTip = new ToolTip { Content = new TextBlock { Text = txtTooltip } };
                }

                // On masque par défaut (sera affiché au survol souris)
                handle.Visibility = Visibility.Hidden;

                // INDISPENSABLE : On lie la définition logique (def) à son objet graphique
                def.VisualElement = handle;

                // Positionnement initial
                Point p = def.ContextPoints[def.Index];
                // The handle is centred on the point it edits and starts hidden.
                PositionnerCentré(handle, p);

                Canvas.Children.Add(handle);

                // Events Drag
                if (!isModeLectureSeule)
                {
                    // These locals are captured per iteration, so each handle keeps its own drag
                    // state.
                    bool isDragging = false;
                    Point lastMouse = default(Point);
                    double pivotRadius = 0;
                    Line guideFaisceau = null;

                    handle.MouseLeftButtonDown += delegate (object sender, MouseButtonEventArgs e)
                    {
                        isDragging = true;
                        lastMouse = e.GetPosition(Canvas);

                        if (def.Type == BeamPointType.BlueSlave && def.LinkedDef != null)
                        {
                            // For a linked BlueSlave, the drag radius is the distance from the
                            // linked surface point to this backwall point. For example, (0,0) and
                            // (30,40) give 50.
                            Point sourcePt = pointsSurface[def.LinkedDef.Index];
                            Point currentPt = pointsFond[def.Index];
                            pivotRadius = (currentPt - sourcePt).Length;
                        }

                        if (def.Type == BeamPointType.BlueMaster || def.Type == BeamPointType.BlueSlave)
                        {
                            if (def.LinkedDef != null)
                            {
                                guideFaisceau = CreerGuideFaisceau();
                                // The "ProfilGuide" tag lets `BasculerModeEdition(false)` remove
                                // this line when edit mode ends.
                                guideFaisceau.Tag = "ProfilGuide";

                                // A master indexes the surface with its own index and the backwall
                                // with its link's index. A slave uses the reverse.
                                if (def.Type == BeamPointType.BlueMaster)
                                {
                                    Point pStart = pointsSurface[def.Index];
                                    Point pEnd = pointsFond[def.LinkedDef.Index];
                                    MettreAJourGuideFaisceau(guideFaisceau, pStart, pEnd, pointsSurface, def.Index);
                                }
                                else
                                {
                                    Point pStart = pointsSurface[def.LinkedDef.Index];
                                    Point pEnd = pointsFond[def.Index];
                                    MettreAJourGuideFaisceau(guideFaisceau, pStart, pEnd, pointsSurface, def.LinkedDef.Index);
                                }
                            }
                        }
                        else if (def.Type == BeamPointType.YellowFree)
                        {
                            // A YellowFree handle uses one index for both lists. The bounds check
                            // skips the guide if either list has no point at that index.
                            if (def.Index < pointsSurface.Count && def.Index < pointsFond.Count)
                            {
                                guideFaisceau = CreerGuideFaisceau();
                                guideFaisceau.Tag = "ProfilGuide";
                                Point pStart = pointsSurface[def.Index];
                                Point pEnd = pointsFond[def.Index];
                                MettreAJourGuideFaisceau(guideFaisceau, pStart, pEnd, pointsSurface, def.Index);
                            }
                        }

                        // Captures the mouse on the handle, so the following move and release
                        // events reach it.
                        handle.CaptureMouse();
                        e.Handled = true;
                    };

                    handle.MouseRightButtonDown += Canvas_MouseRightButtonDown;

                    handle.MouseMove += delegate (object sender, MouseEventArgs e)
                    {
                        if (isDragging)
                        {
                            Point scaledMousePos = e.GetPosition(Canvas);

                            // --- CALCUL FINAL DE LA POSITION ---
                            var newPos = new Point(scaledMousePos.X, scaledMousePos.Y);

                            // The new position is written straight into the shared collection
                            // without snapping or limits. Only this point moves; its linked
                            // partner is left where it is.
                            def.ContextPoints[def.Index] = newPos;
                            PositionnerCentré(handle, newPos);
                            // The markers tied to the point (V, 'a', axis, edges, breaks, minima),
                            // the shared caches and the smoothed surface follow it.
                            def.OnPositionChanged?.Invoke(newPos);
                            RefreshCurrentSurfaceCaches();
                            if (def.IsTop) MettreAJourSurfaceLissee();

                            lastMouse = newPos;
                        }
                    };

                    handle.MouseLeftButtonUp += delegate (object sender, MouseButtonEventArgs e)
                    {
                        isDragging = false;
                        handle.ReleaseMouseCapture();

                        if (guideFaisceau != null)
                        {
                            Canvas.Children.Remove(guideFaisceau);
                            guideFaisceau = null;
                        }

                        // ToList takes the matching elements first, so removing them does not
                        // change Children while it is being enumerated.
                        foreach (var item in Canvas.Children.OfType<FrameworkElement>().Where(c => c.Tag as string == "maxmax").ToList())
                        {
                            Canvas.Children.Remove(item);
                        }
                    };

                    // Opens the point menu only for YellowFree and BlueMaster handles. For other
                    // types the event is left unhandled.
                    void Canvas_MouseRightButtonDown(object s, MouseButtonEventArgs e)
                    {
                        if (def.Type == BeamPointType.YellowFree || def.Type == BeamPointType.BlueMaster)
                        {
                            e.Handled = true;
                            AfficherMenuPoint(def, handleDefinitions);
                        }
                    }
                }
            }

            // 8. MODE LECTURE SEULE : Désactiver la zone de clic
            if (isModeLectureSeule)
            {
                // In read-only mode the surface cannot be clicked, and the handles above got no
                // drag events.
                hitZone.IsHitTestVisible = false;
            }
            else
            {
                // A left click on the surface shows every handle (edit mode). Handled stops the
                // Canvas handler below from hiding them again. While a probe placement is armed the
                // click is left to the canvas, which places the probe.
                hitZone.MouseLeftButtonDown += (s, e) =>
                {
                    if (_enModePosePalpeur) return;
                    BasculerModeEdition(true);
                    e.Handled = true;
                };
                // A right click offers to add a point pair where the user clicked. The position is
                // captured in canvas coordinates now, because the menu item runs later.
                hitZone.MouseRightButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    Point clickPos = e.GetPosition(Canvas);

                    var menu = new ContextMenu();
                    var itemAdd = new System.Windows.Controls.MenuItem { Header = "➕ Ajouter un couple de points ici" };

                    itemAdd.Click += (s2, e2) => InsererCoupleJauneGuide(clickPos);

                    menu.Items.Add(itemAdd);
                    menu.PlacementTarget = hitZone;
                    menu.IsOpen = true;
                };
                // A click elsewhere on the canvas leaves edit mode: the handles are hidden and the
                // beam guides removed.
                if (_profilLongitudinalClickHandler != null) Canvas.MouseLeftButtonDown -= _profilLongitudinalClickHandler;
                _profilLongitudinalClickHandler = (s, e) => BasculerModeEdition(false);
                Canvas.MouseLeftButtonDown += _profilLongitudinalClickHandler;
            }

            // AJOUT DES POINTS & CHIFFRES MINI POUR REFERENCE
            if (TraceMini) TracerPointsMini(mesures, startX, startY, scaleX, scaleY, handleDefinitions);

            // Stockage final
            _currentSurfacePointCollection = pointsSurface;
            // These fields hold the same collection instances the drawn lines use, so later edits
            // through them show on screen.
            _currentBottomPointCollection = pointsFond;

            // Cache
            _currentSurfacePoints = pointsSurface.ToList();
            // These lists are snapshots and do not follow later changes to the collections.
            _currentBottomPoints = pointsFond.ToList();

            // The active handle list is the same list whose definitions carry the visual elements,
            // markers and labels created above.
            _activeHandles = handleDefinitions;

            // The callback inserts a yellow guide pair at a given position, using the state stored
            // just above.
            _insererCoupleJauneCallback = new Action<Point>((pos) => InsererCoupleJauneGuide(pos));

            // Caches are refreshed last, once the collections and handles are stored in their
            // fields.
            RefreshCurrentSurfaceCaches();

            // --- FONCTIONS LOCALES DE L'ÉDITION DU PROFIL ---

            // Rebuilds only the surface curve from `pointsSurface`. Backwall points do not affect
            // this path.
            void MettreAJourSurfaceLissee()
            {
                ProfilSurfacePath.Data = GetSmoothGeometry(pointsSurface, 0.5);
            }

            // Finds handles and guides by their string Tag. Guide lines are removed only when
            // leaving edit mode.
            void BasculerModeEdition(bool editMode)
            {
                var toRemove = new List<UIElement>();
                foreach (var child in Canvas.Children)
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
                foreach (var g in toRemove) Canvas.Children.Remove(g);
            }

            // Creates the visual and the drag behaviour for one handle. Surface handles are 8×8
            // squares and backwall handles are 8×8 circles. In read-only mode the handle is drawn
            // but gets no mouse handlers.
            void CreerPoigneeJaune(HandleDef newDef)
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

                // The definition keeps its visual, so the point menu and the label code can find
                // the shape from the definition.
                newDef.VisualElement = newHandle; 

                PositionnerCentré(newHandle, newDef.ContextPoints[newDef.Index]);
                Canvas.Children.Add(newHandle);

                if (!isModeLectureSeule)
                {
                    // Each handle has its own drag flag, captured by the lambdas below.
                    bool isDraggingNew = false;
                    newHandle.MouseLeftButtonDown += (s, e) => 
                    {
                        isDraggingNew = true;
                        // Capturing the mouse keeps MouseMove events arriving when the cursor
                        // leaves the small handle during a fast drag.
                        newHandle.CaptureMouse();
                        e.Handled = true;
                    };
                    newHandle.MouseRightButtonDown += (s, e) =>
                    {
                        e.Handled = true;
                        AfficherMenuPoint(newDef, handleDefinitions);
                    };
                    newHandle.MouseMove += (s, e) => 
                    {
                        if (!isDraggingNew) return;

                        // The path is pinned at the canvas origin, because its geometry is built
                        // from canvas coordinates.
                        Canvas.SetLeft(ProfilSurfacePath, 0);
                        Canvas.SetTop(ProfilSurfacePath, 0);

                        Point p = e.GetPosition(Canvas);
                        // The dragged position is written back into the point list, so the smoothed
                        // path and the refreshed surface caches both see the new point.
                        newDef.ContextPoints[newDef.Index] = p;

                        PositionnerCentré(newHandle, p);
                        newDef.OnPositionChanged?.Invoke(p);
                        RefreshCurrentSurfaceCaches();

                        if (newDef.IsTop) MettreAJourSurfaceLissee();
                    };
                    newHandle.MouseLeftButtonUp += (s, e) => 
                    {
                        isDraggingNew = false;
                        newHandle.ReleaseMouseCapture();
                        e.Handled = true;
                    };
                }
            }

            // Inserts a surface point and a backwall point at the clicked X. Each new Y is
            // interpolated from the neighbouring pair. Before the first point or after the last,
            // the Y is copied from the end point. On an empty list, `startY` is used.
            void InsererCoupleJauneGuide(Point position)
            {
                // Finds the first point to the right of the click. If there is none, the index is
                // set to Count, which appends. For example, X values 10, 50 and 90 with a click at
                // 70 give an index of 2.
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
                        // Backwall Y uses the surface X values for interpolation, so the code
                        // relies on the pairs sharing X. For example, X 50→90 with a click at 70
                        // gives a ratio of 0.5, so Y 100→120 becomes 110.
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

                // Both lists get an insert at the same index, which keeps each surface/backwall
                // pair aligned.
                pointsSurface.Insert(insertIndex, ptS);
                pointsFond.Insert(insertIndex, ptF);

                // Handles at or after the insert point now refer to points one slot later. Their
                // indices are shifted so each handle still tracks its own point. The list match
                // uses reference equality.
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

                // The new handles are created after the indices are fixed, so their drag code
                // writes to the right slot.
                CreerPoigneeJaune(defSurf);
                CreerPoigneeJaune(defFond);

                MettreAJourSurfaceLissee(); 

                RefreshCurrentSurfaceCaches();
            }
        }
    }
}
