/*
 * Enumerations for beam point roles and ultrasonic beam wave types; their values follow
 * declaration order from 0.
 */
namespace MiniVectorDraw
{
    public enum BeamPointType
    {
        YellowFree,  // Point libre (simple)
        BlueMaster,  // Centre (Maître)
        BlueSlave,   // 'PointCrossMaître' (Esclave)
        GreenHandle  // Poignée de direction
    }

    public enum UTBeamType
    {
        LongitudinalIncident,
        TransversalTransmitted,
        LongitudinalReflected,
        TransversalReflected,
        SurfaceRayleigh
    }
}
