/*
 * Converts a frame3f struct into mmFrame and back, then builds an mmMatrix from the frame. The
 * test checks the matrix's nine floats, with tan1, tan2 and the normal as consecutive triples, and
 * its transpose. It also rebuilds the transpose from toFloatArray. A frame made only from a point
 * gives the identity.
 */
using g4;
using mmg4;
using mmg4SA;
using Xunit;

public class MmFrameTests
{
    [Fact]
    public void FrameAndMatrixConvertToEditorTypesAndBack()
    {
        var f = new frame3f { origin_x = 1, origin_y = 2, origin_z = 3, tan1_x = 0, tan1_y = 1, tan1_z = 0, tan2_x = -1, tan2_y = 0, tan2_z = 0, normal_x = 0, normal_y = 0, normal_z = 1 };
        var frame = new mmFrame(f);
        Assert.Equal(2, frame.origin[1]);
        Assert.Equal(1, frame.x[1]);
        frame3f back = frame.toFrame3f();
        Assert.Equal((f.origin_z, f.tan1_y, f.tan2_x, f.normal_z), (back.origin_z, back.tan1_y, back.tan2_x, back.normal_z));

        // Each frame axis becomes one block of three; the transpose turns them into columns.
        var m = new mmMatrix(frame);
        // The triples are tan1 (0, 1, 0), tan2 (-1, 0, 0) and the normal (0, 0, 1), in that order.
        Assert.Equal(new float[] { 0, 1, 0, -1, 0, 0, 0, 0, 1 }, m.m);
        var t = m.Transpose();
        Assert.Equal(new float[] { 0, -1, 0, 1, 0, 0, 0, 0, 1 }, t.m);
        // The indexer reads the flat array directly, so index 1 is tan1's y.
        Assert.Equal(1, m[1]);
        var viaEditor = new mmMatrix(t.toFloatArray());
        Assert.Equal(t.m, viaEditor.m);
        Assert.Equal(new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, new mmMatrix(new mmFrame(new Vector3f(4, 5, 6))).m);
    }
}
