/*
 * Runs ARCom_NyAR through a Coordinator on synthetic 640x480 BGRX frames. The constructor writes a
 * pattern whose four quarter-turns differ, records each event's markers in seen, then calls Init.
 * The tests check the projection handed to the coordinator, the pose and turn of a marker, and
 * that nothing is raised for unmatched frames or after Destroy.
 */
using ARSS.Components;
using ARSS.Components.CalibComponents;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Numerics;
using jp.nyatla.nyartoolkit.cs.core;
using Xunit;

public class ARCom_NyARTests
{
    const int W = 640, H = 480;
    Coordinator co = new Coordinator();
    ARCom_NyAR ar = new ARCom_NyAR();
    /// <summary>
    /// Null until the handler runs, so Assert.Null(seen) means no event was raised.
    /// </summary>
    ArrayList seen;

    // The top-left quarter dark: each quarter-turn tells apart
    static bool Quadrant(int r, int c) => r < 8 && c < 8;

    /// <summary>
    /// Each step reads p at (15 - c, r), turning the 16x16 grid a quarter clockwise.
    /// </summary>
    static Func<int, int, bool> Turned(Func<int, int, bool> p, int quarters) =>
        quarters == 0 ? p : Turned((r, c) => p(15 - c, r), quarters - 1);

    static byte[] Blank() => Enumerable.Repeat((byte)255, W * H * 4).ToArray();

    // A 64 pixel marker centred on pixel (449.5, 149.5), rows bottom-up as the camera gives them
    static byte[] Frame(Func<int, int, bool> dark)
    {
        byte[] f = Blank();
        for (int y = 118; y < 182; y++)
        {
            for (int x = 418; x < 482; x++)
            {
                // Two pixels a cell give cells -8 to 23; the 8 cells on each side outside 0-15
                // form the black border.
                int r = (y - 118) / 2 - 8, c = (x - 418) / 2 - 8;
                if (r < 0 || r > 15 || c < 0 || c > 15 || dark(r, c))
                {
                    // Clears blue, green and red at the flipped row, so y = 118 lands in buffer
                    // row 361.
                    Array.Clear(f, ((H - 1 - y) * W + x) * 4, 3);
                }
            }
        }
        return f;
    }

    class Frustum : ARCom_NyAR
    {
        public double[] Of(NyARParam p) => GetCameraFrustum(p);
    }

    // The column-major GL array as a System.Numerics matrix, which holds it transposed
    static Matrix4x4 Gl(double[] m)
    {
        Matrix4x4 g = default;
        for (int i = 0; i < 16; i++)
        {
            // GL's m[12] to m[14] land in row 3, where Matrix4x4 keeps Translation.
            g[i / 4, i % 4] = (float)m[i];
        }
        return g;
    }

    public ARCom_NyARTests()
    {
        // Value i belongs to quarter-turn i / 768 and cell i % 256, row-major on 16 columns; all
        // three colour planes get the same 0 or 255.
        File.WriteAllText("marker.patt", string.Join(" ", Enumerable.Range(0, 4 * 3 * 256)
            .Select(i => Turned(Quadrant, i / 768)(i % 256 / 16, i % 16) ? 0 : 255)));
        ar.ARUpdateEvent += markers => seen = markers;
        ar.Init(W, H, "marker.patt", null, co, new CamVideoInfo { Width = W, Height = H, Stride = W * 4 });
    }

    [Fact]
    public void InitHandsTheCameraProjectionToTheCoordinator()
    {
        double[] m = co.CameraMatrix;
        Assert.Equal(2 * 700.9514 / 639, m[0], 1e-5);
        Assert.Equal(2 * 726.0941 / 479, m[5], 1e-5);
        Assert.Equal(1 - 2 * 316.5 / 639, m[8], 1e-5);
        Assert.Equal(2 * 241.5 / 479 - 1, m[9], 1e-5);
        Assert.Equal(-1.002, m[10], 1e-3);
        Assert.Equal(-1, m[11]);
        Assert.Equal(-2.002, m[14], 1e-3);

        // A calibration with the camera turned and moved gives the same projection times that pose
        Matrix4x4 pose = Matrix4x4.CreateFromYawPitchRoll(0.3f, 0.2f, 0.1f) * Matrix4x4.CreateTranslation(10, 20, 30);
        NyARParam param = new NyARParam();
        param.loadARParamFromFile("data/camera_para.dat");
        double[][] p = param.getPerspectiveProjectionMatrix().getArray();
        for (int i = 0; i < 3; i++)
        {
            // Row i times the transpose of pose applies pose before P, which in Numerics'
            // row-vector order is pose * Gl(m).
            p[i] = Enumerable.Range(0, 4).Select(c => Enumerable.Range(0, 4).Sum(k => p[i][k] * pose[c, k])).ToArray();
        }
        param.changeScreenSize(W, H);
        Matrix4x4 expected = pose * Gl(m), moved = Gl(new Frustum().Of(param));
        for (int i = 0; i < 16; i++)
        {
            Assert.Equal(expected[i / 4, i % 4], moved[i / 4, i % 4], 1e-3f);
        }
    }

    [Fact]
    public void MarkerFrameRaisesItsPose()
    {
        co.UpdateCamera(Frame(Quadrant));
        ARMarker mkr = Assert.IsType<ARMarker>(Assert.Single(seen));
        Assert.Equal(-1, mkr.ID);
        double z = 700.9514 * 25 / 64;
        Assert.Equal(133 * 25 / 64.0, mkr.TransMatrix.Translation.X, 1e-3);
        // Read top-down, the marker spans rows 118-181, centre 149.5; 149.5 - 241.5 = -92 is
        // negated for the renderer, giving +92.
        Assert.Equal(92 * z / 726.0941, mkr.TransMatrix.Translation.Y, 1e-3);
        Assert.Equal(-z, mkr.TransMatrix.Translation.Z, 1e-3);
        // An unturned marker keeps the identity rotation, with only y and z negated.
        Assert.Equal(Matrix4x4.CreateScale(1, -1, -1) * Matrix4x4.CreateTranslation(mkr.TransMatrix.Translation), mkr.TransMatrix);

        // Turned a quarter clockwise: the marker's x axis points down the image, so -y for the renderer
        co.UpdateCamera(Frame(Turned(Quadrant, 1)));
        Assert.Equal(new Vector3(0, -1, 0), Vector3.TransformNormal(Vector3.UnitX, ((ARMarker)seen[0]).TransMatrix));
    }

    [Fact]
    public void FramesWithoutTheMarkerRaiseNothing()
    {
        // No pixel is dark, so no box is found.
        co.UpdateCamera(Blank());
        // Alternate dark columns keep the border box, but the grid correlates 0 with every
        // quarter-turn: each 8-column block holds 4 dark and 4 light stripes.
        co.UpdateCamera(Frame((r, c) => c % 2 == 0));
        Assert.Null(seen);
    }

    [Fact]
    public void DestroyStopsFrames()
    {
        ar.Destroy(co);
        co.UpdateCamera(Frame(Quadrant));
        Assert.Null(seen);
    }
}
