/*
 * Holds one detected marker: its ID and its pose matrix.
 */
using System.Numerics;

namespace ARSS.Components
{
    public class ARMarker
    {
        public int ID;
        public Matrix4x4 TransMatrix;
    }
}
