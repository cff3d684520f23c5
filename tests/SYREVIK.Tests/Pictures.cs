/*
 * Builds seeded noise pictures, writes them or crops of them as PNG files into one temporary
 * folder created per test run, and splits bitmaps into a ParseImageSet the same way the capture
 * does. Tests use the returned paths as template files and compare a capture's images against a
 * picture's.
 */
using System;
using System.Drawing;
using System.IO;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using SYREVIK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SYREVIK.Tests
{
    /// <summary>Pictures made for the tests, and template files written from them.</summary>
    static class Pictures
    {
        /// <summary>
        /// The folder is created once, when the class is first used. The Guid keeps separate runs
        /// from sharing files.
        /// </summary>
        static readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "syrevik-tests-" + Guid.NewGuid())).FullName;

        public static Bitmap Noise(int width, int height, int seed)
        {
            // A fixed seed always gives the same picture, with the R, G and B draws taken in that
            // order for each pixel.
            Random random = new Random(seed);
            Bitmap bmp = new Bitmap(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    bmp.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            return bmp;
        }

        public static string Save(Bitmap bmp, string name)
        {
            // A second save under the same name overwrites the earlier file.
            string path = Path.Combine(dir, name + ".png");
            bmp.Save(path);
            return path;
        }

        public static string Save(Bitmap bmp, Rectangle crop, string name)
        {
            // Clone needs the crop to lie inside the bitmap.
            using (Bitmap part = bmp.Clone(crop, bmp.PixelFormat))
            {
                return Save(part, name);
            }
        }

        /// <summary>Splits a frame as ScreenCapture does.</summary>
        public static ParseImageSet Parse(Bitmap bmp, double threshold = 124)
        {
            IplImage master = bmp.ToIplImage();
            ParseImageSet set = new ParseImageSet();
            // The set is sized to the bitmap before parsing, so every split image has the frame's
            // full size.
            set.Create(master.GetSize());
            set.parseImage(master, threshold);
            return set;
        }

        public static Bitmap Paste(Bitmap picture, Bitmap onto, int left, int top)
        {
            for (int y = 0; y < picture.Height; y++)
                for (int x = 0; x < picture.Width; x++)
                    onto.SetPixel(left + x, top + y, picture.GetPixel(x, y));
            return onto;
        }

        /// <summary>RGB, GRAY and BINARY of the capture are those of the picture.</summary>
        public static void AssertCaptured(Bitmap picture, ParseImageSet images)
        {
            ParseImageSet expected = Parse(picture);
            // Only these three images are compared, first by size and then pixel by pixel.
            foreach (SourceImageType type in new[] { SourceImageType.RGB, SourceImageType.GRAY, SourceImageType.BINARY })
            {
                IplImage want = expected.getImage(type);
                IplImage got = images.getImage(type);
                Assert.Equal(want.GetSize(), got.GetSize());
                for (int y = 0; y < want.Height; y++)
                    for (int x = 0; x < want.Width; x++)
                        Assert.Equal(want[y, x], got[y, x]);
            }
        }
    }
}
