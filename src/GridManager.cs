/*
 * Keeps grid display state and snaps pointer positions to the shown grid. At most one grid is on
 * at a time, and switching both off also switches the magnet off. SnapToGrid moves points only
 * while the magnet flag is set.
 */
using System;
using System.Windows;

namespace MiniVectorDraw
{
    public class GridManager
    {
        private const double GRID_SIZE = 20.0;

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

        public Point SnapToGrid(Point currentPoint)
        {
            if (!_isMagnetActive) return currentPoint;

            if (_showIsoGrid)
            {
                double h = GRID_SIZE;
                // Columns are 20 apart in X, with points every 2·20·tan 30°, about 23.09, in Y;
                // even-numbered columns are shifted by half of that. Example: (41,10) lands in
                // column 2, so Y snaps to about 11.55, giving (40, 11.55).
                double vSpacing = 2.0 * h * Math.Tan(30 * Math.PI / 180);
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
