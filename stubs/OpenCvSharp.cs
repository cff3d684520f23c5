// Stand-in for OpenCvSharp 2.x, which no registry here serves: a small pure C# replacement holding only
// the members SYREVIK calls, under the namespaces it names, doing the pixel work itself.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace OpenCvSharp
{
    public enum BitDepth { U8 = 8, F32 = 32 }
    public enum LoadMode { Unchanged = -1 }
    public enum ColorConversion { BgrToGray, RgbToGray, BgrToHsv_Full }
    public enum ThresholdType { Binary = 0 }
    public enum MatchTemplateMethod { CCoeffNormed = 5 }

    public struct CvSize
    {
        public int Width;
        public int Height;
        public CvSize(int width, int height) { Width = width; Height = height; }
    }

    public struct CvPoint
    {
        public int X;
        public int Y;
        public CvPoint(int x, int y) { X = x; Y = y; }
    }

    public struct CvRect
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public CvRect(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
        public int Left { get { return X; } set { X = value; } }
        public int Top { get { return Y; } set { Y = value; } }
        public override string ToString() { return string.Format("CvRect (x:{0} y:{1} width:{2} height:{3})", X, Y, Width, Height); }
    }

    public struct CvScalar
    {
        public double Val0, Val1, Val2, Val3;
        public CvScalar(double val0, double val1 = 0, double val2 = 0, double val3 = 0) { Val0 = val0; Val1 = val1; Val2 = val2; Val3 = val3; }
        public static bool operator ==(CvScalar a, CvScalar b) { return a.Val0 == b.Val0 && a.Val1 == b.Val1 && a.Val2 == b.Val2 && a.Val3 == b.Val3; }
        public static bool operator !=(CvScalar a, CvScalar b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is CvScalar && this == (CvScalar)obj; }
        public override int GetHashCode() { return Val0.GetHashCode() ^ Val1.GetHashCode() ^ Val2.GetHashCode() ^ Val3.GetHashCode(); }
    }

    /// <summary>An image of 1 or 3 channels (3 in B, G, R order), 8-bit or float, with a region of interest.</summary>
    public class IplImage : IDisposable
    {
        private readonly float[] data;
        private readonly BitDepth depth;
        private CvRect roi;
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int NChannels { get; private set; }

        public IplImage(int width, int height, BitDepth depth, int channels)
        {
            Width = width;
            Height = height;
            NChannels = channels;
            this.depth = depth;
            data = new float[width * height * channels];
            ResetROI();
        }

        public IplImage(string fileName) : this(new Bitmap(fileName), true) { }

        /// <summary>
        /// The load mode is ignored and the image always has 3 channels with alpha dropped, whereas
        /// OpenCvSharp with LoadMode.Unchanged keeps the file's own channels, alpha included.
        /// </summary>
        public static IplImage FromStream(Stream stream, LoadMode mode)
        {
            return new IplImage(new Bitmap(stream), true);
        }

        internal IplImage(Bitmap bmp, bool dispose) : this(bmp.Width, bmp.Height, BitDepth.U8, 3)
        {
            BitmapData bits = bmp.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] row = new byte[Width * 4];
            for (int y = 0; y < Height; y++)
            {
                Marshal.Copy(IntPtr.Add(bits.Scan0, y * bits.Stride), row, 0, row.Length);
                for (int x = 0; x < Width; x++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        data[(y * Width + x) * 3 + c] = row[x * 4 + c];
                    }
                }
            }
            bmp.UnlockBits(bits);
            if (dispose)
            {
                bmp.Dispose();
            }
        }

        internal float Get(int x, int y, int c)
        {
            return data[((roi.Y + y) * Width + roi.X + x) * NChannels + c];
        }

        internal void Set(int x, int y, int c, double value)
        {
            if (depth == BitDepth.U8)
            {
                value = Math.Max(0, Math.Min(255, Math.Round(value)));
            }
            data[((roi.Y + y) * Width + roi.X + x) * NChannels + c] = (float)value;
        }

        /// <summary>The pixel at (row, col) of the ROI.</summary>
        public CvScalar this[int row, int col]
        {
            get
            {
                if (row < 0 || col < 0 || row >= roi.Height || col >= roi.Width)
                {
                    throw new ArgumentOutOfRangeException("row, col", string.Format("({0}, {1}) is outside {2}", row, col, roi));
                }
                return new CvScalar(Get(col, row, 0), NChannels > 1 ? Get(col, row, 1) : 0, NChannels > 2 ? Get(col, row, 2) : 0);
            }
        }

        public CvRect GetROI() { return roi; }
        public CvSize GetSize() { return new CvSize(roi.Width, roi.Height); }
        public void ResetROI() { roi = new CvRect(0, 0, Width, Height); }

        /// <summary>Sets the ROI, clamped to the image; throws when it starts outside the image.</summary>
        public void SetROI(CvRect rect)
        {
            if (rect.X < 0 || rect.Y < 0 || rect.X >= Width || rect.Y >= Height)
            {
                throw new ArgumentOutOfRangeException("rect", rect + " starts outside the image");
            }
            roi = new CvRect(rect.X, rect.Y, Math.Max(0, Math.Min(rect.Width, Width - rect.X)), Math.Max(0, Math.Min(rect.Height, Height - rect.Y)));
        }

        private void CheckSize(IplImage dst, int dstChannels)
        {
            if (dst.roi.Width != roi.Width || dst.roi.Height != roi.Height || dst.NChannels != dstChannels)
            {
                throw new ArgumentException(string.Format("{0} x{1} does not fit {2} x{3}", roi, NChannels, dst.roi, dst.NChannels));
            }
        }

        /// <summary>Sets each pixel and channel of dst's ROI to value(x, y, channel), dst's ROI being of this one's size.</summary>
        internal void Fill(IplImage dst, int dstChannels, Func<int, int, int, double> value)
        {
            CheckSize(dst, dstChannels);
            for (int y = 0; y < roi.Height; y++)
                for (int x = 0; x < roi.Width; x++)
                    for (int c = 0; c < dstChannels; c++)
                        dst.Set(x, y, c, value(x, y, c));
        }

        public void Copy(IplImage dst)
        {
            Fill(dst, NChannels, (x, y, c) => Get(x, y, c));
        }

        public void CvtColor(IplImage dst, ColorConversion code)
        {
            if (NChannels != 3)
            {
                throw new ArgumentException("a colour conversion needs 3 channels");
            }
            CheckSize(dst, code == ColorConversion.BgrToHsv_Full ? 3 : 1);
            int r = (code == ColorConversion.RgbToGray) ? 0 : 2;
            for (int y = 0; y < roi.Height; y++)
            {
                for (int x = 0; x < roi.Width; x++)
                {
                    double red = Get(x, y, r), green = Get(x, y, 1), blue = Get(x, y, 2 - r);
                    if (code != ColorConversion.BgrToHsv_Full)
                    {
                        dst.Set(x, y, 0, 0.299 * red + 0.587 * green + 0.114 * blue);
                        continue;
                    }
                    double max = Math.Max(red, Math.Max(green, blue));
                    double diff = max - Math.Min(red, Math.Min(green, blue));
                    double hue = 0;
                    if (diff > 0)
                    {
                        hue = (max == red) ? 60 * (green - blue) / diff : (max == green) ? 120 + 60 * (blue - red) / diff : 240 + 60 * (red - green) / diff;
                    }
                    dst.Set(x, y, 0, (hue < 0 ? hue + 360 : hue) * 255 / 360);
                    dst.Set(x, y, 1, max == 0 ? 0 : diff * 255 / max);
                    dst.Set(x, y, 2, max);
                }
            }
        }

        public void Zero()
        {
            Fill(this, NChannels, (x, y, c) => 0);
        }

        /// <summary>
        /// The type is ignored and every call thresholds as Binary, unlike OpenCvSharp, which
        /// honours each ThresholdType.
        /// </summary>
        public double Threshold(IplImage dst, double thresh, double maxValue, ThresholdType type)
        {
            Fill(dst, NChannels, (x, y, c) => Get(x, y, c) > thresh ? maxValue : 0);
            return thresh;
        }

        /// <summary>Draws the outline from (x1, y1) to (x2, y2), clipped to the ROI (thickness 1, the only one called).</summary>
        public void Rectangle(int x1, int y1, int x2, int y2, CvScalar color, int thickness)
        {
            // The thickness is ignored and the outline is always one pixel wide, whereas
            // OpenCvSharp draws thicker lines and fills the rectangle when the thickness is
            // negative.
            double[] val = { color.Val0, color.Val1, color.Val2 };
            for (int y = Math.Max(0, y1); y <= Math.Min(roi.Height - 1, y2); y++)
            {
                for (int x = Math.Max(0, x1); x <= Math.Min(roi.Width - 1, x2); x++)
                {
                    if (x == x1 || x == x2 || y == y1 || y == y2)
                    {
                        for (int c = 0; c < NChannels; c++)
                        {
                            Set(x, y, c, val[c]);
                        }
                    }
                }
            }
        }

        /// <summary>The pixels are managed memory: nothing to free.</summary>
        public void Dispose() { }
    }

    public static class Cv
    {
        public static IplImage CreateImage(CvSize size, BitDepth depth, int channels) { return new IplImage(size.Width, size.Height, depth, channels); }
        public static void SetImageROI(IplImage image, CvRect rect) { image.SetROI(rect); }
        public static double Threshold(IplImage src, IplImage dst, double thresh, double maxValue, ThresholdType type) { return src.Threshold(dst, thresh, maxValue, type); }
        public static void CvtColor(IplImage src, IplImage dst, ColorConversion code) { src.CvtColor(dst, code); }

        /// <summary>Copies each channel of src into its single-channel image; null skips it.</summary>
        public static void Split(IplImage src, IplImage dst0, IplImage dst1, IplImage dst2, IplImage dst3)
        {
            IplImage[] dsts = { dst0, dst1, dst2, dst3 };
            for (int c = 0; c < 4; c++)
            {
                if (dsts[c] == null)
                {
                    continue;
                }
                if (c >= src.NChannels)
                {
                    throw new ArgumentException("the image has no channel " + c);
                }
                int channel = c;
                src.Fill(dsts[c], 1, (x, y, _) => src.Get(x, y, channel));
            }
        }

        /// <summary>
        /// Scores each position of templ inside image's ROI into result: the correlation of the mean-removed
        /// template with the mean-removed window over the product of their norms, 0 where either has no variance.
        /// </summary>
        public static void MatchTemplate(IplImage image, IplImage templ, IplImage result, MatchTemplateMethod method)
        {
            // The method is ignored and every call scores as CCoeffNormed, which OpenCvSharp does
            // only when that method is passed.
            CvSize size = image.GetSize(), tsize = templ.GetSize();
            if (image.NChannels != templ.NChannels || result.NChannels != 1
                || result.GetSize().Width != size.Width - tsize.Width + 1 || result.GetSize().Height != size.Height - tsize.Height + 1)
            {
                throw new ArgumentException("the template, image and result do not fit");
            }
            int n = tsize.Width * tsize.Height * templ.NChannels;
            double[] t = new double[n];
            double mean = 0, tnorm = 0;
            for (int i = 0; i < n; i++)
            {
                t[i] = templ.Get(i / templ.NChannels % tsize.Width, i / templ.NChannels / tsize.Width, i % templ.NChannels);
                mean += t[i] / n;
            }
            for (int i = 0; i < n; i++)
            {
                t[i] -= mean;
                tnorm += t[i] * t[i];
            }
            for (int y = 0; y + tsize.Height <= size.Height; y++)
            {
                for (int x = 0; x + tsize.Width <= size.Width; x++)
                {
                    double cross = 0, sum = 0, sqsum = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double v = image.Get(x + i / templ.NChannels % tsize.Width, y + i / templ.NChannels / tsize.Width, i % templ.NChannels);
                        cross += t[i] * v;
                        sum += v;
                        sqsum += v * v;
                    }
                    double wnorm = sqsum - sum * sum / n;
                    // A template with no variance gives 0 at every position here, whereas OpenCV
                    // fills the whole result with 1 for CCoeffNormed in that case.
                    result.Set(x, y, 0, (tnorm < 1e-6 || wnorm < 1e-6) ? 0 : cross / Math.Sqrt(tnorm * wnorm));
                }
            }
        }

        public static void MinMaxLoc(IplImage arr, out double minVal, out double maxVal, out CvPoint minLoc, out CvPoint maxLoc)
        {
            CvSize size = arr.GetSize();
            minVal = double.MaxValue;
            maxVal = double.MinValue;
            minLoc = maxLoc = new CvPoint();
            for (int y = 0; y < size.Height; y++)
            {
                for (int x = 0; x < size.Width; x++)
                {
                    double v = arr.Get(x, y, 0);
                    if (v < minVal) { minVal = v; minLoc = new CvPoint(x, y); }
                    if (v > maxVal) { maxVal = v; maxLoc = new CvPoint(x, y); }
                }
            }
        }
    }
}

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>A 3-channel BGR image of the bitmap.</summary>
        public static IplImage ToIplImage(this Bitmap bitmap)
        {
            return new IplImage(bitmap, false);
        }
    }
}
