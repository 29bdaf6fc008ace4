/*
 * Checks the affine matrix and vector types the REX pose code uses, then the tripod leg solver
 * built on them. Cols and Rot build expected matrices by hand so that each result can be compared
 * element by element with Near. The solver case uses legs with identity rests, so each foot's
 * solved position can be worked out from the bone lengths alone.
 */
using System;
using System.Collections.Generic;
using RexSkinPack;
using Xunit;

public class PoseTests
{
    /// <summary>
    /// Lays the vectors out as the columns of a row-major array with a last row of 0 0 0 1, so x, y
    /// and z are the images of the unit axes and t is the translation.
    /// </summary>
    static M4 Cols(V3 x, V3 y, V3 z, V3 t) => new M4(new[] { x.x, y.x, z.x, t.x, x.y, y.y, z.y, t.y, x.z, y.z, z.z, t.z, 0, 0, 0, 1 });

    static M4 Rot(char axis, double degrees)
    {
        // Degrees become radians; a 90 degree turn about z maps (1, 0, 0) to (0, 1, 0).
        double a = degrees * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        return axis == 'x' ? Cols(new V3(1, 0, 0), new V3(0, c, s), new V3(0, -s, c), new V3())
             : axis == 'y' ? Cols(new V3(c, 0, -s), new V3(0, 1, 0), new V3(s, 0, c), new V3())
             : Cols(new V3(c, s, 0), new V3(-s, c, 0), new V3(0, 0, 1), new V3());
    }

    static void Near(V3 expected, V3 actual, int digits = 9)
    {
        // Digits is the number of decimal places xUnit compares.
        Assert.Equal(expected.x, actual.x, digits); Assert.Equal(expected.y, actual.y, digits); Assert.Equal(expected.z, actual.z, digits);
    }

    static void Near(M4 expected, M4 actual)
    {
        for (int i = 0; i < 16; i++) Assert.Equal(expected.v[i], actual.v[i], 9);
    }

    [Fact]
    public void InverseUndoesAnAffineMatrixPivotsAndRejectsASingularOne()
    {
        var m = new M4(new double[] { 2, 1, 0, 4, 0, 3, 1, -5, 1, 0, 1, 6, 0, 0, 0, 1 });
        Near(new M4(), m * m.Inverse());
        Near(new M4(), m.Inverse() * m);
        // The swap has a zero where the first pivot would be, so the inverse has to exchange rows;
        // the swap is its own inverse.
        var swap = new M4(new double[] { 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        Near(swap, swap.Inverse());
        // The second row is twice the first, so the matrix is singular and Inverse throws.
        Assert.Throws<InvalidOperationException>(() => new M4(new double[] { 1, 2, 0, 0, 2, 4, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }).Inverse());
    }

    [Theory]
    [InlineData(1, 0, 0, 0, 1, 0)]
    [InlineData(0, 0, 1, 1, 1, 0)]
    [InlineData(1, 2, 3, 2, 4, 6)]
    [InlineData(1, 2, 3, -1, -2, -3)]
    [InlineData(0, 1, 0, 0, -1, 0)]
    public void AlignIsARotationTakingAOntoB(double ax, double ay, double az, double bx, double by, double bz)
    {
        V3 a = new V3(ax, ay, az), b = new V3(bx, by, bz);
        M4 r = M4.Align(a, b);
        // Align maps a's unit vector onto b's, and the checks below require its columns to be
        // orthonormal and right-handed with no translation, also for opposite vectors, where the
        // cross product of a and b is zero.
        Near(b.Unit(), r.Direction(a.Unit()));
        V3 x = r.Direction(new V3(1, 0, 0)), y = r.Direction(new V3(0, 1, 0)), z = r.Direction(new V3(0, 0, 1));
        Assert.Equal(1, x.Length, 9); Assert.Equal(1, y.Length, 9); Assert.Equal(0, V3.Dot(x, y), 9);
        Near(z, V3.Cross(x, y));
        Near(new V3(), r.Translation);
    }

    [Theory]
    [InlineData('z', 90, 0.5, 45)]
    [InlineData('z', 90, 0, 0)]
    [InlineData('x', 190, 0.5, -85)]
    [InlineData('x', 170, 0.5, 85)]
    [InlineData('y', 160, 0.25, 40)]
    [InlineData('z', 170, 1, 170)]
    public void RotationFractionScalesTheShorterArc(char axis, double degrees, double fraction, double expected)
    {
        // 190 degrees about x is the shorter arc of -170, so half gives -85, while 170 gives 85; a
        // fraction of 1 keeps 170 and 0 gives the identity.
        Near(Rot(axis, expected), Rot(axis, degrees).RotationFraction(fraction));
    }

    [Fact]
    public void RotationFractionRejectsFractionsOutsideZeroToOne()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Rot('z', 30).RotationFraction(1.5));
        Assert.Throws<ArgumentOutOfRangeException>(() => Rot('z', 30).RotationFraction(-0.1));
    }

    [Fact]
    public void StretchAlongScalesOnlyAlongTheDirection()
    {
        // Direction ignores translation; the stretch axis is taken as a direction only, so its
        // length 3 does not matter, and (1, 1, 5) stretched by 2 along x gives (2, 1, 5).
        Near(new V3(2, 1, 5), M4.StretchAlong(new V3(3, 0, 0), 2).Direction(new V3(1, 1, 5)));
        M4 diagonal = M4.StretchAlong(new V3(1, 1, 0), 3);
        Near(new V3(3, 3, 0), diagonal.Direction(new V3(1, 1, 0)));
        // A vector at right angles to the stretch direction comes back unchanged.
        Near(new V3(1, -1, 2), diagonal.Direction(new V3(1, -1, 2)));
        // Zero, negative, NaN and infinite factors are each rejected.
        foreach (double bad in new[] { 0, -1, double.NaN, double.PositiveInfinity })
            Assert.Throws<ArgumentOutOfRangeException>(() => M4.StretchAlong(new V3(1, 0, 0), bad));
    }

    [Fact]
    public void RigidFrameKeepsZAndTranslationAndStripsScaleAndShear()
    {
        M4 r = Rot('z', 30);
        V3 ex = r.Direction(new V3(1, 0, 0)), ey = r.Direction(new V3(0, 1, 0)), ez = r.Direction(new V3(0, 0, 1)), t = new V3(1, 2, 3);
        // The columns are 2ex+ey, 3ey+ez and 4ez; the expected frame is the bare rotation with
        // translation t, so the z column keeps its direction while scale and shear are removed.
        M4 skewed = Cols(ex * 2 + ey, ey * 3 + ez, ez * 4, t);
        r.Translation = t;
        Near(r, skewed.RigidFrame());
    }

    /// <summary>
    /// Hip at the origin, knee at (2, 0, 0) and foot at (2, 0, -1) give an upper bone of 2 and a
    /// lower bone of 1, with identity rests.
    /// </summary>
    static RexPoseSolver.Leg Leg(string label) => new RexPoseSolver.Leg
    {
        Label = label, Driver = label, Hip = new V3(0, 0, 0), Knee = new V3(2, 0, 0), Foot = new V3(2, 0, -1),
        ContactLocal = new V3(), ContactIdle = new V3(),
        UpperRest = new M4(), LowerRest = new M4(), FootRest = new M4(), IdleDriverInverse = new M4()
    };

    [Fact]
    public void TripodClampsReachBetweenBoneDifferenceAndSumAndReportsErrorsPerLeg()
    {
        // Upper bone 2, lower bone 1: the foot reaches between 1 and 3 from the hip.
        var solver = new RexPoseSolver(new[] { Leg("In"), Leg("Far"), Leg("Near") }, new M4(), new M4(), new M4(), new M4(), new M4());
        // A matrix that only translates.
        M4 At(double x, double y, double z) { var m = new M4(); m.Translation = new V3(x, y, z); return m; }
        var native = new Dictionary<string, M4>
        {
            ["ROOT"] = new M4(), ["PlatformBase"] = new M4(), ["FlowerBase"] = new M4(),
            // Horizontal driver motion reaches the foot at 55 percent, vertical in full.
            ["In"] = At(0, 0, 0), ["Far"] = At(0, 0, -3), ["Near"] = At(-1.5 / 0.55, 0, 1)
        };
        // Solve gives the pose by bone name and one error per leg, in the order the legs were
        // passed.
        var pose = solver.Solve(native, out double[] errors);
        // In stays at (2, 0, -1) with no error; Far aims at (2, 0, -4), sqrt(20) away, clamped to
        // 3 - 1e-5; Near's driver moves the target by (-1.5, 0, 1) to (0.5, 0, 0), 0.5 away,
        // clamped up to 1 + 1e-5.
        Assert.Equal(new[] { 0, Math.Sqrt(20) - 3 + 1e-5, 0.5 + 1e-5 }, errors, new Tolerance());
        Near(new V3(2, 0, -1), pose["REX_Tripod_In_Foot"].Translation);
        Near(new V3(2, 0, -4) * ((3 - 1e-5) / Math.Sqrt(20)), pose["REX_Tripod_Far_Foot"].Translation);
        Near(new V3(1 + 1e-5, 0, 0), pose["REX_Tripod_Near_Foot"].Translation);
    }

    /// <summary>
    /// Compares errors within 1e-9; the constant hash keeps values that count as equal from hashing
    /// apart.
    /// </summary>
    sealed class Tolerance : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;
        public int GetHashCode(double d) => 0;
    }
}
