/*
 * Exercises ScreenCapture against borderless forms that show known pictures, with named child
 * panels standing for the game's inner controls. Each test shows its picture and pumps messages so
 * it is painted. It then points a capture at a form or panel handle and compares capture.images
 * with the expected pixels. Every shown form is recorded and closed in Dispose. The cases cover
 * plain client capture, finding a framed game inside a page for several base types, the
 * UnityWindow, NoxWindow and BlueStacks layouts, the class-name switch to ClientFixed, and the
 * wait after a resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using SYREVIK;
using Xunit;

namespace SYREVIK.Tests
{
    /// <summary>Forms on the X screen play the game's windows, through the Windows stand-in (run under xvfb-run).</summary>
    public class CaptureTests : IDisposable
    {
        /// <summary>
        /// Every form a test showed. Dispose closes them so that no leftover window is still open,
        /// and so still under a search point, in the next test.
        /// </summary>
        readonly List<Form> forms = new List<Form>();

        Form Show(Bitmap picture, string name = "Game")
        {
            // Borderless and placed by hand at (100, 80), so the client area is exactly the
            // picture and sits at a known screen place. The Name doubles as the window's class
            // name through GetClassName.
            Form form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(100, 80), ClientSize = picture.Size, BackgroundImage = picture, Name = name };
            forms.Add(form);
            form.Show();
            Pump();
            return form;
        }

        static Control Child(Control parent, string name, Bitmap picture, int left, int top)
        {
            Panel panel = new Panel { Name = name, Location = new Point(left, top), Size = picture.Size, BackgroundImage = picture };
            parent.Controls.Add(panel);
            Pump();
            return panel;
        }

        static void Pump()
        {
            // Gives the X server about 100 ms to map and paint the windows. Then it repaints every
            // open form synchronously, so the screen holds the pictures before a capture copies
            // from it.
            for (int i = 0; i < 5; i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            foreach (Form form in Application.OpenForms)
            {
                form.Refresh();
            }
            Application.DoEvents();
        }

        public void Dispose()
        {
            forms.ForEach(form => form.Close());
            // Pumps after closing so the windows are gone from the screen before the next test
            // shows its own.
            Pump();
        }

        static ScreenCapture Capture(Control window, CaptureConfig config)
        {
            ScreenCapture capture = new ScreenCapture();
            capture.SetWnd(window.Handle);
            capture.SetCaptureConfig(config);
            return capture;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Capture_TakesTheWindowsPicture(bool force)
        {
            Bitmap picture = Pictures.Noise(160, 120, 10);
            Form form = Show(picture);
            using (ScreenCapture capture = Capture(form, new CaptureConfig { Width = 160, Height = 120 }))
            {
                // Both values must give the same picture and the same failures once the window is
                // gone.
                capture.IsForceCapture = force;
                Assert.True(capture.Capture());
                Pictures.AssertCaptured(picture, capture.images);
                Assert.True(capture.IsAlive());

                // After the close the handle no longer resolves to a live control, so IsAlive and
                // Capture must both report false.
                form.Close();
                Assert.False(capture.IsAlive());
                Assert.False(capture.Capture());
            }
        }

        /// <summary>The game sits at (60, 50) of a white page, in a black frame 4 pixels wide.</summary>
        [Theory]
        [InlineData(BaseType.WebGameStanderd, 4, false)]
        [InlineData(BaseType.WebGameStanderdBin, 4, false)]
        [InlineData(BaseType.WebBottomLeft, -4, false)]
        [InlineData(BaseType.WebGameStanderd, 4, true)]
        public void Capture_FindsTheGameInAPage(BaseType baseType, int offsetY, bool scan)
        {
            Bitmap game = Pictures.Noise(100, 80, 11);
            Bitmap page = new Bitmap(260, 200);
            using (Graphics g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                // The frame covers (56, 46) to (163, 133), a border 4 pixels wide around the 100 x
                // 80 game at (60, 50) to (159, 129). That gap matches offsetX and the size of
                // offsetY.
                g.FillRectangle(Brushes.Black, 56, 46, 108, 88);
            }
            // searchStartY 90 lies within the frame's rows 46 to 133, and searchStartX 10 lies in
            // the white margin left of the frame. WebBottomLeft is given -4 where the others get
            // 4.
            CaptureConfig config = new CaptureConfig { Width = 100, Height = 80, baseType = baseType, searchStartX = 10, searchStartY = 90, offsetX = 4, offsetY = offsetY };
            using (ScreenCapture capture = Capture(Show(Pictures.Paste(game, page, 60, 50)), config))
            {
                if (scan)
                {
                    capture.CaptureScan();
                }
                else
                {
                    Assert.True(capture.Capture());
                }
                // TargetLeft and TargetTop are expected in the form's client coordinates, the
                // game's place in the page.
                Assert.Equal(new[] { 60, 50 }, new[] { capture.TargetLeft, capture.TargetTop });
                Pictures.AssertCaptured(game, capture.images);
            }
        }

        [Fact]
        public void CaptureScan_KeepsThePlaceWhenNoFrameIsFound()
        {
            Bitmap page = Pictures.Noise(100, 80, 17);   // no frame to find in it
            // The same kind of search settings as the framed case, with searchStartY 60 inside the
            // 80-row page. With no frame, the origin must stay at (0, 0) and the whole page is
            // captured.
            CaptureConfig config = new CaptureConfig { Width = 100, Height = 80, baseType = BaseType.WebBottomLeft, searchStartX = 10, searchStartY = 60, offsetX = 4, offsetY = -4 };
            using (ScreenCapture capture = Capture(Show(page), config))
            {
                capture.CaptureScan();
                Assert.Equal(new[] { 0, 0 }, new[] { capture.TargetLeft, capture.TargetTop });
                Pictures.AssertCaptured(page, capture.images);
            }
        }

        [Fact]
        public void Capture_UnityTakesTheControlUnderTheSearchPoint()
        {
            Bitmap game = Pictures.Noise(100, 80, 12);
            Form form = Show(new Bitmap(200, 150));
            // The panel covers (40, 30) to (139, 109) of the form, so the search point (50, 40)
            // lies inside it.
            Control player = Child(form, "Player", game, 40, 30);
            using (ScreenCapture capture = Capture(form, new CaptureConfig { Width = 100, Height = 80, baseType = BaseType.UnityWindow, searchStartX = 50, searchStartY = 40 }))
            {
                Assert.Equal(player.Handle, capture.GetTargetWnd());
                Assert.True(capture.Capture());
                Pictures.AssertCaptured(game, capture.images);
            }
        }

        [Fact]
        public void Capture_NoxTakesTheScreenAtTheOffset()
        {
            Bitmap game = Pictures.Noise(100, 80, 13);
            // The game is drawn at (20, 10) of an otherwise blank 140 x 110 picture, the same
            // place as offsetX and offsetY.
            Form form = Show(Pictures.Paste(game, new Bitmap(140, 110), 20, 10));
            using (ScreenCapture capture = Capture(form, new CaptureConfig { Width = 100, Height = 80, baseType = BaseType.NoxWindow, offsetX = 20, offsetY = 10 }))
            {
                Assert.True(capture.Capture());
                Pictures.AssertCaptured(game, capture.images);
            }
        }

        [Fact]
        public void Capture_BlueStacksTakesTheAppsPlaceInItsHolder()
        {
            Bitmap game = Pictures.Noise(100, 80, 14);
            Form form = Show(new Bitmap(200, 150));
            // The holder is the expected target window, and the inner panel at (20, 15) within it
            // gives the expected TargetLeft and TargetTop.
            Control holder = Child(form, "Holder", new Bitmap(160, 120), 10, 10);
            Child(holder, "BlueStacksApp", game, 20, 15);
            using (ScreenCapture capture = Capture(form, new CaptureConfig { Width = 100, Height = 80, baseType = BaseType.BlueStacks }))
            {
                Assert.Equal(holder.Handle, capture.GetTargetWnd());
                Assert.True(capture.Capture());
                Assert.Equal(new[] { 20, 15 }, new[] { capture.TargetLeft, capture.TargetTop });
                Pictures.AssertCaptured(game, capture.images);
            }
        }

        [Fact]
        public void Capture_FlashPlayerIsNotSearched()
        {
            Bitmap game = Pictures.Noise(100, 80, 15);
            // The form's Name is returned as its class name, and this name must make the capture
            // replace the configured WebGameStanderd with ClientFixed. The plain client picture is
            // then captured with no search.
            Form form = Show(game, "MacromediaFlashPlayerActiveX");
            using (ScreenCapture capture = Capture(form, new CaptureConfig { Width = 100, Height = 80, baseType = BaseType.WebGameStanderd, searchStartX = 10, searchStartY = 10 }))
            {
                Assert.Equal(BaseType.ClientFixed, capture.GetCaptureConfig().baseType);
                Assert.True(capture.Capture());
                Pictures.AssertCaptured(game, capture.images);
            }
        }

        [Fact]
        public void Capture_WaitsASecondAfterAResize()
        {
            Bitmap picture = Pictures.Noise(160, 120, 16);
            Form form = Show(picture);
            using (ScreenCapture capture = Capture(form, new CaptureConfig { Width = 160, Height = 120 }))
            {
                Assert.True(capture.Capture());
                // Shrinks the client area by 10 pixels each way. Capture must fail right away and
                // again about 500 ms later, then succeed after about 1200 ms in all, bracketing a
                // one-second wait.
                form.ClientSize = new Size(150, 110);
                Pump();
                Assert.False(capture.Capture());
                Thread.Sleep(500);
                Assert.False(capture.Capture());
                Thread.Sleep(700);
                Assert.True(capture.Capture());
                // After the resize, only the top-left 150 x 110 of the picture is visible, so that
                // is the expected capture.
                Pictures.AssertCaptured(picture.Clone(new Rectangle(0, 0, 150, 110), picture.PixelFormat), capture.images);
            }
        }
    }
}
