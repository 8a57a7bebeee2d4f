namespace MiniVectorDraw
{
    /// <summary>
    /// Configuration pour les points orthogonaux et obliques (UT)
    /// </summary>
    public class ProfilPointConfig
    {
        /// <summary>
        /// Nombre de points au centre
        /// </summary>
        public int Centre { get; set; } = 0;
        /// <summary>
        /// Nombre de points amonts ('moins' ou '-')
        /// </summary>
        public int Amont { get; set; } = 3;

        /// <summary>
        /// Nombre de points avals ('plus' ou '+')
        /// </summary>
        public int Aval { get; set; } = 3;
    }



}
