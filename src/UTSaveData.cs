using System.Collections.Generic;

namespace MiniVectorDraw
{
    /// <summary>
    /// Définit les données propres à l'UT.
    /// </summary>
    public class UTSaveData
    {
        /// <summary>
        /// Circonférence de la pièce.
        /// </summary>
        public double Circonference { get; set; }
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
        public double Diametre { get; set; }
        /// <summary>
        /// Indications.
        /// </summary>
        public List<IndicationData> Indications { get; set; }
        /// <summary>
        /// Les mesures de profil UT standard.
        /// </summary>
        public List<MesureProfil> MesuresProfilUT { get; set; }
        /// <summary>
        /// Les mesures de profil UT avancé
        /// </summary>
        public List<MesureProfil> MesuresProfilUTAvance { get; set; }
    }
}
