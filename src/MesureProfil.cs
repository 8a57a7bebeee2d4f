/*
 * Holds one profile measurement point: its two identifiers, the measured X and Y position with an
 * offset in millimetres, and the same four ultrasonic results that MesureFTU carries.
 */
namespace MiniVectorDraw
{
    /// <summary>
    /// Définit la structure d'une mesure de profil.
    /// </summary>
    public class MesureProfil
    {
        // Identification de la mesure
        public string NumPoint { get; set; }
        public string PointOrigine { get; set; }

        // Coordonnées du point exact mesuré
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public double Delta { get; set; } // Ecart exprimé en mm

        // Résultats de la mesure ultrasonore
        public double Epaisseur { get; set; }
        public double dB { get; set; }
        public double Incertitude { get; set; }
        public double EpCorrigee { get; set; }
    }
}
