/*
 * Each test builds a new GridManager, toggles grids with SetSquareGrid and SetIsoGrid, then reads
 * its flags: enabling one grid clears the other, the magnet argument applies to the grid being
 * turned on, and switching off a grid that is not shown leaves the shown one untouched.
 */
using MiniVectorDraw;
using Xunit;

namespace MiniVectorDraw.Tests;

// Règles des boutons de grille : une seule grille à la fois, l'aimant suit la grille affichée.
public class GridManagerTests
{
    [Fact]
    public void OneGridAtATime_MagnetFollowsTheEnabledGrid()
    {
        var grid = new GridManager();
        grid.SetSquareGrid(true, magnet: true);
        Assert.True(grid.IsSquareGridActive && grid.IsMagnetActive && !grid.IsIsometric);

        grid.SetIsoGrid(true, magnet: false);
        Assert.True(grid.IsIsoGridActive && grid.IsIsometric);
        Assert.False(grid.IsSquareGridActive);
        Assert.False(grid.IsMagnetActive);
    }

    [Fact]
    public void SwitchingBothGridsOff_SwitchesTheMagnetOff()
    {
        var grid = new GridManager();
        grid.SetIsoGrid(true, magnet: true);
        // Turning the only shown grid off clears the magnet even though magnet: true is passed.
        grid.SetIsoGrid(false, magnet: true);

        Assert.False(grid.IsVisible);
        Assert.False(grid.IsMagnetActive);
    }

    [Fact]
    public void SwitchingOffTheHiddenGrid_KeepsTheShownGridAndItsMagnet()
    {
        var grid = new GridManager();
        grid.SetSquareGrid(true, magnet: true);
        grid.SetIsoGrid(false, magnet: false);

        Assert.True(grid.IsSquareGridActive);
        Assert.True(grid.IsMagnetActive);
    }
}
