/*
 * Holds a 3x3 float matrix as nine values indexed row*3+column, starting as the identity. It can
 * be built from an array, another matrix, a floatArray or a frame, and can be written back out to
 * a floatArray. A frame's x, y and z axes fill rows 0, 1 and 2.
 */
using g4;
using System;
using System.Collections.Generic;

namespace mmg4SA
{
    public class mmMatrix
    {
        public float[] m = new float[9] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        public mmMatrix() { }
        public mmMatrix(float[] m2) { m2.CopyTo(m, 0); }
        public mmMatrix(mmMatrix v2) { v2.m.CopyTo(m, 0); }
        public mmMatrix(floatArray f) {
            for (int i = 0; i < 9; ++i) { m[i] = f.getitem(i); }
        }

        public mmMatrix(mmg4.mmFrame f)
        {
            m[0] = f.x[0]; m[1] = f.x[1]; m[2] = f.x[2];
            m[3] = f.y[0]; m[4] = f.y[1]; m[5] = f.y[2];
            m[6] = f.z[0]; m[7] = f.z[1]; m[8] = f.z[2];
        }

        public float this[int key] { get { return m[key]; } set { m[key] = value; } }

        public floatArray toFloatArray() {
            floatArray f = new floatArray(9);
            for (int i = 0; i < 9; ++i) { f.setitem(i, m[i]); }
            return f;
        }

        /// <summary>
        /// Swaps the three off-diagonal pairs (1,3), (2,6) and (5,7) in place, while the diagonal
        /// entries 0, 4 and 8 stay put.
        /// </summary>
        public void ToTranspose()
        {
            float temp = m[3]; m[3] = m[1]; m[1] = temp;
            temp = m[2]; m[2] = m[6]; m[6] = temp;
            temp = m[5]; m[5] = m[7]; m[7] = temp;
        }
        /// <summary>
        /// Transposes a copy, so this matrix is left unchanged.
        /// </summary>
        public mmMatrix Transpose()
        {
            mmMatrix res = new mmMatrix(this);
            res.ToTranspose();
            return res;
        }
    }
}
