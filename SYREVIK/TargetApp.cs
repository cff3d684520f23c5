/*
 * Describes the window being captured by its handle. Width and Height query the client rectangle
 * afresh on every read, so they follow resizes. ScreenOffset converts the capture origin, the
 * client area's top-left, into screen coordinates.
 */
using System;
using System.Drawing;
using Win32API;

namespace SYREVIK
{
    /// <summary>
    /// キャプチャ対象のウィンドウ
    /// </summary>
    public class TargetApp
    {
        public IntPtr hWnd = IntPtr.Zero;

        /// <summary>
        /// クライアント領域の大きさ (毎回ウィンドウから取得)
        /// </summary>
        public int Width { get { return ClientRect().Right; } }
        public int Height { get { return ClientRect().Bottom; } }

        private user32.RECT ClientRect()
        {
            user32.RECT rect = new user32.RECT();
            // A client rectangle starts at (0, 0), so Right and Bottom are the width and height.
            // If the call fails, the freshly zeroed rect is returned as 0 x 0.
            user32.GetClientRect(hWnd, ref rect);
            return rect;
        }

        /// <summary>
        /// クライアント領域内のキャプチャ原点 (クライアント領域全体)
        /// </summary>
        public Point ClientOffset()
        {
            return new Point(0, 0);
        }

        /// <summary>
        /// キャプチャ原点のスクリーン座標
        /// </summary>
        public Point ScreenOffset()
        {
            user32.POINT point = new user32.POINT();
            point.X = ClientOffset().X;
            point.Y = ClientOffset().Y;
            // Adds the client origin's screen position to the offset. If the call fails, the point
            // keeps its client value.
            user32.ClientToScreen(hWnd, ref point);
            return new Point(point.X, point.Y);
        }
    }
}
