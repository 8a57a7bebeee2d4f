using MiniVectorDraw;
using Xunit;

namespace MiniVectorDraw.Tests;

// Nettoyage d'un SVG brut : le dessin est ramené près de l'origine.
public class SvgServiceTests
{
    [Fact]
    public void CleanSvg_MovesAbsoluteCoordinatesOnceAndLeavesRelativeOnes()
    {
        string svg = "<svg><g transform=\"translate(300, 400)\"><rect x=\"150\" y=\"150\" width=\"50\" height=\"50\"/></g>"
                   + "<path d=\"m 200,250 l 300-150 H 600 V 500\"/></svg>";

        string clean = SvgService.CleanSvg(svg);

        // Le groupe est déplacé, son enfant le suit sans second décalage.
        Assert.Contains("translate(110, 160)", clean);
        Assert.Contains("<rect x=\"150\" y=\"150\"", clean);
        // Les déplacements relatifs restent, chaque coordonnée absolue sur son axe.
        Assert.Contains("d=\"m 10,10 l 300-150 H 410 V 260\"", clean);
        Assert.Contains("viewBox=\"0 0 420 370\"", clean);
    }
}
