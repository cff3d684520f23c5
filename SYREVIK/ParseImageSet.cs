/*
 * Holds one set of ten 8-bit images of equal size derived from a captured frame: color, gray,
 * binary, per-channel binary, per-channel 256-level planes and HSV. Create allocates them,
 * parseImage fills them from a source image's ROI, and getImage or the public fields hand them
 * out. Create must run before parseImage, because parseImage sizes its copy from RGB. All images
 * share one ROI, set by parseImage or SetRoi, so later reads see only the captured area.
 */
using OpenCvSharp;
using System;
using System.Linq;

namespace SYREVIK
{
    public class ParseImageSet : IDisposable
    {
        public IplImage RGB;
        public IplImage GRAY;
        public IplImage BINARY;
        public IplImage R;
        public IplImage G;
        public IplImage B;
        public IplImage HSV;
        public IplImage R256;
        public IplImage G256;
        public IplImage B256;
        /// <summary>
        /// Earlier images are released before allocating, so calling this again with a new size
        /// replaces the whole set; RGB and HSV get three channels, the rest one.
        /// </summary>
        public void Create(CvSize size)
        {
            Misc.Dispose(RGB);
            Misc.Dispose(GRAY);
            Misc.Dispose(BINARY);
            Misc.Dispose(R);
            Misc.Dispose(G);
            Misc.Dispose(B);
            Misc.Dispose(HSV);
            Misc.Dispose(R256);
            Misc.Dispose(G256);
            Misc.Dispose(B256);

            RGB = Cv.CreateImage(size, BitDepth.U8, 3);
            GRAY = Cv.CreateImage(size, BitDepth.U8, 1);
            BINARY = Cv.CreateImage(size, BitDepth.U8, 1);
            R = Cv.CreateImage(size, BitDepth.U8, 1);
            G = Cv.CreateImage(size, BitDepth.U8, 1);
            B = Cv.CreateImage(size, BitDepth.U8, 1);
            HSV = Cv.CreateImage(size, BitDepth.U8, 3);
            R256 = Cv.CreateImage(size, BitDepth.U8, 1);
            G256 = Cv.CreateImage(size, BitDepth.U8, 1);
            B256 = Cv.CreateImage(size, BitDepth.U8, 1);
        }

        /// <summary>
        /// Types without a case, such as NONE and the Extra values, get RGB; the TRS values reach
        /// the 256-level cases because they share those numbers.
        /// </summary>
        public IplImage getImage(SourceImageType type)
        {
            switch (type)
            {
                case SourceImageType.RGB:
                    return RGB;
                case SourceImageType.GRAY:
                    return GRAY;
                case SourceImageType.BINARY:
                    return BINARY;
                    case SourceImageType.R:
                    return R;
                case SourceImageType.G:
                    return G;
                case SourceImageType.B:
                    return B;
                case SourceImageType.HSV:
                    return HSV;
                    case SourceImageType.R256:
                    return R256;
                case SourceImageType.G256:
                    return G256;
                case SourceImageType.B256:
                    return B256;

                default:
                    return RGB;
            }
        }
        /// <summary>
        /// The copy starts at master's ROI origin and is clipped to the smaller of that ROI and
        /// RGB's size; e.g. an ROI of 1000x700 at (40,30) into an 800x600 set copies 800x600 from
        /// (40,30). master's ROI is left at that clipped rectangle on return.
        /// </summary>
        public void parseImage(IplImage master, double binThres)
        {
            // 画面領域
            CvRect screenRect = master.GetROI();

            // キャプチャーエリア
            CvRect captureRect = new CvRect(0, 0, Math.Min(screenRect.Width, RGB.Width), Math.Min(screenRect.Height, RGB.Height));
            RGB.SetROI(captureRect);
            master.SetROI(new CvRect(screenRect.X, screenRect.Y, captureRect.Width, captureRect.Height));
            master.Copy(RGB);
            {

                // それぞれの画像のROIを設定
                Cv.SetImageROI(RGB, captureRect);
                Cv.SetImageROI(GRAY, captureRect);
                Cv.SetImageROI(BINARY, captureRect);
                Cv.SetImageROI(R, captureRect);
                Cv.SetImageROI(G, captureRect);
                Cv.SetImageROI(B, captureRect);
                Cv.SetImageROI(HSV, captureRect);
                Cv.SetImageROI(R256, captureRect);
                Cv.SetImageROI(G256, captureRect);
                Cv.SetImageROI(B256, captureRect);
                // 赤・緑・青・グレーの抽出
                RGB.CvtColor(GRAY, ColorConversion.BgrToGray);
                GRAY.Threshold(BINARY, binThres, 255, ThresholdType.Binary);
                // Channels come out in B, G, R order because the color image is stored as BGR, as
                // the BgrToGray conversion above also assumes.
                Cv.Split(RGB, B256, G256, R256, null);
                Cv.Threshold(R256, R, binThres, 255, ThresholdType.Binary);
                Cv.Threshold(G256, G, binThres, 255, ThresholdType.Binary);
                Cv.Threshold(B256, B, binThres, 255, ThresholdType.Binary);

                // HSV変換
                Cv.CvtColor(RGB, HSV, ColorConversion.BgrToHsv_Full);

            }
        }


        /// <summary>
        /// Applies one rectangle to all ten images at once; before Create, while RGB is still null,
        /// it does nothing.
        /// </summary>
        public void SetRoi(CvRect rect)
        {
            if (RGB != null)
            {
                RGB.SetROI(rect);
                GRAY.SetROI(rect);
                BINARY.SetROI(rect);
                R.SetROI(rect);
                G.SetROI(rect);
                B.SetROI(rect);
                HSV.SetROI(rect);
                R256.SetROI(rect);
                G256.SetROI(rect);
                B256.SetROI(rect);
            }
        }
        public void DisposeImage()
        {
            Misc.Dispose(RGB);
            Misc.Dispose(GRAY);
            Misc.Dispose(BINARY);
            Misc.Dispose(R);
            Misc.Dispose(G);
            Misc.Dispose(B);
            Misc.Dispose(HSV);
            Misc.Dispose(R256);
            Misc.Dispose(G256);
            Misc.Dispose(B256);
        }

        public void Dispose()
        {
            DisposeImage();
        }
    }
}
