/*
 * Edits a smoothed curve through its control points, which are kept in the path's Tags. Thumbs on
 * selected points drag single points, Ctrl+click on a thumb deletes its point, Ctrl+click near the
 * control polygon inserts one, and dragging the ghost path moves the whole curve. Every edit
 * follows the same order: change _originalPoints in place, call RefreshGeometry to rebuild the
 * curve for both the path and the ghost, call UpdatePathTag to write a fresh Tags, then invalidate
 * arrangement so ArrangeOverride places the visuals again. Thumbs are also rebuilt whenever the
 * point count changes. Mouse positions arrive in adorner space and are converted to the path's
 * local coordinates before they are stored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public class SmoothPathAdorner : BaseAdorner
    {
        private readonly Path _selectedPath;
        /// <summary>
        /// This is the same PointCollection reference held by the Tags, so edits made in place
        /// change it, and UpdatePathTag stores this same reference again.
        /// </summary>
        private readonly PointCollection _originalPoints;
        /// <summary>
        /// Smoothing value passed to ConvertPolylineToSmoothPath on every rebuild; it falls back to
        /// 10 when the Tag gives none.
        /// </summary>
        private readonly double _tolerance;
        private readonly Path _ghostPath;
        /// <summary>
        /// Set while the pointer is over a point thumb, so the ghost's hover logic does not replace
        /// the delete tooltip with the add-point tooltip.
        /// </summary>
        private bool _isHoveringThumb = false;
        private bool _isDraggingShape = false; // Pour le déplacement via le fantôme
        /// <summary>
        /// Adorner-space position of the last applied ghost move; each move applies only the
        /// increment since this point.
        /// </summary>
        private Point _lastMousePosition;
        /// <summary>
        /// The thumb and ghost hover handlers check this flag before showing a tooltip.
        /// </summary>
        public bool IsTooltipVisible
        {
            get => _isTooltipVisible;
            set
            {
                _isTooltipVisible = value;
                if (!_isTooltipVisible)
                {
                    ToolTips.HideActionTooltip(); // Cache si on la désactive alors qu'elle est visible
                }
            }
        }

        private bool _isTooltipVisible = true; // Par défaut, on les montre
        public SmoothPathAdorner(Path adornedElement, Func<Point, Point>? snapProc)
            : base(adornedElement, snapProc)
        {
            _selectedPath = adornedElement;

            if (_selectedPath.Tag is Tags _Tag)
            {
                _originalPoints = _Tag.Points ?? new PointCollection();
                _tolerance = _Tag.Smoothing ?? 10;
            }
            else
            {
                _originalPoints = new PointCollection();
                _tolerance = 10;
            }

            #region Création d'un Path pour combler les vides entre les points! plan B
            // On crée le fantôme
            _ghostPath = CreateGhostPath();
            _ghostPath.Cursor = Cursors.SizeAll;

            _ghostPath.IsHitTestVisible = true;
            // These handlers are removed again in OnUnloaded.
            _ghostPath.MouseLeftButtonDown += GhostPath_MouseLeftButtonDown;
            _ghostPath.MouseMove += GhostPath_MouseMove;
            _ghostPath.MouseLeftButtonUp += GhostPath_MouseLeftButtonUp;
            _ghostPath.LostMouseCapture += GhostPath_LostMouseCapture;

            #endregion

            BuildPointsVisuals();

            // Layout changes of the path trigger a re-arrange of the thumbs; this subscription is
            // removed in OnUnloaded.
            _selectedPath.LayoutUpdated += OnLayoutUpdated;
            // Gestion du wake-up pour les redimensionnements
            Unloaded += OnUnloaded; // dès que l’adorner est « déchargé »   on retire l’abonnement   et l’adorner est libéré du GC.
        }
        private void OnLayoutUpdated(object? sender, EventArgs e)
        {
            // Indispensable pour que UltimateInput puisse redimensionner 
            // les points quand il change le DefiningGeometry de l'Adorner
            this.InvalidateArrange();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ToolTips.HideActionTooltip();   // on nettoie    avant de disparaître "au cas où"
                                            // Sécurité : se désabonner pour éviter les fuites
            _selectedPath.LayoutUpdated -= OnLayoutUpdated;
            // Et les événements du fantôme
            _ghostPath.MouseLeftButtonDown -= GhostPath_MouseLeftButtonDown;
            _ghostPath.MouseMove -= GhostPath_MouseMove;
            _ghostPath.MouseLeftButtonUp -= GhostPath_MouseLeftButtonUp;
            _ghostPath.LostMouseCapture -= GhostPath_LostMouseCapture;
        }

        private void GhostPath_LostMouseCapture(object sender, MouseEventArgs e)
        {
            _isDraggingShape = false;
        }

        private void BuildPointsVisuals()
        {
            // 1. On nettoie tous les anciens points
            for (int i = _visualChildren.Count - 1; i >= 0; i--)
            {
                // Only thumbs tagged with an int point index are removed; children without an int
                // Tag stay.
                if (_visualChildren[i] is Thumb t && t.Tag is int)
                {
                    _visualChildren.RemoveAt(i);
                }
            }

            if (_originalPoints == null) return;

            RefreshGeometry();
            // With 8 points, thumbs are created for indices 0, 3, 6 and 7. The other points have
            // no handle but still shape the curve.
            for (int i = 0; i < _originalPoints.Count; i++)
            {
                // On affiche toujours les points importants (début, fin et les points maîtres)
                // Supposons que vos points maîtres soient à l'index 0, 3, 6...
                if (i == 0 || i == _originalPoints.Count - 1 || i % 3 == 0)
                {
                    var thumb = CreateThumb(Cursors.Cross, Colors.DeepSkyBlue, i);
                    thumb.DragDelta += Thumb_DragDelta;

                    thumb.PreviewMouseLeftButtonDown += Thumb_PreviewMouseLeftButtonDown;
                    // "L'astuce" du Popup : 
                    thumb.MouseEnter += (s, e) =>
                    {
                        if (!IsTooltipVisible || GetIsLocked(_selectedPath)) return; //  - L'utilisateur a demandé à ne plus voir les tooltips (IsTooltipVisible est à false).
                                                                                     //  - OU le chemin est verrouillé( GetIsLocked).
                        _isHoveringThumb = true;
                        // position par rapport à l'adorner
                        Point p = e.GetPosition(this);
                        // On affiche les tips
                        ToolTips.ShowActionTooltip("Ctrl + Clic : Supprimer le point", p, this);
                    };

                    thumb.MouseLeave += (s, e) =>
                    {
                        _isHoveringThumb = false;
                        ToolTips.HideActionTooltip();
                    };
                }
            }
            // On applique la visibilité actuelle aux points créés
            UpdateThumbsVisibility();
        }

        /// <summary>
        /// When locked, the ghost also stops hit testing, so the whole curve cannot be dragged
        /// either.
        /// </summary>
        protected override void UpdateThumbsVisibility()
        {
            if (_selectedPath == null) return;

            bool isLocked = GetIsLocked(_selectedPath);
            var visibility = isLocked ? Visibility.Collapsed : Visibility.Visible;
            _ghostPath.IsHitTestVisible = !isLocked;
            foreach (UIElement child in _visualChildren)
            {
                if (child is Thumb t && t.Tag is int)
                {
                    t.Visibility = visibility;
                }
            }
        }

        /// <summary>
        /// The point is moved from path space to adorner space, offset by the drag, then mapped
        /// back, so any transform on the path is respected. Snapping is applied in canvas
        /// coordinates, where the grid lies.
        /// </summary>
        private void Thumb_DragDelta(object? sender, DragDeltaEventArgs e)
        {
            // 1. Sécurité universelle
            if (GetIsLocked(_selectedPath)) return;
            // Thumbs without an int index in their Tag are ignored.
            if (sender is not Thumb thumb || thumb.Tag is not int idx) return;

            // On masque les tooltips dès qu'on bouge un point
            ToolTips.HideActionTooltip();

            // 2. PosTrans : On calcule la position absolue actuelle du point dans SimpleLayout
            Point currentAbsPos = _selectedPath.TranslatePoint(_originalPoints[idx], this);

            // 3. Moov : On calcule la nouvelle position absolue
            Point targetAbsPos = new Point(
                currentAbsPos.X + e.HorizontalChange,
                currentAbsPos.Y + e.VerticalChange
            );

            // 4. PosRect : On convertit la position absolue en coordonnées locales du chemin
            Point newLocalPos = InverseTransformPoint(targetAbsPos);

            // 5. Snap : On applique le magnétisme du calque (SnapPoint d'UltimateInput), en coordonnées du canvas
            if (_snapProc != null && VisualTreeHelper.GetParent(_selectedPath) is UIElement canvas)
            {
                newLocalPos = canvas.TranslatePoint(_snapProc(_selectedPath.TranslatePoint(newLocalPos, canvas)), _selectedPath);
            }

            // 6. On met à jour le PointCollection
            _originalPoints[idx] = newLocalPos;

            // 7. Mise à jour de la géométrie et du Tag
            RefreshGeometry();
            UpdatePathTag();

            // 8. On invalide l'arrangement pour replacer les visuels
            InvalidateArrange();
        }
        /// <summary>
        /// Deletion happens only while more than two points remain, so a curve always keeps at
        /// least two. Marking the click handled keeps it from also reaching the thumb's drag or the
        /// adorner's insert logic. Without Ctrl, nothing is handled and the thumb drags normally.
        /// </summary>
        private void Thumb_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            // --- CAS 1 : SUPPRESSION (CTRL) ---
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && !GetIsLocked(_selectedPath))
            {
                if (sender is Thumb thumb && thumb.Tag is int indexToRemove)
                {
                    if (_originalPoints.Count > 2)
                    {
                        _originalPoints.RemoveAt(indexToRemove);
                        RefreshGeometry();
                        UpdatePathTag();
                        // Removing a point shifts the indices after it, so the thumbs are rebuilt
                        // to match their Tags again.
                        BuildPointsVisuals();
                        InvalidateArrange();

                        ToolTips.HideActionTooltip();
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Starts a whole-shape drag. Capturing the mouse keeps move and up events arriving on the
        /// ghost even when the pointer leaves it.
        /// </summary>
        private void GhostPath_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Si on a un CTRL, on sort immédiatement pour laisser l'événement "monter" 
            // vers OnMouseLeftButtonDown de l'Adorner ou vers le UIElement
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) return;
            if (GetIsLocked(_selectedPath)) return;

            _isDraggingShape = true;
            _lastMousePosition = e.GetPosition(this);
            _ghostPath.CaptureMouse();

            e.Handled = true; // Empêche tout autre comportement en dessous
        }
        /// <summary>
        /// When no drag is active, this only handles hover. The add-point tooltip appears within 10
        /// px of a control-polygon segment, while insertion in OnMouseLeftButtonDown accepts only 5
        /// px.
        /// </summary>
        private void GhostPath_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingShape)
            {
                // --- MODE SURVOL ---
                base.OnMouseMove(e);

                if (GetIsLocked(_selectedPath)) return;
                if (!IsTooltipVisible) return;
                if (_isHoveringThumb) return; // Déjà sur un point

                // Si la souris est sur le Thumb (ancrage), le Thumb gère son propre ToolTip, pas besoin du bulk "ajouter point"
                if (_anchorHandle.IsMouseOver) return;

                Point p = e.GetPosition(this);

                int idx = GetSegmentIndexAtPosition(p, 10);

                if (idx != -1)
                {
                    ToolTips.ShowActionTooltip("Ctrl + Clic : Ajouter un point", p, this);
                }
                else
                {
                    ToolTips.HideActionTooltip();
                }
                return;
            }

            Point currentMousePos = e.GetPosition(this);
            // The delta is measured in adorner space, then converted to a local vector, and every
            // point is shifted by it without snapping.
            Vector delta = currentMousePos - _lastMousePosition;

            // Ajoutez ce check pour éviter des micro-calculs à l'arrêt
            if (Math.Abs(delta.X) < 0.1 && Math.Abs(delta.Y) < 0.1) return;

            Vector localDelta = InverseTransformVector(delta);

            for (int i = 0; i < _originalPoints.Count; i++)
            {
                Point p = _originalPoints[i];
                _originalPoints[i] = new Point(p.X + localDelta.X, p.Y + localDelta.Y);
            }

            // Updated only after a move is applied, so moves under 0.1 px build up until they pass
            // the threshold.
            _lastMousePosition = currentMousePos;
            RefreshGeometry();
            UpdatePathTag();
            InvalidateArrange();
        }
        /// <summary>
        /// Only a click that started a shape drag is handled here; capture is released and dragging
        /// stops.
        /// </summary>
        private void GhostPath_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDraggingShape)
            {
                _isDraggingShape = false;
                _ghostPath.ReleaseMouseCapture();
                e.Handled = true;
            }
        }
        /// <summary>
        /// With Ctrl held and the curve unlocked, a click within 5 px of segment i inserts a new
        /// point at i+1. For points A, B, C, a click near B–C returns 1 and the new point goes to
        /// index 2, between B and C. It is stored in local coordinates without snapping.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // 1. On laisse BaseAdorner gérer le début du drag (OriginalX, OriginalY)
            base.OnMouseLeftButtonDown(e);
            // Sécurité : Si verrouillé, on arrête tout de suite
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && !GetIsLocked(_selectedPath))
            {
                Point p = e.GetPosition(this);
                // On utilise la tolérance pour savoir si on a cliqué sur le "mur" du Path
                int idx = GetSegmentIndexAtPosition(p, 5);
                if (idx != -1)
                {
                    // Ajout du point à la collection
                    Point localP = InverseTransformPoint(p);
                    _originalPoints.Insert(idx + 1, localP);

                    // Mise à jour de la forme et des données
                    RefreshGeometry();
                    UpdatePathTag();

                    // On reconstruit les poignées pour inclure le nouveau point
                    BuildPointsVisuals();

                    // Force l'arrangement immédiat
                    this.InvalidateArrange();

                    e.Handled = true;
                    return;
                }
            }
        }
        /// <summary>
        /// Path and ghost show the same curve, but the ghost gets its own clone rather than the
        /// instance assigned to the path.
        /// </summary>
        private void RefreshGeometry()
        {
            var geo = GeometryProvider.ConvertPolylineToSmoothPath(_originalPoints, _tolerance).Data;
            // Une courbe groupée avec ses pointes (FinalizeDrawing) les garde : ses bouts Triangle
            // marquent les extrémités fléchées, redessinées sur les points courants.
            if (_selectedPath.Data is GeometryGroup) geo = GeometryProvider.AddArrowHeads(geo, _originalPoints, _selectedPath.StrokeStartLineCap == PenLineCap.Triangle, _selectedPath.StrokeEndLineCap == PenLineCap.Triangle, _selectedPath.StrokeThickness);
            _selectedPath.Data = geo;
            if (_ghostPath != null) _ghostPath.Data = geo.Clone();
        }

        /// <summary>
        /// A new Tags replaces the old one on each edit. OriginalUserTag carries the earlier tag:
        /// the existing OriginalUserTag if set, otherwise the previous Tags itself, or the raw Tag
        /// if it was not a Tags. Once it is non-null it is carried forward unchanged, so repeated
        /// edits do not nest.
        /// </summary>
        private void UpdatePathTag()
        {
            object? originalUserTag = null;
            if (_selectedPath.Tag is Tags currentTags)
                originalUserTag = currentTags.OriginalUserTag ?? currentTags;
            else
                originalUserTag = _selectedPath.Tag;

            _selectedPath.Tag = new Tags
            {
                Kind = "SmoothPath",
                Points = _originalPoints,
                Smoothing = _tolerance,
                OriginalUserTag = originalUserTag
            };
        }
        // On ajoute une petite sécurité dans InverseTransformPoint
        private Point InverseTransformPoint(Point p)
        {
            try
            {
                // On demande à l'Adorner (this) de comparer sa position avec celle du _selectedPath
                var gt = this.TransformToVisual(_selectedPath);
                return gt.Transform(p);
            }
            catch
            {
                return p; // Si ça échoue, on retourne le point tel quel
            }
        }
        /// <summary>
        /// Subtracting two transformed points cancels the translation, so only scale and rotation
        /// affect the vector.
        /// </summary>
        private Vector InverseTransformVector(Vector v)
        {
            try
            {
                // Si Path a un Scale(2,2), un vecteur de (10,10) deviendra (5,5) ici
                var gt = this.TransformToVisual(_selectedPath);
                Point p0 = gt.Transform(new Point(0, 0));
                Point p1 = gt.Transform(new Point(v.X, v.Y));
                return p1 - p0;
            }
            catch { return v; }
        }
        /// <summary>
        /// Tests the straight segments between consecutive control points, not the smoothed curve.
        /// It returns the start index of the first segment within tolerance, or -1 when there are
        /// fewer than two points or no segment is close enough.
        /// </summary>
        private int GetSegmentIndexAtPosition(Point p, double tolerance = 5)
        {
            if (_originalPoints == null || _originalPoints.Count < 2) return -1;
            for (int i = 0; i < _originalPoints.Count - 1; i++)
            {
                // On convertit les points de l'origine dans le repère de l'Adorner pour comparer avec p
                Point a = _selectedPath.TranslatePoint(_originalPoints[i], this);
                Point b = _selectedPath.TranslatePoint(_originalPoints[i + 1], this);
                if (GetDistanceToSegment(p, a, b) < tolerance)
                {
                    return i;
                }
            }
            return -1;
        }

        // Calcul mathématique : Distance d'un point P au segment [AB]
        private double GetDistanceToSegment(Point p, Point a, Point b)
        {
            // A zero-length segment falls back to the distance from point a.
            double l2 = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
            if (l2 == 0) return (p - a).Length;

            // t is the projection of p onto the segment, clamped to [0,1]. For a=(0,0), b=(10,0)
            // and p=(15,3), t=1.5 is clamped to 1, the projection is (10,0) and the distance is
            // about 5.83.
            double t = Math.Max(0, Math.Min(1, ((p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y)) / l2));
            Point projection = new Point(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y));
            return (p - projection).Length;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            ToolTips.HideActionTooltip();
        }
        /// <summary>
        /// The ghost covers the whole adorner. Thumbs whose index is past the current point count
        /// are skipped. The anchor handle is an 18×18 box offset by (-25,+10) from the first point,
        /// so a first point at (100,50) places it at (75,60).
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            // On force le Ghost à suivre Width/Height
            _ghostPath?.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));

            foreach (UIElement child in _visualChildren)
            {
                if (child is Thumb t && t.Tag is int i && i < _originalPoints.Count)
                {
                    PlaceThumb(t, _originalPoints[i]);
                }
            }
            if (_originalPoints.Count > 0)
            {
                Point p = _selectedPath.TranslatePoint(_originalPoints[0], this);
                // Pointe en HAUT (vers 0), Corps en BAS (vers 14)
                // On le décale vers -15 pour qu'il DÉPASSE en haut du curseur
                _anchorHandle.Arrange(new Rect(p.X - 25, p.Y + 10, 18, 18));
            }
            return finalSize;
        }
    }
}
