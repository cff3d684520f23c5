/*
 * Tests that the matcher splits a frame into its channel images and walks a tree of templates. In
 * each test, templates are cut from seeded noise frames with Pictures, saved as files and added to
 * a MatchManager as parent/child pairs with a priority. Each test then calls SetRootId and Match
 * on a parsed frame and reads matchResult. Match returns how many nodes matched along the chosen
 * path, and matchResult holds them from the top down.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using SYREVIK;
using Xunit;

namespace SYREVIK.Tests
{
    public class MatchTests
    {
        const double Rate = MatchImage.REQUIRE_RATE;

        [Fact]
        public void ParseImage_SplitsAColourFrame()
        {
            // One pixel of R 200, G 100, B 50 with threshold 100 gives one known value for each
            // split image.
            Bitmap bmp = new Bitmap(1, 1);
            bmp.SetPixel(0, 0, Color.FromArgb(200, 100, 50));
            ParseImageSet set = Pictures.Parse(bmp, 100);
            // GRAY 124 is 0.299·200 + 0.587·100 + 0.114·50 = 124.2, rounded down. BINARY is 255
            // because 124 is above 100. R, G and B are each thresholded on their own: R 200 gives
            // 255, B 50 gives 0, and G at exactly 100 gives 0, so only values above the threshold
            // turn white.
            var expected = new[] {
                Tuple.Create(SourceImageType.GRAY, 124), Tuple.Create(SourceImageType.BINARY, 255),
                Tuple.Create(SourceImageType.R, 255), Tuple.Create(SourceImageType.G, 0), Tuple.Create(SourceImageType.B, 0),
                Tuple.Create(SourceImageType.R256, 200), Tuple.Create(SourceImageType.G256, 100), Tuple.Create(SourceImageType.B256, 50) };
            foreach (var e in expected)
            {
                Assert.Equal(new CvScalar(e.Item2), set.getImage(e.Item1)[0, 0]);
            }
            // The RGB image keeps OpenCV's blue, green, red order, so the scalar reads 50, 100,
            // 200.
            Assert.Equal(new CvScalar(50, 100, 200), set.getImage(SourceImageType.RGB)[0, 0]);
            Assert.Equal(new CvScalar(14, 191, 200), set.getImage(SourceImageType.HSV)[0, 0]);

            // a frame larger than the set: its top left part
            Bitmap wide = new Bitmap(3, 2);
            wide.SetPixel(0, 0, Color.FromArgb(200, 100, 50));
            // The set was created at 1×1, so parsing a 3×2 frame into it keeps the 1×1 size and
            // fills it from the frame's top-left pixel.
            set.parseImage(wide.ToIplImage(), 100);
            Assert.Equal(new CvScalar(50, 100, 200), set.RGB[0, 0]);
        }

        [Fact]
        public void Match_WalksTheTreeInPriorityOrder()
        {
            // Noise makes a flat area unlikely, so each crop matches only where it was cut. The
            // stripe pattern at 50..70 × 40..60 is pure black and white, so it survives BINARY for
            // node 7.
            Bitmap frame = Pictures.Noise(120, 90, 1);
            for (int y = 40; y < 60; y++)
                for (int x = 50; x < 70; x++)
                    frame.SetPixel(x, y, (x * 7 + y * 3) % 5 < 2 ? Color.White : Color.Black);
            string a = Pictures.Save(frame, new Rectangle(10, 10, 20, 20), "a");
            string b = Pictures.Save(frame, new Rectangle(50, 40, 20, 20), "b");
            using (MatchManager<int> manager = new MatchManager<int>())
            {
                // The tree is rooted at 1 with children 2 to 6. Node 5 has child 7, and node 7 has
                // child 8. At priority 1, node 3 fails and node 4 lies off the frame, so node 5 at
                // priority 2 is the first to match. Node 6 at priority 3 is then not tried. Below
                // 5, node 7 matches and node 8 fails, which leaves 5 and 7.
                manager.AddImage(1, 2, ClipEvalType.MatchImageMap, a, SourceImageType.GRAY, 10, 10, 0, Rate);   // priority 0: never chosen
                manager.AddImage(1, 3, ClipEvalType.MatchImageMap, b, SourceImageType.GRAY, 10, 10, 1, Rate);   // not there
                manager.AddImage(1, 4, ClipEvalType.MatchImageMap, a, SourceImageType.GRAY, 500, 10, 1, Rate);  // outside the frame
                manager.AddImage(1, 5, ClipEvalType.MatchImageMap, a, SourceImageType.GRAY, 10, 10, 2, Rate);
                manager.AddImage(1, 6, ClipEvalType.MatchImageMap, a, SourceImageType.GRAY, 10, 10, 3, Rate);   // a later priority
                manager.AddImage(5, 7, ClipEvalType.MatchImageMap, b, SourceImageType.BINARY, 50, 40, 1, Rate);
                manager.AddImage(7, 8, ClipEvalType.MatchImageMap, a, SourceImageType.GRAY, 11, 10, 1, Rate);   // one pixel off
                manager.SetRootId(1);

                Assert.Equal(2, manager.Match(Pictures.Parse(frame)));
                Assert.Equal(new[] { 5, 7 }, manager.matchResult.Select(m => m.id));
                // The name is the template file's name without folder or extension.
                Assert.Equal("a", manager.matchResult[0].name);

                // A different noise frame matches nothing, and matchResult is emptied rather than
                // left holding the previous result.
                Assert.Equal(0, manager.Match(Pictures.Parse(Pictures.Noise(120, 90, 2))));
                Assert.Empty(manager.matchResult);
            }
        }

        [Fact]
        public void MatchArea_FindsThePositionInTheArea()
        {
            Bitmap frame = Pictures.Noise(120, 90, 3);
            string a = Pictures.Save(frame, new Rectangle(50, 40, 20, 20), "area");
            using (MatchManager<int> manager = new MatchManager<int>())
            {
                manager.SetRootId(1);
                // An area search reports the position relative to the area's top-left corner: the
                // crop at (50, 40) inside an area starting at (40, 30) gives (10, 10).
                manager.AddImage(1, 2, ClipEvalType.MatchImageArea, a, SourceImageType.GRAY, new Rectangle(40, 30, 60, 50), 1, Rate);
                Assert.Equal(1, manager.Match(Pictures.Parse(frame)));
                Assert.Equal(new[] { 10, 10 }, new[] { manager.matchResult[0].matchX, manager.matchResult[0].matchY });

                // Adding id 2 under root 1 again replaces the earlier entry, as the changed
                // positions show. Rectangle.Empty searches the whole frame, so the position is
                // absolute.
                manager.AddImage(1, 2, ClipEvalType.MatchImageArea, a, SourceImageType.GRAY, Rectangle.Empty, 1, Rate);
                Assert.Equal(1, manager.Match(Pictures.Parse(frame)));
                Assert.Equal(new[] { 50, 40 }, new[] { manager.matchResult[0].matchX, manager.matchResult[0].matchY });

                // The area covers x 0..60 and y 0..50, but the 20×20 template sits at 50..70 ×
                // 40..60 and does not fit, so nothing matches.
                manager.AddImage(1, 2, ClipEvalType.MatchImageArea, a, SourceImageType.GRAY, new Rectangle(0, 0, 60, 50), 1, Rate);
                Assert.Equal(0, manager.Match(Pictures.Parse(frame)));
            }
        }

        /// <summary>A bar of 50 pixels at (5, 5) on BINARY, filled with color for 30 from the side (dx, dy) reads from, in a region 55 pixels across.</summary>
        [Theory]
        [InlineData(ClipEvalType.GaugeLeftToRight, 0, 1, 0)]
        [InlineData(ClipEvalType.GaugeRightToLeft, 0, -1, 0)]
        [InlineData(ClipEvalType.GaugeLeftToRightWhite, 255, 1, 0)]
        [InlineData(ClipEvalType.GaugeRightToLeftWhite, 255, -1, 0)]
        [InlineData(ClipEvalType.GaugeTopToBottom, 0, 0, 1)]
        [InlineData(ClipEvalType.GaugeTopToBottomWhite, 255, 0, 1)]
        [InlineData(ClipEvalType.GaugeBottomToTop, 0, 0, -1)]
        [InlineData(ClipEvalType.GaugeBottomToTopWhite, 255, 0, -1)]
        [InlineData(ClipEvalType.MatchImageMapIfColor, 255, -1, 0)]
        public void Gauge_ReadsTheFill(ClipEvalType type, int color, int dx, int dy)
        {
            Bitmap frame = new Bitmap(60, 60);
            for (int p = 0; p < 50; p++)
            {
                // A forward bar (dx + dy > 0) fills p 0..29 from the left or top. A reverse bar
                // fills p 20..49, which is the last 30 from the right or bottom.
                bool filled = (dx + dy > 0) ? p < 30 : p >= 20;
                int v = filled ? color : 255 - color;
                frame.SetPixel(dx != 0 ? 5 + p : 5, dx != 0 ? 5 : 5 + p, Color.FromArgb(v, v, v));
            }
            // The saved bitmap is blank, so for the gauge types only its size is taken from it.
            string bar = Pictures.Save(new Bitmap(dx != 0 ? 50 : 55, dx != 0 ? 55 : 50), "bar" + (dx != 0 ? "h" : "v"));
            using (MatchManager<int> manager = new MatchManager<int>())
            {
                manager.SetRootId(1);
                manager.AddImage(1, 2, type, bar, SourceImageType.BINARY, 5, 5, 1, 0.5);
                Assert.Equal(1, manager.Match(Pictures.Parse(frame)));
                // 30 of 50 filled gives 60 as a percentage and 30 as a pixel count. The two values
                // swap between matchX and matchY with the bar's direction.
                Assert.Equal(dx != 0 ? new[] { 60, 30 } : new[] { 30, 60 }, new[] { manager.matchResult[0].matchX, manager.matchResult[0].matchY });

                // The fill of 0.6 passes the rate 0.5 but not 0.7, so the second Match finds
                // nothing.
                manager.AddImage(1, 2, type, bar, SourceImageType.BINARY, 5, 5, 1, 0.7);
                Assert.Equal(0, manager.Match(Pictures.Parse(frame)));
            }
        }

        [Fact]
        public void ExtraRGB_ConfirmsEachChannel()
        {
            Bitmap frame = Pictures.Noise(120, 90, 4);
            Rectangle crop = new Rectangle(30, 20, 16, 16);
            // The helper builds a gray picture of one colour channel of the crop. It is used to
            // write the per-channel files saved next to each template under the template's name
            // plus _R, _G or _B.
            Func<Func<Color, int>, Bitmap> channel = pick =>
            {
                Bitmap bmp = new Bitmap(crop.Width, crop.Height);
                for (int y = 0; y < crop.Height; y++)
                    for (int x = 0; x < crop.Width; x++)
                    {
                        int v = pick(frame.GetPixel(crop.X + x, crop.Y + y));
                        bmp.SetPixel(x, y, Color.FromArgb(v, v, v));
                    }
                return bmp;
            };
            string good = Pictures.Save(frame, crop, "good");
            Pictures.Save(channel(c => c.R), "good_R");
            Pictures.Save(channel(c => c.G), "good_G");
            Pictures.Save(channel(c => c.B), "good_B");
            string bad = Pictures.Save(frame, crop, "bad");
            Pictures.Save(channel(c => c.R), "bad_R");
            // The _G file is built from the blue channel, so the green check of "bad" fails while
            // its main template matches like "good".
            Pictures.Save(channel(c => c.B), "bad_G");
            Pictures.Save(channel(c => c.B), "bad_B");
            using (MatchManager<int> manager = new MatchManager<int>())
            {
                manager.SetRootId(1);
                manager.AddImage(1, 2, ClipEvalType.ExtraRGBMatchImage, good, SourceImageType.GRAY, 0, 0, 1, Rate);
                Assert.Equal(1, manager.Match(Pictures.Parse(frame)));
                // The template was added at (0, 0), yet the result reports (30, 20), where the
                // crop was cut.
                Assert.Equal(new[] { 30, 20 }, new[] { manager.matchResult[0].matchX, manager.matchResult[0].matchY });

                manager.AddImage(1, 2, ClipEvalType.ExtraRGBMatchImage, bad, SourceImageType.GRAY, 0, 0, 1, Rate);
                Assert.Equal(0, manager.Match(Pictures.Parse(frame)));
            }
        }

        [Fact]
        public void Template_LoadsFromAResourceAndBuildsItsMask()
        {
            Bitmap frame = Pictures.Noise(60, 40, 5);
            Pictures.Paste(new Bitmap(typeof(MatchTests).Assembly.GetManifestResourceStream("SYREVIK.Tests.template.png")), frame, 20, 10);
            using (MatchManager<int> manager = new MatchManager<int>())
            {
                // With the owner assembly set, the path passed to AddImage is read as a manifest
                // resource name instead of a file.
                manager.SetRecourceOwnerAssembly(typeof(MatchTests).Assembly);
                manager.SetRootId(1);
                manager.AddImage(1, 2, ClipEvalType.MatchImageMap, "SYREVIK.Tests.template.png", SourceImageType.GRAY, 20, 10, 1, Rate);
                Assert.Equal(1, manager.Match(Pictures.Parse(frame)));
                // The name drops the resource's namespace prefix and extension.
                Assert.Equal("template", manager.matchResult[0].name);

                // the one white pixel (3, 3): its eight neighbours are marked
                MatchImage image = manager.GetMatchImage(2);
                image.buildmask();
                // Only the eight cells around (3, 3) read 255. The white pixel itself and every
                // other cell read 0.
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                        Assert.Equal(Math.Abs(x - 3) <= 1 && Math.Abs(y - 3) <= 1 && (x != 3 || y != 3) ? 255 : 0, image.mask[y, x].Val0);
            }
        }

        /// <summary>
        /// The values line up with the numbers BuildId gives the ids in this test, so naming the
        /// path through the enum yields the same text as naming it through the map.
        /// </summary>
        public enum Ids { screen = 1, title = 2, start = 3 }

        [Fact]
        public void MatchPath_NamesTheMatchedPath()
        {
            // "sample.screen" appears only as a parent id, yet BuildId still gives it a number,
            // which is used as the root.
            const string xml = "<TemplateXml><list>"
                + "<ClipSource><id>sample.screen.title</id><parentid>sample.screen</parentid></ClipSource>"
                + "<ClipSource><id>sample.screen.title.start</id><parentid>sample.screen.title</parentid></ClipSource>"
                + "</list></TemplateXml>";
            TemplateXml template = (TemplateXml)new XmlSerializer(typeof(TemplateXml)).Deserialize(new StringReader(xml));
            MatchPathMap map = new MatchPathMap();
            map.BuildId(template);
            Bitmap frame = Pictures.Noise(80, 60, 6);
            using (MatchManager<int> manager = new MatchManager<int>())
            {
                for (int i = 0; i < template.list.Count; i++)
                {
                    ClipSource source = template.list[i];
                    // Each source's crop is cut at x = 10 + 30·i and added at that same place, so
                    // both the title and its start child match.
                    string file = Pictures.Save(frame, new Rectangle(10 + 30 * i, 10, 20, 20), source.id);
                    manager.AddImage(map.IdMap[source.parentid], map.IdMap[source.id], ClipEvalType.MatchImageMap, file, SourceImageType.GRAY, 10 + 30 * i, 10, 1, Rate);
                }
                manager.SetRootId(map.IdMap["sample.screen"]);
                Assert.Equal(2, manager.Match(Pictures.Parse(frame)));
                // The path is built from the root and the matched ids, without the leading
                // "sample." part.
                Assert.Equal("screen.title.start", map.GetMatchPath(manager.matchResult, manager.GetRootId()));
                Assert.Equal("screen.title.start", MatchPathMap.GetMatchPath<Ids>(manager.matchResult, Ids.screen));
            }
        }

        [Fact]
        public void AddImage_RefusesAnAreaSearchAtAFixedPosition()
        {
            string a = Pictures.Save(Pictures.Noise(10, 10, 7), "fixed");
            using (MatchManager<int> manager = new MatchManager<int>())
            {
                // MatchImageArea needs a search rectangle, so the overload taking a fixed x, y is
                // refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => manager.AddImage(1, 2, ClipEvalType.MatchImageArea, a, SourceImageType.GRAY, 0, 0, 1, Rate));
            }
        }
    }
}
