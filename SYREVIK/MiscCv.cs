/*
 * Scores how well a template image matches a target image. MatchImage and MatchImageArea run
 * normalised-coefficient template matching over every placement inside the target's ROI and return
 * the best score; MatchImageArea also reports where that placement is. MatchImage2 instead
 * compares pixels at the same positions and turns the mean absolute difference into a score.
 */
using System;
using OpenCvSharp;

namespace macrodev
{
    public static class MiscCv
    {
        /// <summary>
        /// ROI内で最も一致する位置の一致率 (CCoeffNormed)
        /// </summary>
        public static double MatchImage(IplImage target, IplImage template)
        {
            int x = 0;
            int y = 0;
            return MatchImageArea(target, template, ref x, ref y);
        }

        /// <summary>
        /// ROI内で最も一致する位置の一致率、(x,y)はROI内の位置
        /// </summary>
        public static double MatchImageArea(IplImage target, IplImage template, ref int x, ref int y)
        {
            CvSize size = target.GetSize();
            CvSize tsize = template.GetSize();
            // A template larger than the ROI in either dimension scores 0 without any matching.
            if (tsize.Width > size.Width || tsize.Height > size.Height)
            {
                return 0;
            }
            // One float score per placement: a 100 x 80 ROI and a 20 x 10 template give 81 x 71
            // positions.
            using (IplImage result = Cv.CreateImage(new CvSize(size.Width - tsize.Width + 1, size.Height - tsize.Height + 1), BitDepth.F32, 1))
            {
                double minVal, maxVal;
                CvPoint minLoc, maxLoc;
                Cv.MatchTemplate(target, template, result, MatchTemplateMethod.CCoeffNormed);
                Cv.MinMaxLoc(result, out minVal, out maxVal, out minLoc, out maxLoc);
                // The best-scoring placement is the top-left of the matching area, counted from
                // the ROI's corner.
                x = maxLoc.X;
                y = maxLoc.Y;
                return maxVal;
            }
        }

        /// <summary>
        /// 同じ位置で画素ごとに比較: 1 - 平均差分 / range (0以上)
        /// </summary>
        public static double MatchImage2(IplImage target, IplImage template, int range)
        {
            CvSize size = target.GetSize();
            CvSize tsize = template.GetSize();
            if (tsize.Width > size.Width || tsize.Height > size.Height)
            {
                return 0;
            }
            double diff = 0;
            for (int y = 0; y < tsize.Height; y++)
            {
                for (int x = 0; x < tsize.Width; x++)
                {
                    // Only the first channel is compared, from the top-left corner of each ROI,
                    // and target pixels outside the template's size are ignored.
                    diff += Math.Abs(target[y, x].Val0 - template[y, x].Val0);
                }
            }
            // Example: a mean difference of 12 with range 48 gives 1 - 0.25 = 0.75. A mean
            // difference at or above range is clamped to 0.
            return Math.Max(0, 1 - diff / (tsize.Width * tsize.Height) / range);
        }
    }
}
