namespace MiniVectorDraw
{
    /// <summary>
    /// Définit la structure d'une mesure FTU.
    /// </summary>
    public class MesureFTU
    {
        /// <summary>
        /// Le numéro de mesure.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// La mesure de l'épaisseur.
        /// </summary>
        public double Epaisseur { get; set; }
        /// <summary>
        /// La mesure de l'atténuation.
        /// </summary>
        public double dB { get; set; }
        /// <summary>
        /// L'incertitude de la mesure.
        /// </summary>
        public double Incertitude { get; set; }
        /// <summary>
        /// La mesure de l'épaisseur corrigée.
        /// </summary>
        public double EpCorrigee { get; set; }
    }
}
