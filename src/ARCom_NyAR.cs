/*
 * Tracks one square marker in camera frames using NyARToolkit and reports its pose to a
 * Coordinator. Init loads the camera calibration, resizes it to the video size, turns it into an
 * OpenGL projection matrix for the Coordinator, builds a detector for the pattern file, and
 * subscribes to camera frames. Each frame goes through OnCameraUpdate, which wraps the pixels in
 * the shared raster, runs detection, and raises ARUpdateEvent with a one-entry CalcResults list
 * only when a confident match is found. Destroy removes the frame subscription.
 */
using ARSS.Components.CalibComponents;
using System;
using NyARToolkitCSUtils.NyAR;
using System.Runtime.InteropServices;
using jp.nyatla.nyartoolkit.cs.core;
using jp.nyatla.nyartoolkit.cs.detector;
using System.Collections;

namespace ARSS.Components
{
    /// <summary>
    /// AR backward compatible module for nyartoolkit library
    /// It should be possible to replace this component with other AR toolkits such as ARToolkitPlus or OCVSharp comonents
    /// </summary>
    public class ARCom_NyAR : ARCom
    {
        /// <summary>
        /// Relative path, so it resolves against the process working directory.
        /// </summary>
        private const string camFile = "data/camera_para.dat";
        /// <summary>
        /// Near and far clip distances, used only by GetCameraFrustum for the depth row of the
        /// projection.
        /// </summary>
        private double minViewDistance = 1.0;
        private double maxViewDistance = 1000.0;
        /// <summary>
        /// Created in Init; OnCameraUpdate needs Init to have run first.
        /// </summary>
        private NyARSingleDetectMarker markerDetector = null;
        /// <summary>
        /// Sized from the camera's width, height and stride, not from the video size passed to
        /// Init.
        /// </summary>
        private DsBGRX32Raster raster = null;


        /// <summary>
        /// Utility function to calculate the camera's viewing frustrum from given camera's intrinsic properties
        /// </summary>
        /// <param name="arParam">NyARToolkit camera intrinsics</param>
        /// <returns>4x4 matrix defining the camera viewing frustrum, to be used with glMultMatrix functions</returns>
        protected double[] GetCameraFrustum(NyARParam arParam)
        {
            double[] camMatrix = new double[16];

            // decompMat splits the 3x4 perspective matrix into intrinsics (camFrustumMat) and the
            // camera's rotation and translation (camTransMat).
            NyARMat camTransMat = new NyARMat(3, 4);
            NyARMat camFrustumMat = new NyARMat(3, 4);
            double[,] camFrustum = new double[3, 3];
            double[,] camFrustumGL = new double[4, 4];
            int width, height, i, j;

            NyARIntSize scrSize = arParam.getScreenSize();
            width = scrSize.w;
            height = scrSize.h;

            arParam.getPerspectiveProjectionMatrix().decompMat(camFrustumMat, camTransMat);
            double[][] camFrustumArr = camFrustumMat.getArray();
            double[][] camTransArr = camTransMat.getArray();
            // Make camera frustum RH-coords
            for (i = 0; i < 4; i++)
            {
                // Rewrites row 1 as (height-1)*w - v so the projected v becomes (height-1) - v,
                // turning image rows that grow downward into a y axis that grows upward; all four
                // columns are updated.
                camFrustumArr[1][i] = (height - 1) * camFrustumArr[2][i] - camFrustumArr[1][i];
            }

            // renormalize camera matrix
            for (i = 0; i < 3; i++)
            {
                for (j = 0; j < 3; j++)
                {
                    // Dividing by element [2][2] scales the intrinsics so that element becomes 1;
                    // the fourth column is dropped here.
                    camFrustum[i, j] = camFrustumArr[i][j] / camFrustumArr[2][2];
                }
            }

            // Calculate projection matrix... Step 1 - convert to GL style
            camFrustumGL[0, 0] = 2 * camFrustum[0, 0] / (width - 1);
            // Skew term, scaled from pixels to the [-1, 1] range like the focal length above.
            camFrustumGL[0, 1] = 2 * camFrustum[0, 1] / (width - 1);
            // Maps the principal point from pixels in [0, width-1] to the GL range [-1, 1], negated
            // as in row 1 since w is -z. For width 640 and cx 319.5 the result is 0.
            camFrustumGL[0, 2] = -(2 * camFrustum[0, 2] / (width - 1) - 1.0);
            camFrustumGL[0, 3] = 0.0;

            camFrustumGL[1, 0] = 0.0;
            // Negated because row 3 makes w = -z.
            camFrustumGL[1, 1] = -(2.0 * camFrustum[1, 1] / (height - 1));
            camFrustumGL[1, 2] = -(2.0 * camFrustum[1, 2] / (height - 1) - 1.0);
            camFrustumGL[1, 3] = 0.0;

            camFrustumGL[2, 0] = 0.0;
            camFrustumGL[2, 1] = 0.0;
            // With near 1 and far 1000 this is 1001 / -999, about -1.002, and the next entry is
            // 2000 / -999, about -2.002, mapping depth between the planes into [-1, 1].
            camFrustumGL[2, 2] = (maxViewDistance + minViewDistance) / (minViewDistance - maxViewDistance);
            camFrustumGL[2, 3] = 2.0 * maxViewDistance * minViewDistance / (minViewDistance - maxViewDistance);

            camFrustumGL[3, 0] = 0.0;
            camFrustumGL[3, 1] = 0.0;
            // Sets clip-space w to -z, so the camera looks down the negative z axis.
            camFrustumGL[3, 2] = -1.0;
            camFrustumGL[3, 3] = 0.0;

            // Projection Matrix Step2 - Premultiply with camera position
            camMatrix[0] = (float)(camFrustumGL[0, 0] * camTransArr[0][0] + camFrustumGL[0, 1] * camTransArr[1][0] + camFrustumGL[0, 2] * camTransArr[2][0]);
            // Output is column-major: entries 0-3 are the first column of GL-matrix times
            // camera-transform, as glMultMatrix expects.
            camMatrix[1] = (float)(camFrustumGL[1, 0] * camTransArr[0][0] + camFrustumGL[1, 1] * camTransArr[1][0] + camFrustumGL[1, 2] * camTransArr[2][0]);
            camMatrix[2] = (float)(camFrustumGL[2, 0] * camTransArr[0][0] + camFrustumGL[2, 1] * camTransArr[1][0] + camFrustumGL[2, 2] * camTransArr[2][0]);
            camMatrix[3] = (float)(camFrustumGL[3, 0] * camTransArr[0][0] + camFrustumGL[3, 1] * camTransArr[1][0] + camFrustumGL[3, 2] * camTransArr[2][0]);

            camMatrix[4] = (float)(camFrustumGL[0, 0] * camTransArr[0][1] + camFrustumGL[0, 1] * camTransArr[1][1] + camFrustumGL[0, 2] * camTransArr[2][1]);
            camMatrix[5] = (float)(camFrustumGL[1, 0] * camTransArr[0][1] + camFrustumGL[1, 1] * camTransArr[1][1] + camFrustumGL[1, 2] * camTransArr[2][1]);
            camMatrix[6] = (float)(camFrustumGL[2, 0] * camTransArr[0][1] + camFrustumGL[2, 1] * camTransArr[1][1] + camFrustumGL[2, 2] * camTransArr[2][1]);
            camMatrix[7] = (float)(camFrustumGL[3, 0] * camTransArr[0][1] + camFrustumGL[3, 1] * camTransArr[1][1] + camFrustumGL[3, 2] * camTransArr[2][1]);

            camMatrix[8] = (float)(camFrustumGL[0, 0] * camTransArr[0][2] + camFrustumGL[0, 1] * camTransArr[1][2] + camFrustumGL[0, 2] * camTransArr[2][2]);
            camMatrix[9] = (float)(camFrustumGL[1, 0] * camTransArr[0][2] + camFrustumGL[1, 1] * camTransArr[1][2] + camFrustumGL[1, 2] * camTransArr[2][2]);
            camMatrix[10] = (float)(camFrustumGL[2, 0] * camTransArr[0][2] + camFrustumGL[2, 1] * camTransArr[1][2] + camFrustumGL[2, 2] * camTransArr[2][2]);
            camMatrix[11] = (float)(camFrustumGL[3, 0] * camTransArr[0][2] + camFrustumGL[3, 1] * camTransArr[1][2] + camFrustumGL[3, 2] * camTransArr[2][2]);

            // The translation column also adds camFrustumGL[i,3], treating the 3x4 camera
            // transform as 4x4 with a bottom row of 0 0 0 1.
            camMatrix[12] = (float)(camFrustumGL[0, 0] * camTransArr[0][3] + camFrustumGL[0, 1] * camTransArr[1][3] + camFrustumGL[0, 2] * camTransArr[2][3] + camFrustumGL[0, 3]);
            camMatrix[13] = (float)(camFrustumGL[1, 0] * camTransArr[0][3] + camFrustumGL[1, 1] * camTransArr[1][3] + camFrustumGL[1, 2] * camTransArr[2][3] + camFrustumGL[1, 3]);
            camMatrix[14] = (float)(camFrustumGL[2, 0] * camTransArr[0][3] + camFrustumGL[2, 1] * camTransArr[1][3] + camFrustumGL[2, 2] * camTransArr[2][3] + camFrustumGL[2, 3]);
            camMatrix[15] = (float)(camFrustumGL[3, 0] * camTransArr[0][3] + camFrustumGL[3, 1] * camTransArr[1][3] + camFrustumGL[3, 2] * camTransArr[2][3] + camFrustumGL[3, 3]);

            return camMatrix;
        }

        /// <summary>
        /// Raised only from OnCameraUpdate, and only on a detection that passes the confidence
        /// test.
        /// </summary>
        public override event Coordinator.ARUpdateHandler ARUpdateEvent;

        public override void Init(int vidWidth, int vidHeight, string boardCfg, string actionCfg, Coordinator co, CamVideoInfo cam)
        {
            CalcResults = new ArrayList();
            NyARParam param = new NyARParam();
            param.loadARParamFromFile(camFile);
            // Rescales the calibration to the video resolution; this has to happen before
            // GetCameraFrustum, which reads the screen size back from param.
            param.changeScreenSize(vidWidth, vidHeight);

            double[] camMatrix = GetCameraFrustum(param);
            co.AlignCamera(camMatrix); 

            // The pattern file is read as a 16 by 16 sample grid.
            NyARCode code = new NyARCode(16, 16);
            code.loadARPattFromFile(boardCfg);
            // 25 is the marker's physical width, so pose translations come out in the same unit.
            markerDetector = new NyARSingleDetectMarker(param, code, 25);
            // Continue mode lets the detector build on the previous frame's pose while tracking
            // continues.
            markerDetector.setContinueMode(true);
            raster = new DsBGRX32Raster(cam.Width, cam.Height, cam.Stride);
            co.SubscribeCameraUpdateHandler(OnCameraUpdate);
        }

        public override void OnCameraUpdate(byte[] _buffer)
        {
            // Pinning fixes the managed array in memory so its address can be handed to the
            // raster.
            GCHandle pinnedArray = GCHandle.Alloc(_buffer, GCHandleType.Pinned);
            IntPtr pointer = pinnedArray.AddrOfPinnedObject();
            raster.setBuffer(pointer, true);
            pinnedArray.Free();
            // Cleared on every frame, so a frame with no match leaves the list empty and raises no
            // event.
            CalcResults.Clear();
            // 150 is the binarization threshold; a match must also have confidence above 0.4.
            if (markerDetector.detectMarkerLite(raster, 150) && markerDetector.getConfidence() > 0.4)
            {
                NyARTransMatResult transMat = new NyARTransMatResult();
                markerDetector.getTransmationMatrix(transMat);
                // Receives the 3x4 rotation and translation as 12 doubles, which MatrixUtil
                // converts.
                double[] matPtr = new double[12];
                transMat.getValue(matPtr);

                ARMarker mkr = new ARMarker();
                // Every reported marker gets ID -1.
                mkr.ID = -1;
                mkr.TransMatrix = Util.MatrixUtil.GetDMatrixFromNyARTransMat(matPtr);
                CalcResults.Add(mkr);
                // Listeners receive the shared list itself, which the next frame clears.
                ARUpdateEvent(CalcResults);
            }
        }

        public override void Destroy(Coordinator co)
        {
            // Only the frame subscription is removed; the detector and raster stay in place.
            co.UnSubscribeCameraUpdateHandler(OnCameraUpdate);
        }
    }
}
