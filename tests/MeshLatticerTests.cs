using System;
using System.Collections.Generic;
using System.Linq;
using ClipperG4Offset;
using g4;
using Xunit;
using static ImplicitShapes;

// MeshLatticer.AddHollowOrLatticeCore on a closed 10 x 10 x 10 box centred on the origin
// (so the lattice's cross bars, at local z = 0, run through the cavity), wall 1, lattice spacing 3.
public class MeshLatticerTests
{
    static readonly DMesh3 Box = new DMesh3().AddBox(new Vector3d(-5, -5, -5), new Vector3d(5, 5, 5));

    static DMesh3 Core(CoreFillMode mode, LatticeType type = LatticeType.Cubes, bool cross = false, Frame3f? frame = null,
        List<BoundedImplicitFunction3d> holes = null, DMesh3 mesh = null) =>
        new MeshLatticer().AddHollowOrLatticeCore(mesh ?? Box, 1, 3, 0.6, 0.4, cross, 24, 20, mode, type, frame, holes);

    static double WallDistance(Vector3d p) => 5 - Math.Max(Math.Abs(p.x), Math.Max(Math.Abs(p.y), Math.Abs(p.z)));

    [Fact]
    public void Solid_ReturnsACopy()
    {
        DMesh3 copy = Core(CoreFillMode.Solid);
        Assert.NotSame(Box, copy);
        Assert.Equal(12, copy.TriangleCount);
        copy.SetVertex(0, new Vector3d(9, 9, 9));
        Assert.Equal(-5, Box.GetVertex(0).x);
    }

    [Fact]
    public void Hollow_IsTheInnerSkinOneWallInside_FacingInward()
    {
        DMesh3 skin = Core(CoreFillMode.Hollow);
        Assert.True(IsClosed(skin));
        Assert.All(skin.VertexIndices(), v => Assert.InRange(WallDistance(skin.GetVertex(v)), 0.85, 1.15));
        // Facing into the hollow makes the enclosed volume negative: about -(8^3), the corners
        // a little rounded.
        Assert.InRange(SignedVolume(skin), -512, -490);
    }

    [Fact]
    public void Lattice_DiffersFromHollowWhereTheStruts_AreForEachTypeWithCrossBarsAndFrame()
    {
        double hollow = SignedVolume(Core(CoreFillMode.Hollow));
        foreach (LatticeType type in Enum.GetValues(typeof(LatticeType)))
        {
            // The struts stay solid inside the cavity; the space between them stays hollow.
            DMesh3 plain = Core(CoreFillMode.Lattice, type);
            DMesh3 crossed = Core(CoreFillMode.Lattice, type, cross: true);
            Assert.True(IsClosed(plain) && IsClosed(crossed));
            Assert.All(plain.VertexIndices(), v => Assert.True(WallDistance(plain.GetVertex(v)) > 0.98));
            // Posts stand on a grid of 3 from the box's corner (hex rows 2.6 apart, odd ones shifted).
            double y = type == LatticeType.Hexes ? 0.196 : 1;
            Assert.Equal(0, Winding(plain, new Vector3d(-2, y, 2)), 2);
            Assert.Equal(-1, Winding(plain, new Vector3d(-0.5, -0.5, 2)), 2);
            double vp = SignedVolume(plain), vc = SignedVolume(crossed);
            Assert.InRange(vp, hollow * 0.95, hollow * 0.6);
            // Cross bars join the posts through the middle of the cavity.
            Assert.Equal(-1, Winding(plain, new Vector3d(-0.5, y, 0)), 2);
            Assert.Equal(0, Winding(crossed, new Vector3d(-0.5, y, 0)), 2);
            Assert.True(vc > vp + 1, $"{type}: {vc} vs {vp}");
        }

        // A tilted frame tilts the posts.
        var tilted = Core(CoreFillMode.Lattice, frame: new Frame3f(new Vector3f(0, 0, 0), new Vector3f(1, 0, 1)));
        Assert.True(IsClosed(tilted));
        Assert.NotEqual(SignedVolume(Core(CoreFillMode.Lattice)), SignedVolume(tilted), 1);
    }

    [Fact]
    public void DrainCylinders_SpreadAlongTheLoopPointingInward_AndStaySolidInTheCavity()
    {
        // 12 points around the box at z = 0, counter-clockwise from +Z, starting mid-side.
        var loop = Enumerable.Range(0, 12).Select(i =>
        {
            double s = (5 + i * 40.0 / 12) % 40;
            return s < 10 ? new Vector3d(s - 5, -5, 0) : s < 20 ? new Vector3d(5, s - 15, 0)
                 : s < 30 ? new Vector3d(25 - s, 5, 0) : new Vector3d(-5, 35 - s, 0);
        }).ToList();
        var holes = MeshLatticer.CreateDrainCylindersFromLoop(loop, 4, 1, 4);

        // Indices 0, 3, 6, 9: the middles of the four sides, each pointing into the box.
        Assert.Equal(new[] { loop[0], loop[3], loop[6], loop[9] }, holes.Select(h => h.Center));
        Assert.All(holes, h => Assert.Equal(1, h.Axis.Dot(-h.Center.Normalized), 9));
        Vector3d first = loop[0];
        Assert.True(holes[0].Value(ref first) < 0);

        // Each cylinder reaches 1 past the wall, so a 1 x pi plug of the cavity stays solid.
        double hollow = SignedVolume(Core(CoreFillMode.Hollow));
        DMesh3 drilled = Core(CoreFillMode.Hollow, holes: holes.Cast<BoundedImplicitFunction3d>().ToList());
        Assert.True(IsClosed(drilled));
        Assert.InRange(SignedVolume(drilled) - hollow, 4 * Math.PI - 3, 4 * Math.PI + 3);
    }

    [Fact]
    public void OpenMesh_IsMeshedFromTheSeedsOnItsRim()
    {
        // Rim vertices seed the marching; with a wall thinner than a cube the cavity surface
        // passes their cubes, so the skin grows from there: below the rim it stays 0.3 inside.
        DMesh3 open = new DMesh3().AddBox(new Vector3d(-5, -5, -5), new Vector3d(5, 5, 5), withoutTop: true);
        DMesh3 skin = new MeshLatticer().AddHollowOrLatticeCore(open, 0.3, 3, 0.6, 0.4, false, 10, 20, CoreFillMode.Hollow, LatticeType.Cubes);
        Assert.True(skin.TriangleCount > 0);
        Assert.All(skin.VertexIndices().Select(skin.GetVertex).Where(p => p.z < 4),
            p => Assert.InRange(WallDistance(p), 0.25, 0.35));
    }
}
