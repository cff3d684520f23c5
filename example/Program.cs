/*
 * Displays a picture in a borderless form at the screen origin and captures that window. It then
 * loads clip definitions from XML and matches each clip's image against the capture. It prints the
 * matched path, then each clip's rate and position. MatchPathMap maps the string ids to integers
 * before the clips go to MatchManager, and the first clip's parent becomes the root.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SYREVIK.Example
{
    /// <summary>
    /// Shows a screen picture in a window (the game), captures it and prints the path its templates match.
    /// Example.exe screen.png templates.xml  (each template's picture is &lt;id&gt;.png beside templates.xml)
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Bitmap picture = new Bitmap(args[0]);
            // Borderless and placed at (0, 0) so that the client area holds exactly the picture's
            // pixels.
            Form game = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), ClientSize = picture.Size, BackgroundImage = picture };
            game.Show();
            // Pumps messages for about 200 ms and then repaints, so the picture is on screen
            // before it is captured.
            for (int i = 0; i < 10; i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            game.Refresh();

            ScreenCapture capture = new ScreenCapture();
            capture.SetWnd(game.Handle);
            // The capture size equals the picture's size, so the whole displayed picture is taken.
            capture.SetCaptureConfig(new CaptureConfig { Width = picture.Width, Height = picture.Height });
            capture.Capture();

            TemplateXml template;
            using (StreamReader reader = new StreamReader(args[1]))
            {
                template = (TemplateXml)new XmlSerializer(typeof(TemplateXml)).Deserialize(reader);
            }
            MatchPathMap map = new MatchPathMap();
            map.BuildId(template);
            // Clip images are resolved against the XML file's own folder, not the working
            // directory.
            string dir = Path.GetDirectoryName(Path.GetFullPath(args[1]));
            using (MatchManager<int> manager = new MatchManager<int>())
            {
                foreach (ClipSource source in template.list)
                {
                    // Each clip's picture is <id>.png beside the XML, and each clip hangs under
                    // the node its parentid names.
                    manager.AddImage(map.IdMap[source.parentid], map.IdMap[source.id], ClipEvalType.MatchImageArea, Path.Combine(dir, source.id + ".png"),
                        SourceImageType.GRAY, Rectangle.Empty, 1, MatchImage.REQUIRE_RATE);
                }
                // An empty list throws here, because the root is taken from the first entry.
                manager.SetRootId(map.IdMap[template.list[0].parentid]);
                manager.Match(capture.images);

                // Prints the path first, then each clip's score and position.
                Console.WriteLine(map.GetMatchPath(manager.matchResult, manager.GetRootId()));
                foreach (MatchImage image in manager.matchResult)
                {
                    Console.WriteLine("{0}: rate {1:F3} at ({2}, {3})", image.name, image.matchRate, image.matchX, image.matchY);
                }
            }
            game.Close();
            capture.Dispose();
        }
    }
}
