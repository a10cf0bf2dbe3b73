using System.Numerics;

namespace ARSS.Util
{
    public static class MatrixUtil
    {
        /// <summary>
        /// Turns the detector's 3x4 pose [R|t] (x right, y down, z forward), row by row, into the
        /// model-view matrix for GetCameraFrustum's projection (y up, looking down -z)
        /// </summary>
        /// <returns>rows y and z negated, in row-vector layout, so Translation is the marker centre</returns>
        public static Matrix4x4 GetDMatrixFromNyARTransMat(double[] m)
        {
            return new Matrix4x4(
                (float)m[0], (float)-m[4], (float)-m[8], 0,
                (float)m[1], (float)-m[5], (float)-m[9], 0,
                (float)m[2], (float)-m[6], (float)-m[10], 0,
                (float)m[3], (float)-m[7], (float)-m[11], 1);
        }
    }
}
