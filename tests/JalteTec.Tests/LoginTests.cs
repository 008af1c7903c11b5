/*
 * Drives the Steam login dialog without a user. Preview renders the form to a PNG, which must
 * match the size of a LoginForm built with the same fonts folder and show two expected pixel
 * colours. Show, PreviewLive and RuntimeVersion are checked for their results when no runtime is
 * found. Every call runs through Bounded.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using JalteTec.RustPlus.Login;
using Xunit;

namespace JalteTec.Tests
{
    /// <summary>The Steam login dialog through SteamLogin (WinForms under Xvfb). The WebView2
    /// runtime is Windows-only, so Show and PreviewLive take their "runtime missing" paths here.</summary>
    public class LoginTests
    {
        static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "jt-login-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A dialog that waited for a user would never return: every call is bounded.
        static void Bounded(Action action)
        {
            Assert.True(Task.Run(action).Wait(TimeSpan.FromSeconds(60)), "no return within 60 s");
        }

        [Fact]
        public void PreviewWritesPngOfTheForm()
        {
            string dir = NewDir();
            string fonts = Path.Combine(dir, "fonts");
            Directory.CreateDirectory(fonts);
            string ttf = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
            // The font is copied only when the system has it; otherwise the preview runs with an
            // empty fonts folder.
            if (File.Exists(ttf)) File.Copy(ttf, Path.Combine(fonts, "DejaVuSans.ttf"));
            string png = Path.Combine(dir, "login.png");

            Bounded(() => SteamLogin.Preview(png, fonts));

            Size form;
            // A form built with the same fonts folder gives the size the rendered image must have.
            using (var f = new LoginForm(string.Empty, new SteamLoginResult(), IntPtr.Zero, fonts, true))
                form = f.Size;
            using (var bmp = new Bitmap(png))
            {
                Assert.Equal(form, bmp.Size);
                // The body (placeholder) and the cancel button are drawn in their Pal colours.
                Assert.Equal(Pal.Surface.ToArgb(), bmp.GetPixel(40, 200).ToArgb());
                // These pixel positions follow the current layout; moving the body or the cancel
                // button means changing them.
                Assert.Equal(Pal.Raised.ToArgb(), bmp.GetPixel(396, 690).ToArgb());
            }
        }

        [Fact]
        public void WithoutRuntimeShowAndPreviewLiveOpenNoWindow()
        {
            string dir = NewDir();
            string loader = SteamLogin.LoaderFolder(AppDomain.CurrentDomain.BaseDirectory);
            SteamLoginResult r = null;

            Bounded(() => r = SteamLogin.Show(IntPtr.Zero, Path.Combine(dir, "wv2"), loader));
            // Show returns a failed result that is not cancelled and has no token, and is either
            // marked RuntimeMissing or carries an error text.
            Assert.False(r.Ok);
            Assert.True(r.RuntimeMissing || !string.IsNullOrEmpty(r.Error));
            Assert.False(r.Cancelled);
            Assert.Null(r.Token);

            string png = Path.Combine(dir, "live.png");
            string answer = null;
            Bounded(() => answer = SteamLogin.PreviewLive(png, Path.Combine(dir, "wv2"), loader, string.Empty, 0));
            // PreviewLive answers no-runtime and leaves no image behind, and RuntimeVersion gives
            // an empty string for the loader folder.
            Assert.Equal("no-runtime", answer);
            Assert.False(File.Exists(png));
            Assert.Equal(string.Empty, SteamLogin.RuntimeVersion(loader));
        }
    }
}
