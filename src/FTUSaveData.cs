using System.Collections.Generic;

namespace MiniVectorDraw
{
    /// <summary>
    /// Définit les données propres au FTU.
    /// </summary>
    public class FTUSaveData
    {
        /// <summary>
        /// Circonférence de la pièce.
        /// </summary>
        public double Circonference { get; set; } = 0;
        /// <summary>
        /// Abscisse du centre de la pièce.
        /// </summary>
        public double CentreX { get; set; }
        /// <summary>
        /// Ordonnée du centre de la pièce.
        /// </summary>
        public double CentreY { get; set; }
        /// <summary>
        /// Diamètre de la pièce.
        /// </summary>
        public double Diametre { get; set; } = 0;
        /// <summary>
        /// Les mesures de FTU standard.
        /// </summary>
        public List<MesureFTU> MesuresFTU { get; set; }
        /// <summary>
        /// Les mesures de profil FTU.
        /// </summary>
        public List<MesureProfil> MesuresProfilFTU { get; set; }
    }
}
