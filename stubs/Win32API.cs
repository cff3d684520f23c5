// Stand-in for the Windows API (user32, gdi32) that ScreenCapture calls. These machines have no Windows, so a
// window handle here is the Handle of a Mono Windows Forms control, and the screen is the X screen (Xvfb).
// A window's class name is the control's Name.
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Win32API
{
    public static class user32
    {
        public struct POINT
        {
            public int X;
            public int Y;
        }

        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        internal static Control Find(IntPtr hWnd)
        {
            Control control = (hWnd == IntPtr.Zero) ? null : Control.FromHandle(hWnd);
            return (control == null || control.IsDisposed) ? null : control;
        }

        public static bool IsWindow(IntPtr hWnd)
        {
            return Find(hWnd) != null;
        }

        public static bool IsIconic(IntPtr hWnd)
        {
            Control control = Find(hWnd);
            Form form = (control == null) ? null : control.FindForm();
            return form != null && form.WindowState == FormWindowState.Minimized;
        }

        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            Control control = Find(hWnd);
            Form form = (control == null) ? null : control.FindForm();
            if (form == null)
            {
                return false;
            }
            form.Activate();
            return true;
        }

        public static bool GetWindowRect(IntPtr hWnd, ref RECT rect)
        {
            return GetRect(hWnd, ref rect, c => (c.Parent == null) ? c.Bounds : c.Parent.RectangleToScreen(c.Bounds));
        }

        public static bool GetClientRect(IntPtr hWnd, ref RECT rect)
        {
            return GetRect(hWnd, ref rect, c => new Rectangle(Point.Empty, c.ClientSize));
        }

        private static bool GetRect(IntPtr hWnd, ref RECT rect, Func<Control, Rectangle> bounds)
        {
            Control control = Find(hWnd);
            if (control == null)
            {
                return false;
            }
            Rectangle r = bounds(control);
            rect.Left = r.Left;
            rect.Top = r.Top;
            rect.Right = r.Right;
            rect.Bottom = r.Bottom;
            return true;
        }

        public static bool ClientToScreen(IntPtr hWnd, ref POINT point)
        {
            return MapPoint(hWnd, ref point, (c, p) => c.PointToScreen(p));
        }

        public static bool ScreenToClient(IntPtr hWnd, ref POINT point)
        {
            return MapPoint(hWnd, ref point, (c, p) => c.PointToClient(p));
        }

        private static bool MapPoint(IntPtr hWnd, ref POINT point, Func<Control, Point, Point> map)
        {
            Control control = Find(hWnd);
            if (control == null)
            {
                return false;
            }
            Point p = map(control, new Point(point.X, point.Y));
            point.X = p.X;
            point.Y = p.Y;
            return true;
        }

        /// <summary>The deepest visible control under the screen point, among the open forms, newest first.</summary>
        public static IntPtr WindowFromPoint(POINT point)
        {
            Point p = new Point(point.X, point.Y);
            for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
            {
                Control control = Application.OpenForms[i];
                if (!control.Visible || !control.Bounds.Contains(p))
                {
                    continue;
                }
                Control child;
                while ((child = control.GetChildAtPoint(control.PointToClient(p), GetChildAtPointSkip.Invisible)) != null)
                {
                    control = child;
                }
                return control.Handle;
            }
            return IntPtr.Zero;
        }

        /// <summary>A token for the window's picture on the screen: the handle itself.</summary>
        public static IntPtr GetWindowDC(IntPtr hWnd)
        {
            return IsWindow(hWnd) ? hWnd : IntPtr.Zero;
        }

        /// <summary>
        /// Releases nothing and always returns 1, whereas Windows returns 0 when the device context
        /// was not released.
        /// </summary>
        public static int ReleaseDC(IntPtr hWnd, IntPtr hDC)
        {
            return 1;
        }

        /// <summary>
        /// maxCount is ignored and the whole Name is appended, whereas Windows copies at most
        /// maxCount - 1 characters and truncates longer names.
        /// </summary>
        public static int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount)
        {
            Control control = Find(hWnd);
            className.Length = 0;
            if (control == null)
            {
                return 0;
            }
            className.Append(control.Name);
            return className.Length;
        }

        public static IntPtr GetParent(IntPtr hWnd)
        {
            Control control = Find(hWnd);
            return (control == null || control.Parent == null) ? IntPtr.Zero : control.Parent.Handle;
        }
    }

    public static class gdi32
    {
        /// <summary>Copies what the X screen shows at the source window's place plus (xSrc, ySrc) into hdc.</summary>
        public static bool BitBlt(IntPtr hdc, int xDest, int yDest, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc, int rop)
        {
            user32.RECT rect = new user32.RECT();
            if (!user32.GetWindowRect(hdcSrc, ref rect))
            {
                return false;
            }
            using (Graphics graphics = Graphics.FromHdc(hdc))
            {
                graphics.CopyFromScreen(rect.Left + xSrc, rect.Top + ySrc, xDest, yDest, new Size(width, height), (CopyPixelOperation)rop);
            }
            return true;
        }
    }

    public static class user32helper
    {
        /// <summary>The first descendant of parent of that class (and that text, where windowName is not null).</summary>
        public static IntPtr EnumWindow(IntPtr parent, string className, string windowName)
        {
            Control control = user32.Find(parent);
            if (control == null)
            {
                return IntPtr.Zero;
            }
            foreach (Control child in control.Controls)
            {
                if (child.Name == className && (windowName == null || child.Text == windowName))
                {
                    return child.Handle;
                }
                IntPtr found = EnumWindow(child.Handle, className, windowName);
                if (found != IntPtr.Zero)
                {
                    return found;
                }
            }
            return IntPtr.Zero;
        }
    }
}
