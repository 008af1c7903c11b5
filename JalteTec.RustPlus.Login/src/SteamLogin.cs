/*
 * Shows a modal login window that hosts WebView2 and returns its outcome as a SteamLoginResult,
 * after first checking that the WebView2 runtime can be loaded. The native WebView2 loader is
 * pointed at an architecture-specific folder once per process, before any runtime query is made.
 * Show is the real entry point; Preview and PreviewLive save PNG snapshots of the same form for
 * development. OwnerWindow lets the dialog be owned by a raw window handle, and Pal holds the
 * fixed colour set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JalteTec.RustPlus.Login
{
    /// <summary>
    /// Outcome of one login attempt. At most one of Ok, Cancelled and RuntimeMissing is set by
    /// Show, and Error holds a readable message when something failed.
    /// </summary>
    public sealed class SteamLoginResult
    {
        public bool Ok;
        public bool Cancelled;
        public bool RuntimeMissing;
        public string Token;
        public string SteamId;
        public string Error;
    }

    public static class SteamLogin
    {
        private static bool loaderSet;

        /// <summary>
        /// Builds libFolder\runtimes\&lt;rid&gt;\native. For example, "AMD64" in a 64-bit process
        /// with libFolder "lib" gives lib\runtimes\win-x64\native. Any non-ARM64 value falls back
        /// to the pointer size.
        /// </summary>
        public static string LoaderFolder(string libFolder)
        {
            var arch = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? string.Empty).ToUpperInvariant();
            string rid = arch == "ARM64" ? "win-arm64" : (IntPtr.Size == 8 ? "win-x64" : "win-x86");
            return Path.Combine(Path.Combine(Path.Combine(libFolder, "runtimes"), rid), "native");
        }

        /// <summary>
        /// The loader path is only honoured before the WebView2 loader has been loaded, so this
        /// runs at the start of every runtime query. The flag is set even when the DLL is absent,
        /// so a later call with another folder changes nothing.
        /// </summary>
        private static void EnsureLoader(string loaderFolder)
        {
            if (loaderSet) return;
            if (!string.IsNullOrEmpty(loaderFolder) &&
                File.Exists(Path.Combine(loaderFolder, "WebView2Loader.dll")))
                CoreWebView2Environment.SetLoaderDllFolderPath(loaderFolder);
            loaderSet = true;
        }

        /// <summary>
        /// Lenient variant: load failures and a missing runtime both come back as an empty string.
        /// </summary>
        public static string RuntimeVersion(string loaderFolder)
        {
            try { return RuntimeVersionStrict(loaderFolder); }
            catch (Exception) { return string.Empty; }
        }

        // Бросает исключение, если WebView2 не загрузился - вместо молчаливого "".
        public static string RuntimeVersionStrict(string loaderFolder)
        {
            // Must run before GetAvailableBrowserVersionString, which is the call that loads the
            // native loader.
            EnsureLoader(loaderFolder);
            try
            {
                return CoreWebView2Environment.GetAvailableBrowserVersionString() ?? string.Empty;
            }
            catch (WebView2RuntimeNotFoundException) { return string.Empty; }
        }

        // Только для разработки: рисует картинку формы в PNG (без входа).
        public static void Preview(string pngPath, string fontFolder)
        {
            // Nothing is navigated here. DoEvents lets pending paints finish before DrawToBitmap
            // copies the form.
            using (var dlg = new LoginForm(string.Empty, new SteamLoginResult(), IntPtr.Zero, fontFolder, true))
            {
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.Shown += delegate
                {
                    Application.DoEvents();
                    using (var bmp = new Bitmap(dlg.Width, dlg.Height))
                    {
                        dlg.DrawToBitmap(bmp, new Rectangle(0, 0, dlg.Width, dlg.Height));
                        bmp.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    dlg.Close();
                };
                dlg.ShowDialog();
            }
        }

        // Живая проверка: окно реально ходит на страницу входа
        // (настоящий WebView2 в настоящей форме), через seconds секунд
        // снимает её на PNG и закрывается.
        public static string PreviewLive(string pngPath, string userDataFolder,
            string loaderFolder, string fontFolder, int seconds)
        {
            // An empty version means the runtime is missing or failed to load, so no window is
            // opened.
            string ver = RuntimeVersion(loaderFolder);
            if (ver.Length == 0) return "no-runtime";
            // A failure to create the folder is ignored and left to surface later through the
            // form.
            try { Directory.CreateDirectory(userDataFolder); } catch { }

            var result = new SteamLoginResult();
            using (var dlg = new LoginForm(userDataFolder, result, IntPtr.Zero, fontFolder))
            {
                // Свой таймер: снимок делается, когда страница уже успела загрузиться.
                var timer = new Timer();
                // Counts from when the form is shown and is never shorter than two seconds, so
                // seconds = 0 gives 2000 ms.
                timer.Interval = Math.Max(2, seconds) * 1000;
                timer.Tick += delegate
                {
                    timer.Stop();
                    try
                    {
                        using (var bmp = new Bitmap(dlg.Width, dlg.Height))
                        {
                            using (var g = Graphics.FromImage(bmp))
                            {
                                // Copies real screen pixels rather than calling DrawToBitmap, so
                                // the browser area is captured as displayed. TopMost keeps other
                                // windows from covering the form.
                                g.CopyFromScreen(dlg.Left, dlg.Top, 0, 0, dlg.Size);
                                bmp.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
                            }
                        }
                    }
                    catch (Exception ex) { result.Error = "снимок не сохранён: " + ex.Message; }
                    dlg.Close();
                };
                dlg.Shown += delegate
                {
                    dlg.TopMost = true;
                    dlg.Activate();
                    timer.Start();
                };
                dlg.ShowDialog();
            }
            // The runtime version is always reported, with the form's or the snapshot's error added
            // only when one was set.
            return "ok " + ver + (string.IsNullOrEmpty(result.Error)
                ? string.Empty : " error: " + result.Error);
        }


        public static SteamLoginResult Show(IntPtr owner, string userDataFolder, string loaderFolder)
        {
            return Show(owner, userDataFolder, loaderFolder, string.Empty);
        }

        /// <summary>
        /// Strict and empty results are handled separately: an exception reports a load error,
        /// while an empty version sets RuntimeMissing.
        /// </summary>
        public static SteamLoginResult Show(IntPtr owner, string userDataFolder, string loaderFolder, string fontFolder)
        {
            var result = new SteamLoginResult();
            string runtime;
            try
            {
                runtime = RuntimeVersionStrict(loaderFolder);
            }
            catch (Exception ex)
            {
                result.Error = "WebView2 не загрузился (" + ex.GetType().Name + "): " + ex.Message;
                return result;
            }
            if (runtime.Length == 0)
            {
                result.RuntimeMissing = true;
                result.Error = "Не найден компонент Microsoft Edge WebView2 Runtime";
                return result;
            }
            try { Directory.CreateDirectory(userDataFolder); } catch { }

            using (var dlg = new LoginForm(userDataFolder, result, owner, fontFolder))
            {
                // A non-zero handle is wrapped so that the dialog is modal to a native window that
                // is not a WinForms form.
                if (owner != IntPtr.Zero)
                    dlg.ShowDialog(new OwnerWindow(owner));
                else
                    dlg.ShowDialog();
            }
            // If the dialog closed without success and without an error, the result counts as a
            // cancellation.
            if (!result.Ok && string.IsNullOrEmpty(result.Error))
                result.Cancelled = true;
            return result;
        }
    }

    /// <summary>
    /// Exposes a raw HWND through IWin32Window only for use as a dialog owner. The wrapper never
    /// frees or checks the handle.
    /// </summary>
    internal sealed class OwnerWindow : IWin32Window
    {
        private readonly IntPtr handle;
        public OwnerWindow(IntPtr h) { this.handle = h; }
        public IntPtr Handle { get { return this.handle; } }
    }

    internal static class Pal
    {
        public static readonly Color Bg = Color.FromArgb(15, 16, 18);
        public static readonly Color Surface = Color.FromArgb(23, 24, 27);
        public static readonly Color Raised = Color.FromArgb(30, 32, 36);
        public static readonly Color Line = Color.FromArgb(38, 41, 45);
        public static readonly Color Edge = Color.FromArgb(69, 72, 78);

        public static readonly Color Text = Color.FromArgb(237, 238, 240);
        public static readonly Color Body = Color.FromArgb(166, 169, 174);
        public static readonly Color Dim = Color.FromArgb(138, 142, 148);

        public static readonly Color Accent = Color.FromArgb(25, 211, 162);
        public static readonly Color Warn = Color.FromArgb(232, 169, 58);
        public static readonly Color Bad = Color.FromArgb(229, 83, 75);
    }
}
