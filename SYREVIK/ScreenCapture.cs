/*
 * Captures the client area of a chosen window into a shared bitmap, locates the area of interest
 * inside that frame and derives the analysis images in a ParseImageSet. SetWnd picks the window
 * and creates the TargetApp that init and the capture methods read, so it must run before
 * SetCaptureConfig, reset or a capture. A Capture call grabs a frame by window-DC blit or by
 * copying from the screen, waits out size changes, runs the base-position search when doScan is
 * set, then masterUp clips the frame to captureRect and parses it. The bitmap, size baseline and
 * images persist across calls.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging; //PixelFormat
using System.Drawing.Text;
using System.Linq;
using System.Text;
using OpenCvSharp; // IplImage
using OpenCvSharp.Extensions; // BitmapConverter
using Win32API;

namespace SYREVIK
{
    /// <summary>
    /// スクリーンキャプチャークラス
    /// </summary>
    public class ScreenCapture : IDisposable
    {
        /// <summary>
        /// IsAlive and Capture test this handle for liveness; BlueStacks setup in SetCaptureConfig
        /// replaces it with the parent of the app window.
        /// </summary>
        private IntPtr hFirstWnd = IntPtr.Zero; //!<  監視対象ウィンドウの親ハンドル
        /// <summary>
        /// 捕捉している親ウィンドウ
        /// </summary>
        public IntPtr GetWnd()
        {
            return hFirstWnd;
        }

        private IntPtr hWnd = IntPtr.Zero; //!< 監視対象ウィンドウの真なるハンドル
        /// <summary>
        /// 捕捉しているターゲットウィンドウ
        /// </summary>
        public IntPtr GetTargetWnd()
        {
            return hWnd;
        }

        /// <summary>
        /// Created anew by each SetWnd; its size and client offset drive the bitmap size, the
        /// clipping in masterUp and the resize baseline, so most methods need SetWnd to have run.
        /// </summary>
        private TargetApp targetApp = null;

        /// <summary>
        /// キャプチャ基本画像セット
        /// </summary>
        public ParseImageSet images = null;

        /// <summary>二値化スレッショルド</summary>
        private Double BinaryThreshold = 124;

        /// <summary>
        /// 捕捉しているウィンドウの状態
        /// </summary>
        public int Width;
        public int Height;
        /// <summary>
        /// Frame size seen last; init seeds it from targetApp, and each capture compares the new
        /// frame against it to detect a resize.
        /// </summary>
        int lastWidth = 0;
        int lastHeight = 0;
        /// <summary>
        /// Position of the analysis area inside the captured frame plus its size; the size comes
        /// from CaptureConfig, the position from the base search, with 800x600 at (0,0) until a
        /// config is set.
        /// </summary>
        CvRect captureRect = new CvRect(0, 0, 800, 600);
        /// <summary>
        /// Selects CopyFromScreen, which copies whatever is on screen over the client area, instead
        /// of blitting from the window's own DC.
        /// </summary>
        public bool IsForceCapture = false;
        /// <summary>
        /// Set when a frame size changes; while it is set, Capture returns false until the resize
        /// flag expires, then reallocates the images.
        /// </summary>
        bool isResize = false;

        /// <summary>
        /// 捕捉しているウィンドウの情報取得
        /// </summary>
        public void SetWnd(IntPtr hwnd)
        {
            hFirstWnd = hwnd;
            // For UnityWindow the seed point in hwnd's client area is converted to screen
            // coordinates, the window is brought to front and given 40 ms, and the window under
            // that point becomes hWnd; the other modes capture hwnd itself.
            if (captureConfig.baseType == BaseType.UnityWindow)
            {
                //Hit
                user32.POINT point = new user32.POINT();
                point.X = captureConfig.searchStartX;
                point.Y = captureConfig.searchStartY;
                user32.ClientToScreen(hFirstWnd, ref point);
                user32.SetForegroundWindow(hFirstWnd);
                System.Threading.Thread.Sleep(40);
                hWnd = user32.WindowFromPoint(point);
                Console.WriteLine("{0:x8} Window Captre\n", (int)hWnd);

            }
            else if (captureConfig.baseType == BaseType.NoxWindow)
            {
                hWnd = hwnd;
            }
            else if (captureConfig.baseType == BaseType.BlueStacks)
            {
                hWnd = hwnd;
            }
            else
            {
                hWnd = hwnd;
            }
            // init below reads targetApp's size, so the new TargetApp has to exist before it runs.
            targetApp = new TargetApp();
            targetApp.hWnd = this.hWnd; // 初期ウィンドウ
            init();



        }

        public TargetApp GetTargetApp()
        {
            return targetApp;
        }

        /// <summary>
        /// 捕捉しているウィンドウが生きているか
        /// </summary>
        public bool IsAlive()
        {
            return user32.IsWindow(hFirstWnd);
        }
        //! ビットマップ
        private Bitmap captureBmp = null;
        private Graphics captureBmpGraphics = null;

        /// <summary>
        /// Only the image set is made here; SetWnd must follow before any capture, since init and
        /// the capture methods dereference targetApp.
        /// </summary>
        public ScreenCapture()
        {
            images = new ParseImageSet();
        }

        /// <summary>
        /// キャプチャー・パーサー設定
        /// </summary>
        CaptureConfig captureConfig = new CaptureConfig();

        /// <summary>
        /// Mirrors ParseImageSet.getImage over the held images; types without a case here fall back
        /// to RGB.
        /// </summary>
        private IplImage getImage(SourceImageType type)
        {
            switch (type)
            {
                case SourceImageType.RGB:
                    return images.RGB;
                case SourceImageType.GRAY:
                    return images.GRAY;
                case SourceImageType.BINARY:
                    return images.BINARY;
                case SourceImageType.R:
                    return images.R;
                case SourceImageType.G:
                    return images.G;
                case SourceImageType.B:
                    return images.B;
                case SourceImageType.R256:
                    return images.R256;
                case SourceImageType.G256:
                    return images.G256;
                case SourceImageType.B256:
                    return images.B256;

                default:
                    return images.RGB;
            }
        }

        /// <summary>
        /// キャプチャー初期化
        /// </summary>
        public void reset()
        {
            init();
        }
        /// <summary>
        /// Frees and reallocates the image set at captureRect's size, publishes that size as Width
        /// and Height, and resets the resize baseline to targetApp's size so a frame of that size
        /// is not treated as a resize.
        /// </summary>
        private void init()
        {
            // 各種アロケート
            {
                images.DisposeImage();
            }

            // ウィンドウ情報キャプチャ
            // ループウィンドウを設定.
            {
                // キャプチャーエリア

                CvSize size = new CvSize(captureRect.Width, captureRect.Height);
                images.Create(size);

                Width = size.Width;
                Height = size.Height;

                lastWidth = targetApp.Width;
                lastHeight = targetApp.Height;
            }

        }
        void resetroi(CvRect rect)
        {
            images.SetRoi(rect);
        }
        /// <summary>
        /// アプリの生存確認用にご利用ください。
        /// </summary>
        public bool Capture()
        {

            // 監視ウィンドウを設定するまでは何もしない
            if (hFirstWnd == IntPtr.Zero)
            {
                // Capture returns true with no window set, after a parsed frame and after a logged
                // exception; false means the window is gone, no bitmap came back, or a resize is
                // still settling.
                return true;
            }
            if (!user32.IsWindow(hFirstWnd))
            {
                // プロセスのトラックがリセットされた後に終了検出
                return false;
            }

            // Unity Window
            if (captureConfig.baseType == BaseType.UnityWindow)
            {

                // カウントリセット
                string token = LiveNamedFlag.UniqueName();
                // While hWnd is still a window the flag is raised again for 10 * 1000 on each
                // call; once hWnd has been gone long enough for IsExpire to report it, SetWnd
                // looks up the window under the seed point again.
                if (user32.IsWindow(hWnd))
                {
                    LiveFlagGeneric<String>.Rise(token, 10 * 1000);
                }
                if (LiveFlagGeneric<String>.IsExpire(token))
                {
                    SetWnd(hFirstWnd);
                }
            }

            // bmp is the shared captureBmp and stays owned by this object; only master, converted
            // from it, is freed in finally.
            Bitmap bmp = null;
            IplImage master = null;
            try
            {
                // キャプチャー取得
                if (IsForceCapture)
                {
                    bmp = CaptureWindowForce(hWnd);
                }
                else
                {
                    bmp = CaptureWindow(hWnd);
                }
                if (bmp == null)
                {
                    return false;
                }
                string resetToken = LiveNamedFlag.UniqueName();
                master = bmp.ToIplImage();
                {
                    // サイズ変更検出
                    if (master.Width != lastWidth || master.Height != lastHeight)
                    {
                        // A size change starts a settle period: frames return false until the flag
                        // raised here expires, then init reallocates and doScan forces a new base
                        // search. The baseline moves to the new size, so another change raises the
                        // flag again.
                        isResize = true;
                        LiveFlagGeneric<String>.Rise(resetToken, 1000);
                        lastWidth = master.Width;
                        lastHeight = master.Height;
                    }
                    if (isResize)
                    {
                        if (LiveFlagGeneric<String>.IsExpire(resetToken))
                        {
                            init();
                            doScan = true;
                            isResize = false;
                        }
                        else
                        {
                            // タイムアウトしたら取得数リセットしてリターン
                            return false;
                        }
                    }
                }

                // The base search runs only after SetCaptureConfig or a settled resize, not on
                // every frame; each mode sets only captureRect's origin, never its size.
                if (doScan)
                {
                    doScan = false;
                    // 基準位置探索
                    switch (captureConfig.baseType)
                    {
                        case BaseType.ClientFixed:
                            captureRect.Left = 0;
                            captureRect.Top = 0;
                            break;
                        // The corner found in the frame plus the configured offset becomes the
                        // origin; e.g. a corner at (120,31) with offset (5,10) gives (125,41). If
                        // the search fails rect stays at (0,0), so the origin is just the offset.
                        case BaseType.WebGameStanderd:
                            {
                                CvRect rect = new CvRect();
                                SearchBasePosLeft(master, ref rect);
                                captureRect.Left = rect.Left + captureConfig.offsetX;
                                captureRect.Top = rect.Top + captureConfig.offsetY;
                            }
                            break;
                        // Searches a binarized copy of the whole frame, built in a throwaway
                        // ParseImageSet sized to the frame and freed after use; parseImage also
                        // sets master's ROI, which masterUp overwrites before its own parse.
                        case BaseType.WebGameStanderdBin:
                            {
                                ParseImageSet local = new ParseImageSet();
                                local.Create(master.GetSize());
                                local.parseImage(master, BinaryThreshold);

                                CvRect rect = new CvRect();
                                SearchBasePosLeft(local.BINARY, ref rect);
                                captureRect.Left = rect.Left + captureConfig.offsetX;
                                captureRect.Top = rect.Top + captureConfig.offsetY;
                                local.Dispose();
                            }
                            break;
                        case BaseType.UnityWindow:
                            {
                                captureRect.Left = 0;
                                captureRect.Top = 0;
                            }
                            break;
                        // The downward search yields the row just below a matching run, so the
                        // configured Height is subtracted to place the area above it; e.g. Top
                        // 700, offsetY 0, Height 600 gives 100. A failed search leaves the
                        // previous origin in place.
                        case BaseType.WebBottomLeft:
                            {
                                CvRect rect = new CvRect();
                                bool ret = SearchBasePosLeft(master, ref rect, false);
                                if (!ret)
                                {
                                    break;
                                }
                                captureRect.Left = rect.Left + captureConfig.offsetX;
                                captureRect.Top = rect.Top + captureConfig.offsetY - captureConfig.Height;
                            }
                            break;

                        // Nox uses the configured offset as a fixed origin without any search.
                        case BaseType.NoxWindow:
                            {
                                captureRect.Left = captureConfig.offsetX;
                                captureRect.Top = captureConfig.offsetY;
                            }
                            break;
                        // The origin is the screen top-left of the window EnumWindow finds by
                        // class name BlueStacksApp, converted into hWnd's client coordinates.
                        case BaseType.BlueStacks:
                            {
                                IntPtr appWnd = user32helper.EnumWindow(hWnd, "BlueStacksApp", null);
                                user32.RECT rect = new user32.RECT();
                                user32.GetWindowRect(appWnd, ref rect);
                                user32.POINT point = new user32.POINT();
                                point.X = rect.Left;
                                point.Y = rect.Top;
                                user32.ScreenToClient(hWnd, ref point);
                                captureRect.Left = point.X;
                                captureRect.Top = point.Y;
                            }
                            break;
                    }
                }

                // 他の色へのコンバートなど
                masterUp(master);

            }
            catch (Exception e)
            {
                // Failures in capture, search or parsing are only logged; the images are left as
                // they were at the point of failure.
                Console.WriteLine("Exception = {0}\r\n{1}", e.Message, e.StackTrace);
            }
            finally
            {
                if (master != null)
                {
                    master.Dispose();
                }
            }
            return true;
        }

        /// <summary>
        /// Set by SetCaptureConfig and after a settled resize; cleared when Capture runs the base
        /// search.
        /// </summary>
        bool doScan = false;
        /// <summary>
        /// Unlike Capture, this always re-resolves a Unity window, reallocates the images and
        /// reruns the base search without waiting out resizes; Nox and BlueStacks get origin (0,0)
        /// here, and ClientFixed keeps the current origin because it has no case. Nothing is
        /// reported back.
        /// </summary>
        public void CaptureScan()
        {
            // 監視ウィンドウを設定するまでは何もしない
            if (!user32.IsWindow(hFirstWnd))
            {
                // プロセスのトラックがリセットされた後に終了検出
                return;
            }
            // Unity Window
            if (captureConfig.baseType == BaseType.UnityWindow)
            {
                SetWnd(hFirstWnd);

            }
            Bitmap bmp = null;
            IplImage master = null;
            try
            {
                // キャプチャー取得
                if (IsForceCapture)
                {
                    bmp = CaptureWindowForce(hWnd);
                }
                else
                {
                    bmp = CaptureWindow(hWnd);
                }

                if (bmp == null)
                {
                    return;
                }

                string token = LiveNamedFlag.UniqueName();

                master = bmp.ToIplImage();
                {
                    // サイズ変更検出
                    if (master.Width != lastWidth || master.Height != lastHeight)
                    {
                        // The resize is recorded so a later Capture still waits for it to settle,
                        // but this call carries on regardless.
                        isResize = true;
                        LiveFlagGeneric<String>.Rise(token, 1000);
                        lastWidth = master.Width;
                        lastHeight = master.Height;
                    }
                }


                // Reallocation happens on every scan, before the search, so the images always
                // match captureRect's current size.
                init();// 再取得


                    // 基準位置探索
                    switch (captureConfig.baseType)
                    {
                        case BaseType.WebGameStanderd:
                            {
                                CvRect rect = new CvRect();
                                SearchBasePosLeft(master, ref rect);
                                captureRect.Left = rect.Left + captureConfig.offsetX;
                                captureRect.Top = rect.Top + captureConfig.offsetY;
                            }
                            break;
                        case BaseType.WebGameStanderdBin:
                            {
                                ParseImageSet local = new ParseImageSet();
                                local.Create(master.GetSize());
                                local.parseImage(master, BinaryThreshold);

                                CvRect rect = new CvRect();
                                SearchBasePosLeft(local.BINARY, ref rect);
                                captureRect.Left = rect.Left + captureConfig.offsetX;
                                captureRect.Top = rect.Top + captureConfig.offsetY;
                                local.Dispose();
                            }
                            break;
                        case BaseType.UnityWindow:
                            {
                                captureRect.Left = 0;
                                captureRect.Top = 0;
                            }
                            break;
                        case BaseType.WebBottomLeft:
                            {
                                CvRect rect = new CvRect();
                                bool ret = SearchBasePosLeft(master, ref rect, false);
                                if (!ret)
                                {
                                    break;
                                }
                                captureRect.Left = rect.Left + captureConfig.offsetX;
                                captureRect.Top = rect.Top + captureConfig.offsetY - captureConfig.Height;
                            }
                            break;

                    case BaseType.NoxWindow:
                        {
                            captureRect.Left = 0;
                            captureRect.Top = 0;
                        }
                        break;
                    case BaseType.BlueStacks:
                    {
                        captureRect.Left = 0;
                        captureRect.Top = 0;
                    }
                        break;

                }

                // 他の色へのコンバートなど
                masterUp(master);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception = {0}\r\n{1}", e.Message, e.StackTrace);
            }
            finally
            {
                if (master != null)
                {
                    master.Dispose();
                }
            }

        }

        /// <summary>
        /// キャプチャー画面の位置の取得
        /// </summary>
        public int ScreenLeft { get { return targetApp.ScreenOffset().X; } }
        public int ScreenTop { get { return targetApp.ScreenOffset().Y; } }
        /// <summary>
        /// ターゲットウィンドウの位置
        /// </summary>
        public int TargetLeft { get { return captureRect.Left; } }
        /// <summary>
        /// TargetLeft and TargetTop are captureRect's origin inside the captured frame, as the base
        /// search set it; ScreenLeft and ScreenTop come from targetApp instead.
        /// </summary>
        public int TargetTop { get { return captureRect.Top; } }

        /// <summary>
        /// ClientFixed reads the frame from (0,0) clipped to the frame size; other modes start at
        /// captureRect's origin and clip to what remains of targetApp's size, floored at zero. E.g.
        /// width 1000, TargetLeft 300, captureRect width 800 gives 700. A zero width or height
        /// skips parsing and leaves the images unchanged; otherwise master's ROI becomes the source
        /// rectangle for parseImage.
        /// </summary>
        void masterUp(IplImage master)
        {

            CvRect rect = new CvRect();

            switch (captureConfig.baseType)
            {
                case BaseType.ClientFixed:
                    rect = new CvRect(0, 0, Math.Min(master.Width, captureRect.Width),
                        Math.Min(master.Height, captureRect.Height));

                    break;
                default:
                    rect = new CvRect(TargetLeft, TargetTop,
                        Math.Min(Math.Max(0, targetApp.Width - TargetLeft), captureRect.Width),
                        Math.Min(Math.Max(0, targetApp.Height - TargetTop), captureRect.Height));
                    break;
            }
            if (rect.Width == 0 || rect.Height == 0)
            {
                return;
            }

            // 解析エリアを超えないように設定
            master.SetROI(rect);

            images.parseImage(master, BinaryThreshold);

        }

        //! 画面キャプチャ
        private Bitmap CaptureWindowForce(IntPtr hWnd)
        {

            // Copies the screen pixels over the client area, so anything covering the window is
            // captured too. The bitmap is reused while its size equals targetApp's Width and
            // Height and replaced otherwise; after an exception the bitmap held so far is still
            // returned.
            try
            {
                //! 対象ウィンドウのステータス
                user32.RECT windowRect = new user32.RECT();
                user32.RECT clientRect = new user32.RECT();
                // レイアウト情報取得
                user32.GetWindowRect(hWnd, ref windowRect);
                user32.GetClientRect(hWnd, ref clientRect);



                // A window or client area with zero width or height yields no frame; Capture then
                // returns false and CaptureScan returns.
                if (windowRect.Right - windowRect.Left == 0
                    || windowRect.Bottom - windowRect.Top == 0
                    || clientRect.Right == 0
                    || clientRect.Bottom == 0)
                {
                    return null;
                }
                // The real client rect only serves the check above; the capture rectangle comes
                // from targetApp, with Right and Bottom holding its width and height rather than
                // edges.
                clientRect.Left = targetApp.ClientOffset().X;
                clientRect.Top = targetApp.ClientOffset().Y;
                clientRect.Right = targetApp.Width;
                clientRect.Bottom = targetApp.Height;


                if (captureBmp == null || captureBmp.Width != clientRect.Right || captureBmp.Height != clientRect.Bottom)
                {
                    if (captureBmp != null)
                    {
                        Misc.Dispose(captureBmpGraphics);
                        Misc.Dispose(captureBmp);
                        captureBmp = null;
                    }
                    captureBmp = new Bitmap(clientRect.Right, clientRect.Bottom, PixelFormat.Format32bppArgb);
                }
                captureBmpGraphics = Graphics.FromImage(captureBmp);

                user32.POINT cPoint = new user32.POINT();
                cPoint.X = clientRect.Left;
                cPoint.Y = clientRect.Top;
                // The client offset converted to screen coordinates is the copy source; e.g.
                // offset (0,20) on a client whose origin is at screen (300,200) copies from
                // (300,220).
                user32.ClientToScreen(hWnd, ref cPoint);

                captureBmpGraphics.CopyFromScreen(
                    new System.Drawing.Point(cPoint.X, cPoint.Y),
                    new System.Drawing.Point(0, 0),
                    captureBmp.Size,
                    CopyPixelOperation.SourceCopy);
                captureBmpGraphics.Dispose();
                captureBmpGraphics = null;
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception = {0}\r\n{1}", e.Message, e.StackTrace);
            }
            return captureBmp;
        }

        //! 画面キャプチャ
        private Bitmap CaptureWindowForceO(IntPtr hWnd)
        {

            // Same steps as CaptureWindowForce, except the bitmap is sized Right - Left by Bottom
            // - Top, that is targetApp's size minus the client offset.
            try
            {
                //! 対象ウィンドウのステータス
                user32.RECT windowRect = new user32.RECT();
                user32.RECT clientRect = new user32.RECT();
                // レイアウト情報取得
                user32.GetWindowRect(hWnd, ref windowRect);
                user32.GetClientRect(hWnd, ref clientRect);



                if (windowRect.Right - windowRect.Left == 0
                    || windowRect.Bottom - windowRect.Top == 0
                    || clientRect.Right == 0
                    || clientRect.Bottom == 0)
                {
                    return null;
                }
                clientRect.Left = targetApp.ClientOffset().X;
                clientRect.Top = targetApp.ClientOffset().Y;
                clientRect.Right = targetApp.Width;
                clientRect.Bottom = targetApp.Height;


                if (captureBmp == null
                    || captureBmp.Width != (clientRect.Right - clientRect.Left)
                    || captureBmp.Height != (clientRect.Bottom - clientRect.Top))
                {
                    Misc.Dispose(captureBmpGraphics);
                    Misc.Dispose(captureBmp);


                    captureBmp = new Bitmap(clientRect.Right - clientRect.Left, clientRect.Bottom - clientRect.Top, PixelFormat.Format32bppArgb);
                }
                captureBmpGraphics = Graphics.FromImage(captureBmp);

                user32.POINT cPoint = new user32.POINT();
                cPoint.X = clientRect.Left;
                cPoint.Y = clientRect.Top;
                user32.ClientToScreen(hWnd, ref cPoint);

                captureBmpGraphics.CopyFromScreen(
                    new System.Drawing.Point(cPoint.X, cPoint.Y),
                    new System.Drawing.Point(0, 0),
                    captureBmp.Size,
                    CopyPixelOperation.SourceCopy);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception = {0}\r\n{1}", e.Message, e.StackTrace);
            }
            return captureBmp;
        }

        /// <summary>
        /// Blits from the window's own DC, which covers the whole window including its frame, so
        /// the source point is shifted past the border; minimized windows yield null.
        /// </summary>
        private Bitmap CaptureWindow(IntPtr hWnd)
        {
            // SRCCOPY = 13369376,
            try
            {
                if (user32.IsIconic(hWnd))
                {
                    return null;
                }
                //! 対象ウィンドウのステータス
                user32.RECT windowRect = new user32.RECT();
                user32.RECT clientRect = new user32.RECT();
                // レイアウト情報取得
                user32.GetWindowRect(hWnd, ref windowRect);
                user32.GetClientRect(hWnd, ref clientRect);
                if (windowRect.Right - windowRect.Left == 0
                    || windowRect.Bottom - windowRect.Top == 0
                    || clientRect.Right == 0
                    || clientRect.Bottom == 0)
                {

                    return null;
                }

                // GetWindowDC is paired with ReleaseDC at the end; a zero DC yields no frame.
                IntPtr hscrdc = user32.GetWindowDC(hWnd);
                if(hscrdc == IntPtr.Zero)
                {
                    return null;
                }

                clientRect.Left = targetApp.ClientOffset().X;
                clientRect.Top = targetApp.ClientOffset().Y;
                clientRect.Right = targetApp.Width;
                clientRect.Bottom = targetApp.Height;
                // The bitmap is sized to targetApp's size minus the client offset, e.g. 800x620
                // with offset (0,20) gives 800x600, and is kept while that size holds.
                if (captureBmp == null
                    || captureBmp.Width != (clientRect.Right - clientRect.Left)
                    || captureBmp.Height != (clientRect.Bottom - clientRect.Top))
                {
                    if (captureBmp != null)
                    {
                        captureBmp.Dispose();
                        captureBmp = null;
                    }
                    captureBmp = new Bitmap(clientRect.Right - clientRect.Left, clientRect.Bottom - clientRect.Top);



                }
                captureBmpGraphics = Graphics.FromImage(captureBmp);
                IntPtr hdc = captureBmpGraphics.GetHdc();

                user32.POINT cPoint = new user32.POINT();
                cPoint.X = 0;
                cPoint.Y = 0;
                user32.ClientToScreen(hWnd, ref cPoint);
                // Source x is the client origin's distance from the window's left edge plus the
                // client offset; e.g. window Left 100, client origin at screen x 108 and offset 20
                // give 28.
                gdi32.BitBlt(hdc, 0, 0, clientRect.Right - clientRect.Left, clientRect.Bottom - clientRect.Top, hscrdc, cPoint.X - windowRect.Left + clientRect.Left, cPoint.Y - windowRect.Top + clientRect.Top, (Int32)CopyPixelOperation.SourceCopy);
                // The HDC taken from the Graphics must be released before the Graphics is
                // disposed.
                captureBmpGraphics.ReleaseHdc(hdc);
                captureBmpGraphics.Dispose();
                captureBmpGraphics = null;

                user32.ReleaseDC(hWnd, hscrdc);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception = {0}\r\n{1}", e.Message, e.StackTrace);
            }
            return captureBmp;
        }

        //! 画面キャプチャ
        private Bitmap CaptureWindowForce2(IntPtr hWnd)
        {

            Bitmap canvasBmp = null;

            try
            {
                //! 対象ウィンドウのステータス
                user32.RECT windowRect = new user32.RECT();
                user32.RECT clientRect = new user32.RECT();
                // レイアウト情報取得
                user32.GetWindowRect(hWnd, ref windowRect);
                user32.GetClientRect(hWnd, ref clientRect);

                if (windowRect.Right - windowRect.Left == 0
                    || windowRect.Bottom - windowRect.Top == 0
                    || clientRect.Right == 0
                    || clientRect.Bottom == 0)
                {
                    return null;
                }
                clientRect.Left = targetApp.ClientOffset().X;
                clientRect.Top = targetApp.ClientOffset().Y;
                clientRect.Right = targetApp.Width;
                clientRect.Bottom = targetApp.Height;


                // サイズ指定
                if (captureBmp == null
                    || captureBmp.Width != (clientRect.Right - clientRect.Left)
                    || captureBmp.Height != (clientRect.Bottom - clientRect.Top))
                {
                    // The bitmap and its Graphics are replaced together, only when targetApp's
                    // size minus the client offset changes.
                    if (captureBmp != null)
                    {
                        captureBmpGraphics.Dispose();
                        captureBmp.Dispose();
                        captureBmp = null;
                    }
                    captureBmp = new Bitmap(clientRect.Right - clientRect.Left, clientRect.Bottom - clientRect.Top);
                    captureBmpGraphics = Graphics.FromImage(captureBmp);
                }

                IntPtr hdc = captureBmpGraphics.GetHdc();

                user32.POINT cPoint = new user32.POINT();
                cPoint.X = clientRect.Left;
                cPoint.Y = clientRect.Top;
                user32.ClientToScreen(hWnd, ref cPoint);

                captureBmpGraphics.CopyFromScreen(
                    new System.Drawing.Point(cPoint.X, cPoint.Y),
                    new System.Drawing.Point(0, 0),
                    canvasBmp.Size);

            }
            catch (Exception e)
            {
                Console.WriteLine("Exception = {0}\r\n{1}", e.Message, e.StackTrace);

            }
            return canvasBmp;
        }
        /// <summary>
        /// キャプチャ基準位置探索
        /// </summary>
        /// <param name="source">探索画像</param>
        /// <param name="rect">矩形の基準位置</param>
        /// <param name="isTop">右上探索かどうか</param>
        private bool SearchBasePosLeft(IplImage source, ref CvRect rect, bool isTop = true)
        {
            // The seed pixel must lie inside the image, or the search fails at once.
            if (captureConfig.searchStartX >= source.Width || captureConfig.searchStartY >= source.Height)
            {
                return false;
            }
            // pick is the seed's color; the area sought begins where this color ends.
            CvScalar pick = source[captureConfig.searchStartY, captureConfig.searchStartX];

            int leftDetectPos = -1;
            int topDetectPos = -1;

            // Scans right along the seed row for the first pixel unlike the seed; that column is
            // the left edge. E.g. seed (10,50) with the first change at x 120 gives left 120.
            for (int i = captureConfig.searchStartX; i < source.Width; ++i)
            {
                if (pick != source[captureConfig.searchStartY, i])
                {
                    leftDetectPos = i;
                    break;
                }
            }
            if (leftDetectPos == -1)
            {
                return false;
            }
            // Top mode walks that column upward from the seed row until a pixel matches the seed
            // again; the four pixels to its right must match too, or the search gives up rather
            // than trying higher rows. A run found at y 30 makes topDetectPos 30 and rect.Top 31,
            // the first row of the area.
            if (isTop)
            {
                for (int i = captureConfig.searchStartY; i >= 0; --i)
                {
                    if (pick == source[i, leftDetectPos])
                    {
                        // 四隅以上で判定する
                        bool flag = true;
                        for (int j = 1; j < 5; ++j)
                        {
                            if (pick != source[i, leftDetectPos + j])
                            {
                                flag = false;
                                break;
                            }
                        }

                        if (!flag)
                        {
                            break;
                        }
                        topDetectPos = i;
                        break;
                    }
                }
            }
            else
            {
                // Bottom mode walks downward instead and stores i - 1, so rect.Top becomes the
                // matching row itself, the first row below the area; callers subtract the area
                // height from it.
                for (int i = captureConfig.searchStartY; i < source.Height; ++i)
                {
                    if (pick == source[i, leftDetectPos])
                    {
                        // 四隅以上で判定する
                        bool flag = true;
                        for (int j = 1; j < 5; ++j)
                        {
                            if (pick != source[i, leftDetectPos + j])
                            {
                                flag = false;
                                break;
                            }
                        }


                        if (!flag)
                        {
                            break;
                        }
                        topDetectPos = i - 1;
                        break;
                    }
                }

            }
            if (topDetectPos == -1)
            {
                return false;
            }
            // rect is written only on success, so after false the caller keeps whatever rect held
            // before.
            rect.Left = leftDetectPos;
            rect.Top = topDetectPos + 1;
            return true;
        }









        /// <summary>
        /// キャプチャ取得設定
        /// </summary>
        public void SetCaptureConfig(CaptureConfig config)
        {
            // Class names of plugin-hosted players switch the config to ClientFixed with a (0,0)
            // seed; this changes the caller's config object itself, since it is kept by reference.
            bool isFlashWindow = false;
            IntPtr hTargetWnd = GetWnd();
            StringBuilder cn = new StringBuilder(261);
            user32.GetClassName(hTargetWnd, cn, cn.Capacity);
            if ("MacromediaFlashPlayerActiveX".Equals(cn.ToString())
                || "GeckoFPSandboxChildWindow".Equals(cn.ToString())
                || "Unity.WebPlayer".Equals((cn.ToString())))
            {
                isFlashWindow = true;
            }

            // Flash系は探索しない
            if (isFlashWindow)
            {
                config.baseType = BaseType.ClientFixed;
                config.searchStartX = 0;
                config.searchStartY = 0;
            }
            // captureRect takes the configured size at origin (0,0), and doScan makes the next
            // Capture run the base search.
            captureConfig = config;

            captureRect.Left = 0;
            captureRect.Top = 0;
            captureRect.Width = captureConfig.Width;
            captureRect.Height = captureConfig.Height;
            doScan = true;

            // 特別対応
            switch (captureConfig.baseType)
            {
                // SetWnd runs again so the window under the new seed point is found; it also
                // replaces targetApp and calls init.
                case BaseType.UnityWindow:
                    {
                        doScan = true;
                        SetWnd(this.hFirstWnd);

                    }
                    break;
                // Both handles become the parent of the BlueStacksApp window and targetApp is
                // pointed at it; targetApp must already exist, so SetWnd has to precede this call.
                case BaseType.BlueStacks:
                    {
                        IntPtr appWnd = user32helper.EnumWindow(hTargetWnd, "BlueStacksApp", null);

                        IntPtr parent = user32.GetParent(appWnd);
                        hFirstWnd = parent;
                        this.hWnd = parent; // 初期ウィンドウ
                        targetApp.hWnd = this.hWnd;


                    }
                    break;
                default:
                    {
                    }
                    break;
            }

            // Reallocates the images at the new captureRect size and resets the resize baseline.
            init();

        }
        /// <summary>
        /// キャプチャ取得設定参照
        /// </summary>
        public CaptureConfig GetCaptureConfig()
        {
            return captureConfig;
        }


        /// <summary>
        /// Frees the shared capture bitmap, any Graphics still held and the image set; bitmaps
        /// returned earlier by the capture methods are this same object.
        /// </summary>
        public void Dispose()
        {


            Misc.Dispose(captureBmpGraphics);
            Misc.Dispose(captureBmp);
            Misc.Dispose(images);
        }

    }




}
