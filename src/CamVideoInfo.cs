/*
 * Frame geometry; Stride counts bytes per row, width times four.
 */
namespace ARSS.Components.CalibComponents
{
    public class CamVideoInfo
    {
        public int Width, Height, Stride;
    }
}
