/*
 * Holds one grayscale template image together with the settings and result fields used to match it
 * against a region of a source picture. A constructor first resets the state and records the
 * evaluation settings. It then loads the template from a disk path if that file exists, or
 * otherwise from an embedded resource of a shared assembly. Finally it sets the search rectangle,
 * either at the template's own size (Fixed) or at an explicit size (Area). Matching code writes
 * matchRate and matchX/matchY, IsMatched compares the rate with require, and Dispose releases both
 * pixel buffers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using OpenCvSharp;



namespace SYREVIK
{
    /// <summary>
    /// Chosen by the constructor used: the position-only constructor sets Fixed, the rectangle
    /// constructor sets Area.
    /// </summary>
    public enum MatchType
    {
        Fixed = 0x01,
        Area = 0x02,
    }

    public class MatchImage:IDisposable
    {
        /// <summary>
        /// Static, so the assembly applies to every MatchImage loaded from a resource afterwards;
        /// it must be set before construction for resources to be read from asm.
        /// </summary>
        public static void SetRecourceOwnerAssembly(Assembly asm) {
            MatchImage.assembly = asm;
        }
        /// <summary>
        /// Default for require when a constructor's last argument is omitted; MatchManager.rating
        /// also falls back to it when require is 0.
        /// </summary>
        public const double REQUIRE_RATE = 0.97;
        public IplImage image;
        public IplImage mask;

        public ClipEvalType evaltype;
        public MatchType type;
        public SourceImageType target;
        public double matchRate;
        public int id;
        public int parentid;
        public CvRect area;//지정 match 영역(area)
        public int matchX;// Area내의 match (x,y)
        public int matchY;
        public int priority;
        public double require;
        public string name;

        /// <summary>
        /// Inclusive test: a rate of 0.97 against a require of 0.97 counts as matched.
        /// </summary>
        public bool IsMatched() { return (matchRate >= require); }

        /// <summary>
        /// Starts as the assembly containing this class until SetRecourceOwnerAssembly replaces it.
        /// </summary>
        private static Assembly assembly = Assembly.GetExecutingAssembly();
        /// <summary>
        /// An existing disk file wins; any other string is treated as a manifest resource name, so
        /// a path that does not exist falls through to the resource lookup.
        /// </summary>
        public void loadImage(string rcname)
        {
            if (File.Exists(rcname))
            {
                this.loadImageFile(rcname);
                return;
            }
            this.loadImageResource(rcname);
        }
        /// <summary>
        /// Produces a single-channel 8-bit image sized to the loaded image's ROI: one-channel
        /// sources are copied and others are converted from BGR to gray. Any earlier template is
        /// disposed first. Exceptions are only written to the console and are not rethrown.
        /// </summary>
        public void loadImageFile(string rcname)
        {
            try
            {
                IplImage img = new IplImage(rcname);
                CvRect rc = img.GetROI();

                if (image != null)
                {
                    image.Dispose();
                }
                image = new IplImage(rc.Width, rc.Height, BitDepth.U8, 1);
                if (img.NChannels == 1)
                {
                    img.Copy(image);
                }
                else
                {
                    img.CvtColor(image, ColorConversion.BgrToGray);
                }
                img.Dispose();

            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Exception = {0}\r\n{1}", ex.Message, ex.StackTrace);
            }
        }
        /// <summary>
        /// Same conversion as loadImageFile, but decodes from the assembly's manifest resource
        /// stream, which is disposed right after decoding.
        /// </summary>
        public void loadImageResource(string rcname) {
            try
            {
                Stream stream;
                stream = assembly.GetManifestResourceStream(rcname);
                IplImage img = IplImage.FromStream(stream, LoadMode.Unchanged);
                CvRect rc = img.GetROI();
                stream.Dispose();

                if (image != null) {
                    image.Dispose();
                }
                image = new IplImage(rc.Width, rc.Height,BitDepth.U8,1);
                if (img.NChannels == 1) {
                    img.Copy(image);
                } else {
                    img.CvtColor(image, ColorConversion.BgrToGray);
                }
                img.Dispose();

            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Exception = {0}\r\n{1}", ex.Message, ex.StackTrace);
            }

        }
        /// <summary>
        /// Builds an all-zero mask of the template's size, then, for each template pixel equal to
        /// 255, draws a one-pixel-thick 3x3 outline of 255 around that pixel. The image must
        /// already be loaded.
        /// </summary>
        public void buildmask()
        {
            mask = new IplImage(image.Width, image.Height, BitDepth.U8, 1);
            mask.Zero();
            CvScalar maskcolor = new CvScalar(255);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    if (image[y, x] == maskcolor)
                    {
                        mask.Rectangle(x - 1, y - 1, x + 1, y + 1, maskcolor, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Fixed placement: the rectangle starts at (x, y) and takes its size from the loaded
        /// template, e.g. a 40x20 template at (100, 50) gives area (100, 50, 40, 20). For this
        /// reason the image must be loaded before the size is read.
        /// </summary>
        public MatchImage(int id, int parentid, ClipEvalType evaltype, string resource, SourceImageType target, int x, int y, int priority, double require = REQUIRE_RATE)
        {
            this.reset();
            this.evaltype = evaltype;
            this.type = MatchType.Fixed;
            this.id = id;
            this.parentid = parentid;
            this.target = target;
            this.priority = priority;
            this.require = require;
            this.loadImage(resource);
            this.area.Left = x;
            this.area.Top = y;
            this.area.Width = image.Width;
            this.area.Height = image.Height;
        }
        /// <summary>
        /// Area placement: the rectangle is given explicitly and may be larger than the template.
        /// </summary>
        public MatchImage(int id, int parentid, ClipEvalType evaltype, string resource, SourceImageType target, int left, int top, int width, int height, int priority, double require = REQUIRE_RATE)
        {
            this.reset();
            this.evaltype = evaltype;
            this.type = MatchType.Area;
            this.id = id;
            this.parentid = parentid;
            this.target = target;
            this.priority = priority;
            this.require = require;
            this.loadImage(resource);
            this.area.Left = left;
            this.area.Top = top;
            this.area.Width = width;
            this.area.Height = height;
        }
        /// <summary>
        /// Clears identity, target, rectangle and results, but leaves the images, evaltype, type,
        /// require and name unchanged.
        /// </summary>
        public void reset()
        {
            id = 0;
            parentid = 0;
            target = SourceImageType.RGB;
            area = new CvRect();
            matchRate = 0;
            matchX = 0;
            matchY = 0;
            priority = 0;

        }

        /// <summary>
        /// Releases both pixel buffers; the fields themselves are not set to null.
        /// </summary>
        public void Dispose() {
            if (image != null) {
                image.Dispose();
            }
            if (mask != null) {
                mask.Dispose();
            }
        }
    }
}
