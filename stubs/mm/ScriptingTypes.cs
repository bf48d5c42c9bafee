// Stand-in for the 3D editor's scripting types frame3f and floatArray (global namespace):
// only the members mmg4.mmFrame and mmg4SA.mmMatrix call.

/// <summary>A frame as the editor passes it: origin, two tangents and a normal, as floats.</summary>
public class frame3f
{
    public float origin_x, origin_y, origin_z;
    public float tan1_x, tan1_y, tan1_z;
    public float tan2_x, tan2_y, tan2_z;
    public float normal_x, normal_y, normal_z;
}

/// <summary>A fixed-size float array as the editor passes it.</summary>
public class floatArray
{
    readonly float[] values;
    public floatArray(int nElements) { values = new float[nElements]; }
    public float getitem(int index) { return values[index]; }
    public void setitem(int index, float value) { values[index] = value; }
}
