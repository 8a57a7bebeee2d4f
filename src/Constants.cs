/*
 * Holds the shared settings of the drawing tool: pixel-millimetre conversion factors, default
 * colours and arrow spacing, wave velocities, a bounce limit, angle conversion, tolerances, the
 * gain step and the nominal sizes of the angle and zero-degree probes. Every member is const or
 * static readonly except CalculAngulaire, which is the one mutable global switch.
 */
using System;
using System.Windows.Media;

namespace MiniVectorDraw
{
    public static class Constants
    {
        // Conversions
        public const double PxPerMm = 3.7795275590551185; // 96 DPI / 25.4
        /// <summary>
        /// Reciprocal of PxPerMm, that is 25.4 / 96. For example, 96 px × 0.2646 ≈ 25.4 mm, and 10
        /// mm × PxPerMm ≈ 37.8 px.
        /// </summary>
        public const double MmPerPx = 0.26458333333333334;
        /// <summary>
        /// Static but not readonly, so any code may change it at runtime and every later reader
        /// sees the new value; only the values "Mm" and "S" are described.
        /// </summary>
        public static string CalculAngulaire = "Mm"; // "Mm" ou "S" pour choisir période ou sondé

        // Couleurs
        public static readonly SolidColorBrush CouleurTrait = Brushes.Black;
        public static readonly SolidColorBrush CouleurFond = Brushes.White;

        // Valeurs par défaut
        public const double DefaultArrowSize = 10;
        public const double DefaultTextGap = 5;

        // constantes

        public const double VELOCITY_T = 3250.0;
        public const double VELOCITY_L = 5920.0;
        public const int MAX_REBOUNDS = 22;

        /// <summary>
        /// Example: 30 × DEG_TO_RAD ≈ 0.5236 rad, and multiplying that by RAD_TO_DEG gives 30
        /// again.
        /// </summary>
        public const double DEG_TO_RAD = Math.PI / 180.0;
        public const double RAD_TO_DEG = 180.0 / Math.PI;
        public const double EPSILON = 1e-10;
        public const double DIFFRACTION_SEUIL_PX = 6.0;
        public const double DIFFRACTION_LINE_LEN = 14.0; //  les lignes sont maintenant toujours identiques
        public const double GAIN_STEP = 0.2;
        public const bool A_SCAN_SMOOTHED = true;
        public const double K_FACTOR_BEAM_SPREAD = 0.51; // Constante approximative pour l'angle de divergence du faisceau matière

        public const double FREQ_MULTIPLIER = 1e6;

        // sonde angle palpeur
        public const double DIAMETER_PROBE_ANGLE = 9.0;     // diamètre demi Amplitude, 2 cristaux
        public const double DIAMETER_PROBE_ZERO = 6.35;     // diamètre demi Amplitude, 1 cristal, 1/4"
        public const double PROBE_ANGLE_WIDTH = 60.0;       // Largeur 60mm
        public const double PROBE_ANGLE_HEIGHT = 40.0;      // Hauteur 40mm
        public const double PROBE_ZERO_WIDTH = 24.0;        // Largeur 24mm
        public const double PROBE_ZERO_HEIGHT = 34.0;       // Hauteur 34mm
        
    }
}
