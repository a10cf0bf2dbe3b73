/*
 * Relays each camera frame buffer to the handlers subscribed through a multicast delegate, and
 * keeps the latest camera projection array for other code to read.
 */
using System.Collections;

namespace ARSS.Components
{
    /// <summary>
    /// Hands camera frames to the AR modules and keeps the camera projection for the renderer
    /// </summary>
    public class Coordinator
    {
        public delegate void ARUpdateHandler(ArrayList markers);
        public delegate void CameraUpdateHandler(byte[] buffer);

        private CameraUpdateHandler cameraUpdate;
        public double[] CameraMatrix;

        public void SubscribeCameraUpdateHandler(CameraUpdateHandler handler)
        {
            cameraUpdate += handler;
        }

        public void UnSubscribeCameraUpdateHandler(CameraUpdateHandler handler)
        {
            cameraUpdate -= handler;
        }

        public void UpdateCamera(byte[] buffer)
        {
            // With no subscribers the delegate is null and the frame is dropped; otherwise each
            // handler runs in subscription order on the caller's thread.
            cameraUpdate?.Invoke(buffer);
        }

        public void AlignCamera(double[] camMatrix)
        {
            // Keeps the caller's array itself, not a copy.
            CameraMatrix = camMatrix;
        }
    }
}
