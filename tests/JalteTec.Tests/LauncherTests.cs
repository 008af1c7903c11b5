/*
 * Exercises the launcher in two ways. End to end, it copies JalteTec.exe, libuser32.so and its
 * config into a fresh temp folder and runs the launcher under mono with chosen arguments, then
 * checks both the exit code and a standard error message. Directly, it calls the decision helpers
 * on Cli, UpdateLink, SessionPolicy and PackageIntegrity with plain values. NewPackage builds the
 * folder and Launch runs the process. For --close-running, the window list reaches the launcher as
 * a tab-separated file named in the USER32_WINDOWS variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using JalteTec;
using Xunit;

namespace JalteTec.Tests
{
    /// <summary>The launcher's jobs through its own entry: JalteTec.exe run by Mono in a folder of
    /// its own, with the user32 stand-in beside it.</summary>
    public class LauncherTests
    {
        /// <summary>
        /// Each call makes a new folder named with a GUID, so no two tests share files. Every extra
        /// file named gets the same four-byte text: enough to exist, but not a usable script,
        /// signature or executable.
        /// </summary>
        static string NewPackage(params string[] files)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string dir = Path.Combine(Path.GetTempPath(), "jt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(bin, "JalteTec.exe"), Path.Combine(dir, "JalteTec.exe"));
            File.Copy(Path.Combine(bin, "libuser32.so"), Path.Combine(dir, "libuser32.so"));
            // Mono reads the config file named after the executable, so user32.exe.config is
            // copied under the launcher's name to take effect for JalteTec.exe.
            File.Copy(Path.Combine(bin, "user32.exe.config"), Path.Combine(dir, "JalteTec.exe.config"));
            foreach (string f in files) File.WriteAllText(Path.Combine(dir, f), "AAAA");
            return dir;
        }

        static int Launch(string dir, string args, out string stderr, string windows = null)
        {
            // The exe path is quoted because the temp path may hold spaces. args is appended as it
            // is, so callers pass it already formed as a command line.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "JalteTec.exe") + "\" " + args);
            info.UseShellExecute = false;
            // Set only when a test supplies a window list; otherwise the child sees the test
            // process's environment unchanged.
            if (windows != null) info.EnvironmentVariables["USER32_WINDOWS"] = windows;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            info.StandardErrorEncoding = System.Text.Encoding.UTF8;
            using (Process p = Process.Start(info))
            {
                stderr = p.StandardError.ReadToEnd();
                // Standard output is read only to empty the pipe; its text is not checked.
                p.StandardOutput.ReadToEnd();
                // A launcher that hangs fails the test after 60 seconds instead of blocking the
                // run.
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        [Fact]
        public void LaunchWithoutScriptExits2()
        {
            string err;
            // With nothing beside the launcher, a plain start exits with 2 and names the missing
            // script.
            Assert.Equal(2, Launch(NewPackage(), "", out err));
            Assert.Contains("Рядом с JalteTec.exe нет файла JalteTec.ps1", err);
        }

        [Fact]
        public void LaunchRefusesUnsignedScript()
        {
            string err;
            // A script without its .sig file is refused with 3 before anything runs.
            Assert.Equal(3, Launch(NewPackage("JalteTec.ps1"), "", out err));
            Assert.Contains("нет файла подписи", err);
        }

        [Fact]
        public void VerifyPackageNamesMissingFile()
        {
            string err;
            // With script and signature present, --verify-package reports JalteTecApp.exe as the
            // first gap, again with 3.
            Assert.Equal(3, Launch(NewPackage("JalteTec.ps1", "JalteTec.ps1.sig"), "--verify-package", out err));
            Assert.Contains("нет файла JalteTecApp.exe", err);
        }

        [Fact]
        public void CloseRunningEndsOnlyAppProcesses()
        {
            string dir = NewPackage();
            var processes = new List<Process>();
            foreach (string name in new[] { "JalteTecApp", "powershell", "other" })
            {
                // Copies of /bin/sleep give three processes running for 60 seconds, each under its
                // own file name.
                File.Copy("/bin/sleep", Path.Combine(dir, name));
                processes.Add(Process.Start(Path.Combine(dir, name), "60"));
            }
            // The app's main window, a titled WPF window of PowerShell, and the same of another program.
            string windows = Path.Combine(dir, "windows.txt");
            // Each tab-separated line carries the id of one of the started processes, so every
            // window in the list belongs to a real, live process.
            File.WriteAllText(windows,
                "101\t" + processes[0].Id + "\t0\t1\tHwndWrapper[JalteTecApp;;1]\tJALTETEC\n" +
                "102\t" + processes[1].Id + "\t1\t0\tHwndWrapper[powershell;;2]\tJalteTec\n" +
                "103\t" + processes[2].Id + "\t1\t0\tHwndWrapper[other;;3]\tJalteTec\n");
            try
            {
                string err;
                Assert.Equal(0, Launch(dir, "--close-running", out err, windows));
                // After exit code 0, the first two processes must end within 5 seconds while the
                // third is still running.
                Assert.True(processes[0].WaitForExit(5000));
                Assert.True(processes[1].WaitForExit(5000));
                Assert.False(processes[2].HasExited);
            }
            finally
            {
                // Whatever the assertions did, leftover sleep processes are killed so none outlive
                // the test.
                foreach (Process p in processes) if (!p.HasExited) p.Kill();
            }
        }

        [Fact]
        public void OpenUpdateRejectsForeignLink()
        {
            string err;
            // Only the update link is accepted; another target under the same scheme exits with 1.
            Assert.Equal(1, Launch(NewPackage(), "--open-update jaltetec://bad", out err));
            Assert.Contains("Недопустимая ссылка", err);
        }

        [Fact]
        public void SetupManagedSuppressesErrorText()
        {
            string err;
            // --setup-managed still exits with 2 for the missing script, but its standard error
            // does not name the script.
            Assert.Equal(2, Launch(NewPackage(), "--setup-managed", out err));
            Assert.DoesNotContain("JalteTec.ps1", err);
        }

        // ---- the rules the jobs rest on ----

        static List<string> L(params string[] a) { return new List<string>(a); }

        /// <summary>
        /// Each call changes one condition. The first flag set gives Script. The third set alone
        /// gives ScriptLimited. A -Launch argument with the others clear gives Task and sets task
        /// to the game. The second or fourth flag set, the last flag cleared with no arguments, or
        /// -Install each give Elevate.
        /// </summary>
        [Fact]
        public void DecideOrdersAdminSkipElevatedTaskElevate()
        {
            string task;
            Assert.Equal(Step.Script, Cli.Decide(true, false, true, false, true, L(), out task));
            Assert.Equal(Step.Script, Cli.Decide(false, false, false, false, false, L("-NightGamma"), out task));
            Assert.Equal(Step.ScriptLimited, Cli.Decide(false, false, true, false, true, L(), out task));
            Assert.Equal(Step.Task, Cli.Decide(false, false, false, false, true, L("-Launch", "Rust"), out task));
            Assert.Equal("Rust", task);
            // A task start, a --wait caller or a copy outside Program Files goes through UAC.
            Assert.Equal(Step.Elevate, Cli.Decide(false, true, false, false, true, L(), out task));
            Assert.Equal(Step.Elevate, Cli.Decide(false, false, false, true, true, L(), out task));
            Assert.Equal(Step.Elevate, Cli.Decide(false, false, false, false, false, L(), out task));
            Assert.Equal(Step.Elevate, Cli.Decide(false, false, false, false, true, L("-Install"), out task));
            // After an Elevate result the out value is null, not left over from the earlier Task
            // call.
            Assert.Null(task);
        }

        [Fact]
        public void TaskForMapsOnlyExactForms()
        {
            // No arguments map to App. Option names match without regard to case, and values come
            // back in a fixed spelling, so cs2 becomes CS2. An unknown value, or -Launch without
            // one, gives null.
            Assert.Equal("App", Cli.TaskFor(L()));
            Assert.Equal("CS2", Cli.TaskFor(L("-LAUNCH", "cs2")));
            Assert.Equal("Normal", Cli.TaskFor(L("-Mode", "Normal")));
            Assert.Null(Cli.TaskFor(L("-Mode", "Game")));
            Assert.Null(Cli.TaskFor(L("-Launch")));
        }

        [Fact]
        public void QuoteAndJoinSurviveSpacesQuotesAndBackslashes()
        {
            // Quote follows the Windows command-line rules. A plain word stays bare and an empty
            // string becomes a quote pair. Backslashes before a closing quote or an embedded quote
            // are doubled, and the embedded quote is escaped. A backslash elsewhere stays single.
            Assert.Equal("plain", Cli.Quote("plain"));
            Assert.Equal("\"\"", Cli.Quote(""));
            Assert.Equal("\"C:\\My Dir\\\\\"", Cli.Quote("C:\\My Dir\\"));
            Assert.Equal("\"a\\\\\\\"b\"", Cli.Quote("a\\\"b"));
            Assert.Equal("\"a b\\c\"", Cli.Quote("a b\\c"));
            // Join quotes each argument this way and separates them with single spaces, so an
            // empty argument survives as a quote pair.
            Assert.Equal("-File \"x y.ps1\" \"\"", Cli.Join(new[] { "-File", "x y.ps1", "" }));
        }

        [Fact]
        public void ShouldReplaceOnlyOlderHostFromAnotherFolder()
        {
            // Replacement needs an absolute path to JalteTecApp.exe, in a folder other than the
            // given one, with a parsable version below own. The same folder, an equal version,
            // another file name, a bare name, an unparsable version or null each give false.
            var own = new Version(2, 0);
            Assert.True(Cli.ShouldReplace("C:\\Old\\JalteTecApp.exe", "C:\\New\\", "1.5", own));
            Assert.False(Cli.ShouldReplace("C:\\New\\JalteTecApp.exe", "C:\\New\\", "1.5", own));
            Assert.False(Cli.ShouldReplace("C:\\Old\\JalteTecApp.exe", "C:\\New", "2.0", own));
            Assert.False(Cli.ShouldReplace("C:\\Old\\Other.exe", "C:\\New", "1.0", own));
            Assert.False(Cli.ShouldReplace("JalteTecApp.exe", "C:\\New", "1.0", own));
            Assert.False(Cli.ShouldReplace("C:\\Old\\JalteTecApp.exe", "C:\\New", "bad", own));
            Assert.False(Cli.ShouldReplace(null, "C:\\New", "1.0", own));
        }

        [Fact]
        public void IsInstalledDirMatchesOnlyProgramFilesJalteTec()
        {
            // Only the JalteTec folder directly under Program Files matches, ignoring case, slash
            // direction and trailing separators. A subfolder, another drive or an empty path does
            // not.
            Assert.True(Cli.IsInstalledDir("C:\\Program Files\\JalteTec\\", "C:\\Program Files"));
            Assert.True(Cli.IsInstalledDir("c:/program files/jaltetec", "C:\\Program Files\\"));
            Assert.False(Cli.IsInstalledDir("C:\\Program Files\\JalteTec\\sub", "C:\\Program Files"));
            Assert.False(Cli.IsInstalledDir("D:\\JalteTec", "C:\\Program Files"));
            Assert.False(Cli.IsInstalledDir("", "C:\\Program Files"));
        }

        [Fact]
        public void UpdateLinkNormalizeAcceptsOnlyTheUpdateLink()
        {
            // A valid --open-update link is rewritten in place to the single -OpenUpdate switch
            // and returns true. The scheme and host match without regard to case, and a trailing
            // slash is allowed.
            var args = L("--open-update", "JALTETEC://update/");
            Assert.True(UpdateLink.Normalize(args));
            Assert.Equal(L("-OpenUpdate"), args);
            // Arguments without the option return false unchanged, while a bare link or a link to
            // another target throws ArgumentException.
            Assert.False(UpdateLink.Normalize(L("-Console")));
            Assert.Throws<ArgumentException>(() => UpdateLink.Normalize(L("jaltetec://update")));
            Assert.Throws<ArgumentException>(() => UpdateLink.Normalize(L("--open-update", "jaltetec://evil")));
        }

        [Fact]
        public void SessionPolicyOnlyWhenEverySourceUnset()
        {
            // Local policy applies only when all three sources are null, empty or undefined, with
            // surrounding spaces ignored; any one set value gives false.
            Assert.True(SessionPolicy.UseLocalScriptPolicy(null, " undefined ", ""));
            Assert.False(SessionPolicy.UseLocalScriptPolicy(null, "Restricted", null));
            Assert.False(SessionPolicy.UseLocalScriptPolicy("Bypass", null, null));
        }

        [Fact]
        public void PackageIntegrityNamesEachMissingPieceThenTheSignature()
        {
            // Verify reports the first missing piece in a fixed order: script, signature, app.
            // Each call here adds one more file to reach the next check.
            string issue;
            Assert.False(PackageIntegrity.Verify(NewPackage(), out issue));
            Assert.Equal("нет файла JalteTec.ps1", issue);
            Assert.False(PackageIntegrity.Verify(NewPackage("JalteTec.ps1"), out issue));
            Assert.Equal("нет файла JalteTec.ps1.sig", issue);
            Assert.False(PackageIntegrity.Verify(NewPackage("JalteTec.ps1", "JalteTec.ps1.sig"), out issue));
            Assert.Equal("нет файла JalteTecApp.exe", issue);
            // All present, but the signature is not a signature.
            Assert.False(PackageIntegrity.Verify(NewPackage("JalteTec.ps1", "JalteTec.ps1.sig", "JalteTecApp.exe"), out issue));
            // The four-byte text fails when read as a signature, before any comparison with the
            // script.
            Assert.Equal("подпись не читается", issue);
        }
    }
}
