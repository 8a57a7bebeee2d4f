/*
 * Each test calls a static Maths helper with plain doubles and compares the result within a
 * tolerance, where the third Assert.Equal argument is the number of decimal places checked.
 */
using MiniVectorDraw;
using Xunit;

namespace MiniVectorDraw.Tests;

// Fonctions géométriques appelées par les dessins (arcs, cotes, faisceaux UT).
public class MathsTests
{
    [Fact]
    public void GetPointOnEllipse_UsesTheTrueAngleAndKeepsTheCentreForAFlatEllipse()
    {
        var right = Maths.GetPointOnEllipse(10, 20, 100, 50, 0);
        Assert.Equal(110, right.X, 6);
        Assert.Equal(20, right.Y, 6);

        // Angle 90 on a 100 by 50 ellipse lands at (0, 50), so angles grow toward positive Y.
        var down = Maths.GetPointOnEllipse(0, 0, 100, 50, 90);
        Assert.Equal(0, down.X, 6);
        Assert.Equal(50, down.Y, 6);

        // Rayon nul : le centre, sans division par zéro.
        Assert.Equal((5.0, 7.0), Maths.GetPointOnEllipse(5, 7, 0, 0, 45));
    }

    [Fact]
    public void GetAngleFromPoint_IsInZeroTo360AndInvertsGetPointOnEllipse()
    {
        Assert.Equal(270, Maths.GetAngleFromPoint(0, 0, 0, -10), 6);
        Assert.Equal(0, Maths.GetAngleFromPoint(3, 3, 3, 3), 6);

        // Angle 200 survives the round trip, so the returned point lies on the ray at that angle.
        var p = Maths.GetPointOnEllipse(0, 0, 80, 30, 200);
        Assert.Equal(200, Maths.GetAngleFromPoint(0, 0, p.X, p.Y), 6);
    }

    [Fact]
    public void Distance_IsEuclidean()
    {
        Assert.Equal(5, Maths.Distance(1, 1, 4, 5), 10);
    }

    [Fact]
    public void GetAngleOffsetForDistance_KeepsTheSignAndIsZeroForNoRadius()
    {
        // Radius 100 and distance 50 give 50/100 = 0.5 rad, about 28.65 degrees.
        Assert.Equal(180.0 / Math.PI / 2, Maths.GetAngleOffsetForDistance(100, 50), 9);
        Assert.Equal(-180.0 / Math.PI / 2, Maths.GetAngleOffsetForDistance(100, -50), 9);
        Assert.Equal(0, Maths.GetAngleOffsetForDistance(0, 50));
    }
}
