// Stand-in for NyARToolkit for C#, which no package registry serves: only the members that
// ARCom_NyAR calls. It finds one marker seen face-on, not a full tracker.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using jp.nyatla.nyartoolkit.cs.core;
using NyARToolkitCSUtils.NyAR;

namespace jp.nyatla.nyartoolkit.cs.core
{
    public class NyARIntSize
    {
        public int w, h;
    }

    public class NyARMat
    {
        private double[][] m;

        public NyARMat(int rows, int cols)
        {
            m = Enumerable.Range(0, rows).Select(i => new double[cols]).ToArray();
        }

        public double[][] getArray()
        {
            return m;
        }

        // Splits this 3x4 projection P into K [R|t] by Gram-Schmidt on its rows, the last first:
        // row i of P is the sum of k[i][j] * row j of [R|t] for j >= i
        public void decompMat(NyARMat cpara, NyARMat trans)
        {
            double[][] k = cpara.m, r = trans.m;
            for (int i = 2; i >= 0; i--)
            {
                double[] v = (double[])m[i].Clone();
                for (int j = i + 1; j < 3; j++)
                {
                    k[i][j] = dot(m[i], r[j]);
                    for (int c = 0; c < 4; c++)
                    {
                        v[c] -= k[i][j] * r[j][c];
                    }
                }
                k[i][i] = Math.Sqrt(dot(v, v));
                for (int c = 0; c < 4; c++)
                {
                    r[i][c] = v[c] / k[i][i];
                }
            }
        }

        private static double dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }
    }

    public class NyARParam
    {
        private NyARIntSize size = new NyARIntSize();
        private NyARMat mat = new NyARMat(3, 4);

        // Big-endian width, height and the 3x4 projection row by row; the distortion after it is not used
        public void loadARParamFromFile(string file)
        {
            byte[] data = File.ReadAllBytes(file);
            size.w = BinaryPrimitives.ReadInt32BigEndian(data);
            size.h = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(4));
            for (int i = 0; i < 12; i++)
            {
                mat.getArray()[i / 4][i % 4] = BinaryPrimitives.ReadDoubleBigEndian(data.AsSpan(8 + 8 * i));
            }
        }

        public void changeScreenSize(int w, int h)
        {
            double[][] p = mat.getArray();
            for (int c = 0; c < 4; c++)
            {
                p[0][c] *= (double)w / size.w;
                p[1][c] *= (double)h / size.h;
            }
            size.w = w;
            size.h = h;
        }

        public NyARIntSize getScreenSize()
        {
            return size;
        }

        public NyARMat getPerspectiveProjectionMatrix()
        {
            return mat;
        }
    }

    public class NyARCode
    {
        internal int width, height;
        // The grey (mean of the colour planes) of each quarter-turn, row by row
        internal double[][] grey;

        public NyARCode(int w, int h)
        {
            width = w;
            height = h;
        }

        // Pattern text file: for each of 4 quarter-turns, each turned one more quarter clockwise,
        // 3 colour planes of height rows of width values 0-255
        public void loadARPattFromFile(string file)
        {
            int[] v = File.ReadAllText(file).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            int n = width * height;
            grey = new double[4][];
            for (int d = 0; d < 4; d++)
            {
                grey[d] = new double[n];
                for (int i = 0; i < n; i++)
                {
                    grey[d][i] = (v[3 * n * d + i] + v[3 * n * d + n + i] + v[3 * n * d + 2 * n + i]) / 3.0;
                }
            }
        }
    }

    public class NyARTransMatResult
    {
        internal double[] value = new double[12];

        public void getValue(double[] o)
        {
            Array.Copy(value, o, 12);
        }
    }
}

namespace NyARToolkitCSUtils.NyAR
{
    public class DsBGRX32Raster
    {
        internal int width, height, stride;
        private byte[] buffer;

        public DsBGRX32Raster(int width, int height, int stride)
        {
            this.width = width;
            this.height = height;
            this.stride = stride;
            buffer = new byte[stride * height];
        }

        // Copies the frame, taking its rows bottom-up when flip is true
        public void setBuffer(IntPtr ptr, bool flip)
        {
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(ptr + (flip ? height - 1 - y : y) * stride, buffer, y * stride, stride);
            }
        }

        internal double getGrey(int x, int y)
        {
            int i = y * stride + x * 4;
            return (buffer[i] + buffer[i + 1] + buffer[i + 2]) / 3.0;
        }
    }
}

namespace jp.nyatla.nyartoolkit.cs.detector
{
    public class NyARSingleDetectMarker
    {
        private NyARParam param;
        private NyARCode code;
        private double markerWidth, confidence;
        private bool continueMode;
        private int turns, left, top, right, bottom;

        public NyARSingleDetectMarker(NyARParam param, NyARCode code, double markerWidth)
        {
            this.param = param;
            this.code = code;
            this.markerWidth = markerWidth;
        }

        public void setContinueMode(bool mode)
        {
            continueMode = mode;
        }

        // The marker is the box around the dark pixels; its inner half, inside a border a quarter
        // of its width, is sampled on the pattern's grid and matched to each quarter-turn
        public bool detectMarkerLite(DsBGRX32Raster raster, int threshold)
        {
            left = raster.width;
            top = raster.height;
            right = bottom = -1;
            for (int y = 0; y < raster.height; y++)
            {
                for (int x = 0; x < raster.width; x++)
                {
                    if (raster.getGrey(x, y) < threshold)
                    {
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }
            if (right < 0)
            {
                return false;
            }
            int w = code.width, h = code.height;
            double[] sample = new double[w * h];
            for (int i = 0; i < sample.Length; i++)
            {
                sample[i] = raster.getGrey((int)(left + (right - left + 1) * (0.25 + (i % w + 0.5) / (2 * w))),
                    (int)(top + (bottom - top + 1) * (0.25 + (i / w + 0.5) / (2 * h))));
            }
            confidence = -1;
            for (int d = 0; d < 4; d++)
            {
                double c = correlate(sample, code.grey[d]);
                if (c > confidence)
                {
                    confidence = c;
                    turns = d;
                }
            }
            return true;
        }

        // Normalised correlation, -1 to 1; NaN for a flat grid, which no threshold passes
        private static double correlate(double[] a, double[] b)
        {
            double ma = a.Average(), mb = b.Average(), ab = 0, aa = 0, bb = 0;
            for (int i = 0; i < a.Length; i++)
            {
                ab += (a[i] - ma) * (b[i] - mb);
                aa += (a[i] - ma) * (a[i] - ma);
                bb += (b[i] - mb) * (b[i] - mb);
            }
            return ab / Math.Sqrt(aa * bb);
        }

        public double getConfidence()
        {
            return confidence;
        }

        // Face-on pose, turned about z (clockwise in the image) by the matched quarter-turns
        public void getTransmationMatrix(NyARTransMatResult result)
        {
            double[][] p = param.getPerspectiveProjectionMatrix().getArray();
            double z = p[0][0] * markerWidth / (right - left + 1), a = turns * Math.PI / 2;
            double c = Math.Round(Math.Cos(a)), s = Math.Round(Math.Sin(a));
            result.value = new double[] { c, -s, 0, ((left + right) / 2.0 - p[0][2]) * z / p[0][0],
                s, c, 0, ((top + bottom) / 2.0 - p[1][2]) * z / p[1][1], 0, 0, 1, z };
        }
    }
}
