/*
 * Keeps the current line style as one mutable object: dash pattern, thickness 3, start and end
 * caps named by strings, and smoothing 10.
 */
using System.Windows.Media;


namespace MiniVectorDraw
{
    // Classe stockant les paramètres actuels (état global)
    public class LineStyleParameters
    {
        public DoubleCollection DashArray { get; set; }
        public double Thickness { get; set; } = 3;
        public string StartCapTag { get; set; } = "Round";
        public string EndCapTag { get; set; } = "Round";
        public double Smoothing { get; set; } = 10;
    }
}
