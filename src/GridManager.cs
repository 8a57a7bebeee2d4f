/*
 * Keeps grid display state, paints the shown grid as the canvas background and snaps pointer
 * positions to it. At most one grid is on at a time, and switching both off also switches the
 * magnet off. SnapToGrid moves points only while the magnet flag is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiniVectorDraw
{
    public class GridManager
    {
        private const double GRID_SIZE = 20.0;
        // Écart vertical des points de la grille isométrique, partagé par le dessin et l'aimant
        private static readonly double IsoRowSpacing = 2.0 * GRID_SIZE * Math.Tan(30 * Math.PI / 180);

        private bool _showSquareGrid = false;
        private bool _showIsoGrid = false;
        private bool _isMagnetActive = false;

        public bool IsMagnetActive { get => _isMagnetActive; set => _isMagnetActive = value; }
        public bool IsSquareGridActive => _showSquareGrid;
        public bool IsIsoGridActive => _showIsoGrid;
        public bool IsVisible => _showSquareGrid || _showIsoGrid;
        public bool IsIsometric => _showIsoGrid;

        public void ToggleSquareGrid()
        {
            _showSquareGrid = !_showSquareGrid;
            _showIsoGrid = false;
            if (!_showSquareGrid && !_showIsoGrid) _isMagnetActive = false;
        }

        public void ToggleIsoGrid()
        {
            _showIsoGrid = !_showIsoGrid;
            _showSquareGrid = false;
            if (!_showSquareGrid && !_showIsoGrid) _isMagnetActive = false;
        }

        /// <summary>
        /// The magnet can be turned on here with no grid shown; SnapToGrid then uses the square
        /// spacing.
        /// </summary>
        public void ToggleMagnet()
        {
            _isMagnetActive = !_isMagnetActive;
        }

        /// <summary>
        /// Turning this grid off while the other one is on leaves the magnet as it was. The magnet
        /// argument is used only when enabling.
        /// </summary>
        public void SetSquareGrid(bool enabled, bool magnet)
        {
            _showSquareGrid = enabled;
            if (enabled)
            {
                _showIsoGrid = false;
                _isMagnetActive = magnet;
            }
            else if (!_showIsoGrid)
            {
                _isMagnetActive = false;
            }
        }

        public void SetIsoGrid(bool enabled, bool magnet)
        {
            _showIsoGrid = enabled;
            if (enabled)
            {
                _showSquareGrid = false;
                _isMagnetActive = magnet;
            }
            else if (!_showSquareGrid)
            {
                _isMagnetActive = false;
            }
        }

        /// <summary>
        /// Paints the shown grid as the canvas Background, as a tile anchored at the canvas origin
        /// so the lines pass through the points SnapToGrid snaps to: lines every GRID_SIZE for the
        /// square grid; for the isometric one, vertical lines every GRID_SIZE and ±30° lines
        /// through the same lattice (tile 2·GRID_SIZE by 2·GRID_SIZE·tan 30°). With no grid the
        /// background stays a plain brush, never null, so empty areas still take clicks and drops.
        /// </summary>
        public void UpdateCanvasBackground(Canvas canvas)
        {
            if (canvas == null) return;
            if (!IsVisible)
            {
                canvas.Background = Constants.CouleurFond;
                return;
            }

            double w = GRID_SIZE;
            double h = GRID_SIZE;
            var lines = new GeometryGroup();
            if (_showIsoGrid)
            {
                // Even columns (x = 0, 2·GRID_SIZE) hold points at v/2, odd ones at 0 and v.
                double v = IsoRowSpacing;
                w = 2 * GRID_SIZE;
                h = v;
                lines.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, h)));
                lines.Children.Add(new LineGeometry(new Point(GRID_SIZE, 0), new Point(GRID_SIZE, h)));
                lines.Children.Add(new LineGeometry(new Point(w, 0), new Point(w, h)));
                lines.Children.Add(new LineGeometry(new Point(0, v / 2), new Point(GRID_SIZE, 0)));
                lines.Children.Add(new LineGeometry(new Point(0, v / 2), new Point(GRID_SIZE, v)));
                lines.Children.Add(new LineGeometry(new Point(GRID_SIZE, 0), new Point(w, v / 2)));
                lines.Children.Add(new LineGeometry(new Point(GRID_SIZE, v), new Point(w, v / 2)));
            }
            else
            {
                // Lines on all four edges: each tile draws half of the shared edge lines.
                lines.Children.Add(new RectangleGeometry(new Rect(0, 0, w, h)));
            }

            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(Constants.CouleurFond, null, new RectangleGeometry(new Rect(0, 0, w, h))));
            drawing.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(Color.FromRgb(210, 210, 210)), 1), lines));

            // Absolute viewport and viewbox of one tile: drawing units are canvas units.
            canvas.Background = new DrawingBrush(drawing)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, w, h),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, w, h),
                ViewboxUnits = BrushMappingMode.Absolute
            };
        }

        public Point SnapToGrid(Point currentPoint)
        {
            if (!_isMagnetActive) return currentPoint;

            if (_showIsoGrid)
            {
                double h = GRID_SIZE;
                // Columns are 20 apart in X, with points every 2·20·tan 30°, about 23.09, in Y;
                // even-numbered columns are shifted by half of that. Example: (41,10) lands in
                // column 2, so Y snaps to about 11.55, giving (40, 11.55).
                double vSpacing = IsoRowSpacing;
                int n = (int)Math.Round(currentPoint.X / h);
                double snapX = n * h;
                double snapY;
                if (n % 2 == 0) snapY = Math.Round((currentPoint.Y - vSpacing / 2.0) / vSpacing) * vSpacing + vSpacing / 2.0;
                else snapY = Math.Round(currentPoint.Y / vSpacing) * vSpacing;
                return new Point(snapX, snapY);
            }

            // Example: (27,33) snaps to (20,40). Math.Round sends exact halves to the even
            // multiple, so x 10 goes to 0 and x 30 goes to 40.
            double snappedX = Math.Round(currentPoint.X / GRID_SIZE) * GRID_SIZE;
            double snappedY = Math.Round(currentPoint.Y / GRID_SIZE) * GRID_SIZE;
            return new Point(snappedX, snappedY);
        }
    }
}
