/*
 * Stores a coordinate frame as an origin plus three axis vectors, and converts it to and from
 * frame3f by copying each component. The x, y and z axes map to tan1, tan2 and normal. The
 * parameterless and origin-only constructors both start from the world axes, and no conversion
 * normalizes or orthogonalizes the vectors.
 */
using g4;

namespace mmg4
{
    public class mmFrame
    {
        public g4.Vector3f origin;
        public g4.Vector3f x;
        public g4.Vector3f y;
        public g4.Vector3f z;

        public mmFrame() {
            origin = new g4.Vector3f(0, 0, 0);
            x = new g4.Vector3f(1, 0, 0);
            y = new g4.Vector3f(0, 1, 0);
            z = new g4.Vector3f(0, 0, 1);
        }

        public mmFrame(g4.Vector3f o) {
            origin = new g4.Vector3f(o);
            x = new g4.Vector3f(1, 0, 0);
            y = new g4.Vector3f(0, 1, 0);
            z = new g4.Vector3f(0, 0, 1);
        }

        public mmFrame(frame3f f)
        {
            origin = new g4.Vector3f(f.origin_x, f.origin_y, f.origin_z);
            x = new g4.Vector3f(f.tan1_x, f.tan1_y, f.tan1_z);
            y = new g4.Vector3f(f.tan2_x, f.tan2_y, f.tan2_z);
            z = new g4.Vector3f(f.normal_x, f.normal_y, f.normal_z);
        }

        /// <summary>
        /// Each field is copied component by component into the matching frame3f members, the
        /// reverse of the frame3f constructor.
        /// </summary>
        public frame3f toFrame3f() {
            frame3f f = new frame3f() { 
                origin_x = origin[0], origin_y = origin[1], origin_z = origin[2],
                tan1_x = x[0], tan1_y = x[1], tan1_z = x[2],
                tan2_x = y[0], tan2_y = y[1], tan2_z = y[2],
                normal_x = z[0], normal_y = z[1], normal_z = z[2]
            };
            return f;
        }
    }
}
