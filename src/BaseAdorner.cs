/*
 * Provides the shared machinery for shape adorners: a collection of child visuals, round draggable
 * thumbs, a wide transparent hit area and a lock toggle drawn near the shape. Lock state is an
 * attached bool on the adorned element. Toggling it swaps the toggle's icon, sets cursors and asks
 * the subclass to show or hide its thumbs through UpdateThumbsVisibility. On load the adorner
 * walks up the visual tree to find a LayoutTransform ScaleTransform and counter-scales every thumb
 * by its inverse; setting CurrentZoom does the same later. Subclasses create their thumbs with
 * CreateThumb and position them with PlaceThumb inside their own arrange pass.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public abstract class BaseAdorner : Adorner
    {
        protected const double ThumbSize = 8.0;
        /// <summary>
        /// Holds the hit-area path built by CreateGhostPath so UpdateCursorState can restyle it. It
        /// stays null until a subclass creates one, and UpdateCursorState skips it while null.
        /// </summary>
        protected Path em;
        protected VisualCollection _visualChildren;
        protected Thumb _anchorHandle;
        protected Func<Point, Point> _snapProc;

        protected abstract void UpdateThumbsVisibility();

        #region Propriétés Statiques de verrouillage
        public static readonly DependencyProperty IsLockedProperty =
            DependencyProperty.RegisterAttached("IsLocked", typeof(bool), typeof(BaseAdorner),
            new PropertyMetadata(false, OnIsLockedChanged));

        public static bool GetIsLocked(DependencyObject obj) => (bool)obj.GetValue(IsLockedProperty);
        public static void SetIsLocked(DependencyObject obj, bool value) => obj.SetValue(IsLockedProperty, value);

        /// <summary>
        /// Only FrameworkElements react here. A locked element gets the No cursor, and an unlocked
        /// one has its local cursor cleared to null, which lets inherited or styled cursors apply
        /// again.
        /// </summary>
        private static void OnIsLockedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement fe)
            {
                bool locked = (bool)e.NewValue;
                fe.Cursor = locked ? Cursors.No : null;
            }
        }
        #endregion

        public double CurrentZoom
        {
            get => _currentZoom;
            set
            {
                // Setting the zoom rescales the thumbs at once and then re-arranges, because thumb
                // positions come from TranslatePoint and must be recomputed.
                _currentZoom = value;
                UpdateVisualScale();
                InvalidateArrange();
            }
        }

        private void UpdateVisualScale()
        {
            // Thumbs get the inverse of the zoom, so when the adorner is drawn under that zoom the
            // two cancel out. For example, at zoom 2 the factor is 0.5 and an 8-unit thumb still
            // appears 8 units across. One ScaleTransform instance is shared by every Thumb child,
            // including the lock toggle. The ghost path and guide lines are left unscaled.
            double thumbScale = 1.0 / _currentZoom;
            ScaleTransform st = new ScaleTransform(thumbScale, thumbScale);

            foreach (var child in _visualChildren)
            {
                if (child is Thumb thumb)
                {
                    thumb.RenderTransform = st;
                    // Scaling around the centre keeps each thumb centred on the point where
                    // PlaceThumb put it.
                    thumb.RenderTransformOrigin = new Point(0.5, 0.5); 
                }
            }
        }
        protected readonly Color ColorStart = Colors.LawnGreen;
        protected readonly Color ColorEnd = Colors.Tomato;
        protected readonly Color ColorMid = Colors.Gold;
        protected readonly Color ColorHandle = Colors.DeepSkyBlue;
        protected readonly Color ColorRotate = Colors.LawnGreen;
        protected readonly Color ColorTexte = Colors.Orange;

        protected double _currentZoom = 1.0;

        protected BaseAdorner(UIElement adornedElement, Func<Point, Point> snapProc) : base(adornedElement)
        {
            _snapProc = snapProc;
            _visualChildren = new VisualCollection(this);
            // Together with GetLayoutClip returning null, this lets the thumbs and the lock toggle
            // draw outside the adorned element's bounds. The toggle's offset to the left of the
            // start point depends on this.
            ClipToBounds = false;

            BuildAnchorHandle();

            // Zoom, icon and thumb visibility are applied on Loaded, after the subclass
            // constructor has created the thumbs that UpdateThumbsVisibility touches.
            Loaded += (s, e) =>
            {
                UpdateZoomFromParent();
                UpdateAnchorVisual(); // Assure la couleur correcte au chargement
                UpdateThumbsVisibility();
            };
        }

        private void UpdateZoomFromParent()
        {
            // Walks upward from the adorned element and takes ScaleX from the first ancestor whose
            // LayoutTransform is a ScaleTransform. If none is found, the zoom keeps its current
            // value (1.0 initially) and no counter-scale is applied.
            DependencyObject parent = VisualTreeHelper.GetParent(AdornedElement);
            while (parent != null)
            {
                if (parent is FrameworkElement fe && fe.LayoutTransform is ScaleTransform st)
                {
                    _currentZoom = st.ScaleX;
                    UpdateVisualScale();
                    return;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
        }

        protected override Geometry GetLayoutClip(Size layoutSlotSize) => null;

        protected Thumb CreateThumb(Cursor cursor, System.Windows.Media.Color color, object tag = null)
        {
            // Each thumb is a filled circle with a thin black outline, ThumbSize units across. It
            // is added to the visual children at once so it is rendered and hit-tested; the
            // optional tag is only stored on the thumb.
            var thumb = new Thumb { Cursor = cursor, Width = ThumbSize, Height = ThumbSize, Tag = tag };
            var template = new ControlTemplate(typeof(Thumb));
            var factory = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
            factory.SetValue(System.Windows.Shapes.Ellipse.FillProperty, new SolidColorBrush(color));
            factory.SetValue(System.Windows.Shapes.Ellipse.StrokeProperty, System.Windows.Media.Brushes.Black);
            factory.SetValue(System.Windows.Shapes.Ellipse.StrokeThicknessProperty, 1.0);
            template.VisualTree = factory;
            thumb.Template = template;
            _visualChildren.Add(thumb);
            return thumb;
        }

        protected void PlaceThumb(Thumb t, Point localPoint)
        {
            if (t == null) return;
            // Converts a point from the adorned element's coordinates into adorner space and
            // centres the thumb on it. With ThumbSize 8, a point at (100, 50) gives an 8-by-8
            // rectangle starting at (96, 46).
            Point p = AdornedElement.TranslatePoint(localPoint, this);
            t.Arrange(new Rect(p.X - ThumbSize / 2, p.Y - ThumbSize / 2, ThumbSize, ThumbSize));
        }

        protected Path CreateGhostPath()
        {
            // A transparent stroke 60 units wide, with hit testing on, turns the thin drawn shape
            // into a broad pointer target that shows the move or locked cursor.
            em = new Path
            {
                Stroke = System.Windows.Media.Brushes.Transparent,
                StrokeThickness = 60,
                Fill = System.Windows.Media.Brushes.Transparent,
                IsHitTestVisible = true
            };
            // The path is inserted at index 0 so it sits beneath every thumb and the lock toggle
            // and never blocks them from the mouse.
            _visualChildren.Insert(0, em);
            UpdateCursorState();
            return em;
        }

        protected void UpdateCursorState()
        {
            if (em == null) return;
            bool isLocked = GetIsLocked(AdornedElement);
            em.Cursor = isLocked ? Cursors.No : Cursors.SizeAll;
        }

        protected void BuildAnchorHandle()
        {
            _anchorHandle = new Thumb { Cursor = Cursors.Hand, Width = 18, Height = 18, Background = System.Windows.Media.Brushes.Transparent };
            ControlTemplate template = new ControlTemplate(typeof(Thumb));
            var grid = new FrameworkElementFactory(typeof(Grid));
            var background = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
            background.SetValue(System.Windows.Shapes.Ellipse.FillProperty, System.Windows.Media.Brushes.White);
            background.SetValue(System.Windows.Shapes.Ellipse.StrokeProperty, System.Windows.Media.Brushes.Gray);
            grid.AppendChild(background);

            var iconPath = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            iconPath.Name = "LockPath";
            iconPath.SetValue(System.Windows.Shapes.Path.StretchProperty, Stretch.Uniform);
            iconPath.SetValue(System.Windows.Shapes.Path.MarginProperty, new Thickness(3));
            grid.AppendChild(iconPath);

            template.VisualTree = grid;
            _anchorHandle.Template = template;

            // The preview stage catches the press before the Thumb's own handling, and marking it
            // handled keeps a click on the toggle from also starting a drag.
            _anchorHandle.PreviewMouseLeftButtonDown += (s, e) =>
            {
                var target = AdornedElement;
                if (target != null)
                {
                    bool currentLocked = GetIsLocked(target);
                    // Flips the attached lock on the adorned element. The property change updates
                    // that element's cursor through OnIsLockedChanged, while the icon, hit-area
                    // cursor and thumb visibility are refreshed by the next two calls.
                    SetIsLocked(target, !currentLocked);
                    UpdateAnchorVisual();
                    UpdateThumbsVisibility();
                    e.Handled = true;
                }
            };

            _visualChildren.Add(_anchorHandle);
        }

        protected void UpdateAnchorVisual()
        {
            UIElement target = AdornedElement;
            if (target == null) return;
            bool isLocked = GetIsLocked(target);

            // The icon path lives inside the toggle's template, so it can be found by its template
            // name only after the template has been applied. Before that the lookup yields null
            // and only the cursor is updated.
            Path iconPath = _anchorHandle.Template?.FindName("LockPath", _anchorHandle) as Path;
            if (iconPath != null)
            {
                // The locked state shows one icon filled red, and the unlocked state shows a
                // different icon filled green.
                if (isLocked)
                {
                    iconPath.Data = System.Windows.Media.Geometry.Parse("M12,17C10.89,17 10,16.1 10,15C10,13.89 10.89,13 12,13C13.1,13 14,13.89 14,15C14,16.1 13.1,17 12,17M18,8C19.1,8 20,8.9 20,10V20C20,21.1 19.1,22 18,22H6C4.89,22 4,21.1 4,20V10C4,8.9 4.89,8 6,8H7V6C7,3.24 9.24,1 12,1C14.76,1 17,3.24 17,6V8H18M12,3C10.34,3 9,4.34 9,6V8H15V6C15,4.34 13.66,3 12,3Z");
                    iconPath.Fill = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    iconPath.Data = System.Windows.Media.Geometry.Parse("M12,17C10.89,17 10,16.1 10,15C10,13.89 10.89,13 12,13C13.1,13 14,13.89 14,15C14,16.1 13.1,17 12,17M18,8C19.1,8 20,8.9 20,10V20C20,21.1 19.1,22 18,22H6C4.89,22 4,21.1 4,20V10C4,8.9 4.89,8 6,8H9V6C9,4.34 10.34,3 12,3C13.66,3 15,4.34 15,6V8H17V6C17,3.24 14.76,1 12,1C9.24,1 7,3.24 7,6V8H6");
                    iconPath.Fill = System.Windows.Media.Brushes.Green;
                }
            }
            UpdateCursorState();
        }

        /// <summary>
        /// Undoes a RotateTransform on the element by turning the vector through the negative
        /// angle; at 90 degrees, for example, (1, 0) becomes (0, -1). Any other kind of render
        /// transform, including a group, leaves the vector unchanged.
        /// </summary>
        protected Point InverseRotateVector(FrameworkElement element, Point vector)
        {
            if (element.RenderTransform is RotateTransform rotate)
            {
                double angleRad = -rotate.Angle * (Math.PI / 180.0);
                double cos = Math.Cos(angleRad);
                double sin = Math.Sin(angleRad);
                return new Point(vector.X * cos - vector.Y * sin, vector.X * sin + vector.Y * cos);
            }
            return vector;
        }

        protected Point GetVisualPosition(FrameworkElement element, Point localPoint)
        {
            return element.TranslatePoint(localPoint, this);
        }

        /// <summary>
        /// Children are reported from the shared collection, so everything created through
        /// CreateThumb, CreateGhostPath or BuildAnchorHandle is rendered and hit-tested in
        /// collection order, with the last entry on top.
        /// </summary>
        protected override int VisualChildrenCount => _visualChildren.Count;
        protected override Visual GetVisualChild(int index) => _visualChildren[index];
    }
}
