using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace JalteTec
{
    // Native launcher for JALTETEC.
    //
    // Double-clicking a .ps1 in Explorer runs it under PowerShell's ExecutionPolicy:
    // on most systems the policy blocks the script and the owner sees "the
    // verification is blocked by execution policy". This tiny x64 executable starts
    // the script itself, passing the policy per-process only when that path is
    // actually permitted, and provides the normal UAC flow.
    //
    // Single instance: the running copy is found by its window title ("JalteTec"),
    // so a second launch just brings that copy forward instead of opening a second one.
    //
    // Build: .NET Framework 4.8 csc /platform:x64 /target:winexe.
    internal static class Program
    {
        static bool InstallerReporting;

        const string Title = "JALTETEC";
        const string ScriptName = "JalteTec.ps1";
        const string HostName = "JalteTecApp.exe";

        // Mutual-exclusion check uses these. The UI mutex is advisory; these
        // are the authoritative identification.
        const string WindowTitle = "JalteTec";
        const string MainWindowProp = "JalteTec.Main";
        const string ShowMessageName = "JalteTec.Show";
        const string ExitMessageName = "JalteTec.Exit";
        const int ASFW_ANY = -1;
        const int SW_RESTORE = 9;

        const uint MB_ICONERROR = 0x10;
        const int ERROR_CANCELLED = 1223;
        const uint WM_CLOSE = 0x0010;

        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(int processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowTextW(IntPtr hWnd, StringBuilder text, int max);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassNameW(IntPtr hWnd, StringBuilder name, int max);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int cmd);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        static extern bool PostMessageW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern uint RegisterWindowMessageW(string name);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr GetPropW(IntPtr hWnd, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                return Run(new List<string>(args));
            }
            catch (Exception ex)
            {
                ShowError("Не удалось запустить JALTETEC.\n\n" + ex.Message);
                // Under setup management the message box is suppressed, so the exit code is the
                // only report of the failure.
                if (InstallerReporting)
                {
                    var win32 = ex as Win32Exception;
                    if (win32 != null && win32.NativeErrorCode >= 0 && win32.NativeErrorCode <= 65535)
                    {
                        // Setup gets a distinct code per Win32 error: a failure with native code 5
                        // exits with 40005. Codes outside 0..65535 fall back to 1 so they cannot
                        // collide with this range.
                        return 40000 + win32.NativeErrorCode;
                    }
                    return 1;
                }
                return 1;
            }
        }

        static int Run(List<string> args)
        {
            UpdateLink.Normalize(args);

            // A protocol click must not create two EXE copies. Windows focuses the first copy
            // and replaces it only when an update is explicitly applied, so a process still
            // starting cannot close before the operator receives an update.
            if (!Cli.Has(args, "-OpenUpdate")) return RunCore(args);
            // The mutex name includes the user SID and the elevation level, so an elevated and a
            // non-elevated activation for the same user do not block each other, and neither do
            // two users.
            string activationName = "Local\\JalteTec.UpdateActivation." + WindowsIdentity.GetCurrent().User.Value + (IsAdmin() ? ".admin" : ".user");
            using (var activation = new Mutex(false, activationName))
            {
                bool owned = false;
                try
                {
                    // An abandoned mutex still passes ownership to this thread, so the previous
                    // holder's crash does not block update links.
                    try { owned = activation.WaitOne(30000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned)
                    {
                        ShowInfo("PRIME уже запускается. Дождись открытия приложения.");
                        return 0;
                    }
                    return RunCore(args);
                }
                finally { if (owned) activation.ReleaseMutex(); }
            }
        }

        static int RunCore(List<string> args)
        {
            // This flag must be taken first, so every later ShowError respects it and it is never
            // forwarded to the script.
            InstallerReporting = Cli.TakeFlag(args, "--setup-managed");
            // Package verification runs only as the sole argument. Exit code 3 matches the script
            // signature failure below.
            if (args.Count == 1 && args[0] == "--verify-package")
            {
                string packageIssue;
                if (PackageIntegrity.Verify(AppDomain.CurrentDomain.BaseDirectory, out packageIssue)) return 0;
                ShowError("Пакет JALTETEC неполный или изменён.\n" + packageIssue + "\nПроверь журнал защиты и отправь диагностику. Не отключай антивирус.");
                return 3;
            }
            if (Cli.TakeFlag(args, "--close-running"))
            {
                return CloseRunning() ? 0 : 1;
            }

            bool wait = Cli.TakeFlag(args, "--wait");
            bool fromTask = Cli.TakeFlag(args, "--from-task");
            bool elevated = Cli.TakeFlag(args, "--elevated");

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string script = Path.Combine(dir, ScriptName);
            if (!File.Exists(script))
            {
                ShowError("Рядом с JalteTec.exe нет файла JalteTec.ps1.\n\nРаспакуй архив целиком или переустанови программу.");
                return 2;
            }
            string tamper;
            // The signature is checked before any hand-off or start, so a copy whose script fails
            // verification never launches anything.
            if (!ScriptIntegrity.Verify(script, out tamper))
            {
                ShowError("Файл программы не прошёл проверку целостности: " + tamper);
                return 3;
            }

            // Update is permitted only after redirect/mutex can see the real first process.
            if (Cli.Has(args, "-OpenUpdate") && ActivateUpdate()) return 0;

            // A hidden OpenUpdate caller may need to see the real update window, so it does not
            // hand off. An installed copy keeps its normal single-instance behavior.
            if (args.Count == 0 && !wait && ActivateExisting(dir)) return 0;

            string task;
            Step step = Cli.Decide(IsAdmin(), fromTask, elevated, wait,
                Cli.IsInstalledDir(dir, ProgramFilesDir()), args, out task);
            // A task that fails to run falls back to the UAC prompt instead of failing the launch.
            if (step == Step.Task)
            {
                if (RunTask(task)) return 0;
                step = Step.Elevate;
            }
            if (step == Step.Elevate)
            {
                int code = Elevate(args, wait);
                // Only a declined UAC prompt falls through to limited mode; any other exit code
                // from the elevated child is returned as is.
                if (code != Cli.Cancelled) return code;
                step = Step.ScriptLimited;
            }
            // Limited mode is passed to the script as -NoElevate so it does not ask for elevation
            // again. The check stops the switch being added twice.
            if (step == Step.ScriptLimited && !Cli.Has(args, "-NoElevate")) args.Add("-NoElevate");
            return StartScript(script, dir, args, wait);
        }

        static int StartScript(string script, string dir, List<string> args, bool wait)
        {
            bool console = Cli.NeedsConsole(args);
            string host = Path.Combine(dir, HostName);
            // Only console mode runs through powershell.exe; every GUI or headless launch needs
            // the app host next to the script.
            if (!console && !File.Exists(host))
            {
                ShowError("Отсутствует JalteTecApp.exe. Проверь журнал защиты Windows и отправь диагностику в поддержку.");
                return 2;
            }

            string executable = console ? PowerShellPath() : host;
            var psArgs = new List<string>();
            psArgs.Add("-NoProfile");
            // A signed script can still be blocked by ExecutionPolicy after an update or by
            // a managed policy change. Use the file-scoped policy only when no process, user
            // or machine preference exists; otherwise do not override owner/IT policy.
            if (console && SessionPolicy.UseLocalScriptPolicy()) { psArgs.Add("-ExecutionPolicy"); psArgs.Add("RemoteSigned"); }
            // -STA is added only for a GUI run, which needs a single-threaded apartment for its
            // windows; headless keys skip it.
            if (!console && !Cli.IsHeadless(args)) psArgs.Add("-STA");
            psArgs.Add("-File");
            psArgs.Add(script);
            // The remaining user arguments follow -File and the script path, so PowerShell passes
            // them to the script and does not read them itself.
            psArgs.AddRange(args);

            var info = new ProcessStartInfo(executable, Cli.Join(psArgs));
            info.UseShellExecute = false;
            info.CreateNoWindow = !console;
            info.WorkingDirectory = dir;
            // Lets the started process take the foreground; otherwise its first window could open
            // behind other windows.
            AllowSetForegroundWindow(ASFW_ANY);

            using (Process process = Process.Start(info))
            {
                // Process.Start can return null without starting a new process; that case is
                // treated as success.
                if (process == null) return 0;
                if (wait)
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
                // A GUI/process that dies at once (AV, WPF load, installer lock) must not
                // be "success". Only after a visible failure path do we influence exit.
                if (!console && !Cli.IsHeadless(args) && process.WaitForExit(6000) && process.ExitCode != 0)
                {
                    string local = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "JalteTec");
                    ShowError("JALTETEC не запустился: PowerShell завершился с ошибкой (код "
                        + process.ExitCode + ").\n\nЖурнал: " + Path.Combine(local, "jaltetec.log")
                        + "\n\nЕсли Windows блокирует запуск, отправь диагностику в поддержку PRIME. "
                        + "Не отключай защиту. Консольный режим: JalteTec.cmd -Console");
                    return process.ExitCode;
                }
                // For an update link, hold until the GUI main window exists, the process
                // ends or the deadline passes.
                if (!console && Cli.Has(args, "-OpenUpdate"))
                {
                    // Keeps the update-link activation mutex held until the new GUI has a main
                    // window, so a second link click finds the window rather than starting another
                    // copy.
                    var deadline = DateTime.UtcNow.AddSeconds(30);
                    while (!process.HasExited)
                    {
                        if (FindAppWindows(true).Count > 0) break;
                        if (DateTime.UtcNow >= deadline) break;
                        Thread.Sleep(200);
                    }
                }
                return 0;
            }
        }

        static int Elevate(List<string> args, bool wait)
        {
            var childArgs = new List<string>();
            childArgs.Add("--elevated");
            if (wait) childArgs.Add("--wait");
            // --elevated tells the child not to prompt again. If the child's prompt also fails, it
            // goes to limited mode and does not loop.
            childArgs.AddRange(args);

            var info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, Cli.Join(childArgs));
            info.UseShellExecute = true;    // required for the runas verb
            info.Verb = "runas";
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                using (Process process = Process.Start(info))
                {
                    // Without --wait the launcher returns once the elevated copy has started, not
                    // when it ends.
                    if (!wait || process == null) return 0;
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Win32Exception ex)
            {
                // 1223 = the user pressed "No" on the UAC prompt.
                if (ex.NativeErrorCode == ERROR_CANCELLED) return Cli.Cancelled;
                throw;
            }
        }

        static bool RunTask(string name)
        {
            try
            {
                AllowSetForegroundWindow(ASFW_ANY);
                string schtasks = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");
                // Tasks live under the \JalteTec folder. The name is quoted in case it
                // contains a space.
                var info = new ProcessStartInfo(schtasks, "/run /tn " + Cli.Quote("\\JalteTec\\" + name));
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                using (Process process = Process.Start(info))
                {
                    // A schtasks process that hangs longer than 20 seconds counts as failure, so
                    // the launch falls back to elevation.
                    if (process == null || !process.WaitForExit(20000)) return false;
                    return process.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        // ---- windows --------------------------------------------------------

        // Application windows are found by title, window class and process name, not by
        // the title on its own.

        static List<IntPtr> FindAppWindows(bool mainOnly)
        {
            var found = new List<IntPtr>();
            EnumWindowsProc callback = delegate (IntPtr h, IntPtr l)
            {
                // A window carrying the main property counts as the app even when it is hidden or
                // retitled. Other windows must be visible and have the exact title.
                bool isMain = GetPropW(h, MainWindowProp) != IntPtr.Zero;
                if (mainOnly && !isMain) return true;
                if (!isMain && !IsWindowVisible(h)) return true;

                var title = new StringBuilder(256);
                GetWindowTextW(h, title, title.Capacity);
                if (!isMain && title.ToString() != WindowTitle) return true;

                // Only WPF host windows can belong to the app.
                var winClass = new StringBuilder(256);
                GetClassNameW(h, winClass, winClass.Capacity);
                // Rejects windows of other programs that share the title; WPF host windows have
                // class names starting with HwndWrapper[.
                if (!winClass.ToString().StartsWith("HwndWrapper[", StringComparison.Ordinal)) return true;

                uint owner;
                GetWindowThreadProcessId(h, out owner);
                try
                {
                    using (Process p = Process.GetProcessById((int)owner))
                    {
                        if (!Cli.IsAppProcessName(p.ProcessName)) return true;
                    }
                }
                catch { return true; }

                found.Add(h);
                return true;
            };
            EnumWindows(callback, IntPtr.Zero);
            // Keeps the delegate reachable until EnumWindows returns, so the garbage collector
            // cannot free the callback while native code still calls it.
            GC.KeepAlive(callback);
            return found;
        }

        static bool ActivateUpdate()
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            do
            {
                var windows = FindAppWindows(true);
                if (windows.Count > 0)
                {
                    IntPtr hWnd = windows[0];
                    uint pid;
                    GetWindowThreadProcessId(hWnd, out pid);
                    AllowSetForegroundWindow((int)pid);
                    PostMessageW(hWnd, RegisterWindowMessageW(ShowMessageName), IntPtr.Zero, IntPtr.Zero);
                    // The update message is posted only when the window advertises UpdateReady. A
                    // copy without it is still brought forward and the user is told to update by
                    // hand.
                    if (GetPropW(hWnd, "JalteTec.UpdateReady") != IntPtr.Zero
                        && PostMessageW(hWnd, RegisterWindowMessageW("JalteTec.Update"), IntPtr.Zero, IntPtr.Zero)) return true;
                    ShowInfo("Эта версия PRIME ещё не открывает обновления по ссылке.\nНажми «Обновить» в приложении или скачай установщик своей ветки на сайте.");
                    return true;
                }
                // With no app window at all, nothing is starting, so the caller starts a new copy.
                // A non-main app window means a copy is still starting, so polling continues.
                if (FindAppWindows(false).Count == 0) return false;
                Thread.Sleep(200);
            } while (DateTime.UtcNow < deadline);
            // Returning true after the deadline stops the caller from starting a second copy
            // beside the one that is still loading.
            ShowInfo("PRIME ещё запускается. Дождись открытия и нажми «Открыть и обновить» ещё раз.");
            return true;
        }

        static bool ActivateExisting(string dir)
        {
            var main = FindAppWindows(true);
            if (main.Count > 0)
            {
                uint pid;
                GetWindowThreadProcessId(main[0], out pid);
                string image = ProcessImage(pid);
                string version = FileVersionOf(image);
                // An older host from another folder is asked to exit so this copy can replace it.
                // A copy from the same folder is only brought forward.
                if (Cli.ShouldReplace(image, dir, version, Assembly.GetExecutingAssembly().GetName().Version))
                {
                    if (!PostMessageW(main[0], RegisterWindowMessageW(ExitMessageName), IntPtr.Zero, IntPtr.Zero))
                    {
                        ShowInfo("Открыта другая копия JALTETEC (из другой папки).\n\nЗакрой её — «Выход» в меню значка в трее — и запусти программу снова.");
                        return true;
                    }
                    // false means the old copy has exited and the caller may start a new one.
                    if (WaitExit(pid, 15000)) return false;
                    // Leave only after the old window is gone and its process has exited,
                    // so a second copy cannot start under the mutex/redirect.
                    if (!IsWindow(main[0]) && WaitExit(pid, 30000)) return false;
                    ShowInfo("Открыта другая копия JALTETEC, и она сейчас занята (настройка, замер или панель NVIDIA).\n\nДождись, пока она закончит, закрой её («Выход» в меню значка в трее) и запусти программу снова.");
                    return true;
                }
                // The target process may take the foreground only if this process allows it before
                // posting Show.
                AllowSetForegroundWindow((int)pid);
                if (PostMessageW(main[0], RegisterWindowMessageW(ShowMessageName), IntPtr.Zero, IntPtr.Zero)) return true;
            }

            // Fallback for windows found by title, or when Show could not be posted: restore and
            // focus directly.
            var any = FindAppWindows(false);
            if (any.Count == 0) return false;

            IntPtr hWnd = any[0];
            if (IsIconic(hWnd)) ShowWindow(hWnd, SW_RESTORE);
            SetForegroundWindow(hWnd);
            return true;
        }

        static bool CloseRunning()
        {
            var processIds = new List<int>();
            // Ask the GUI to exit through its own exit message.
            uint exitMsg = RegisterWindowMessageW(ExitMessageName);
            foreach (IntPtr h in FindAppWindows(true))
            {
                uint pid;
                GetWindowThreadProcessId(h, out pid);
                // Each process is waited on once, even when it owns several windows.
                if (!processIds.Contains((int)pid)) processIds.Add((int)pid);
                PostMessageW(h, exitMsg, IntPtr.Zero, IntPtr.Zero);
            }
            // Windows found by title get a WM_CLOSE too; a process that does not react
            // is bounded by the wait deadline below.
            foreach (IntPtr h in FindAppWindows(false))
            {
                uint pid;
                GetWindowThreadProcessId(h, out pid);
                if (!processIds.Contains((int)pid)) processIds.Add((int)pid);
                PostMessageW(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            foreach (int id in processIds)
            {
                try
                {
                    using (Process process = Process.GetProcessById(id))
                    {
                        // All processes share one 15-second deadline, not 15 seconds each. A
                        // negative remainder is clamped to 0.
                        int ms = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                        // Returns at the first process still running at the deadline; the rest are
                        // not waited for.
                        if (!process.WaitForExit(ms)) return false; // old code must not keep running
                    }
                }
                catch (ArgumentException) { }
            }
            // A window may belong to a process that was not listed, so success also requires that
            // no app window of either kind remains.
            return FindAppWindows(false).Count == 0 && FindAppWindows(true).Count == 0;
        }

        static bool WaitExit(uint pid, int ms)
        {
            // Wait on the real process handle first; if it cannot be used, poll for the
            // process until the deadline.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(ms);
            try
            {
                using (Process process = Process.GetProcessById((int)pid))
                    return process.WaitForExit(ms);
            }
            catch (ArgumentException) { return true; }
            catch { }
            while (DateTime.UtcNow < deadline)
            {
                if (!ProcessExists(pid)) return true;
                Thread.Sleep(250);
            }
            // One final check at the deadline, so a process that exits during the last sleep still
            // counts.
            return !ProcessExists(pid);
        }

        // "False" only for a truly ended process — an access-limited handle means alive.
        static bool ProcessExists(uint pid)
        {
            try
            {
                using (Process.GetProcessById((int)pid)) return true;
            }
            catch (ArgumentException) { return false; }
            catch { return true; }
        }

        static string ProcessImage(uint pid)
        {
            // The limited-query right is enough for the image name and is granted for more
            // processes than full query access.
            const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
            IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                var name = new StringBuilder(1024);
                int size = name.Capacity;
                if (!QueryFullProcessImageNameW(process, 0, name, ref size)) return null;
                // On success size holds the written length without the terminator, so only that
                // part is returned.
                return name.ToString(0, size);
            }
            finally
            {
                CloseHandle(process);
            }
        }

        static string FileVersionOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try { return FileVersionInfo.GetVersionInfo(path).FileVersion; }
            catch { return null; }
        }

        /// <summary>Membership in the built-in Administrators group.</summary>
        static bool IsAdmin()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>Absolute 64-bit powershell.exe even when a 32-bit process is emulated.</summary>
        static string PowerShellPath()
        {
            string windows = Environment.GetEnvironmentVariable("SystemRoot");
            if (string.IsNullOrEmpty(windows)) windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // A 32-bit process on 64-bit Windows is redirected from System32 to the 32-bit folder.
            // Sysnative reaches the 64-bit PowerShell.
            string arch = Environment.Is64BitProcess || !Environment.Is64BitOperatingSystem ? "System32" : "Sysnative";
            string candidate = Path.Combine(windows, arch + @"\WindowsPowerShell\v1.0\powershell.exe");
            // Falls back to a search on PATH when the absolute path is absent.
            return File.Exists(candidate) ? candidate : "powershell.exe";
        }

        static string ProgramFilesDir()
        {
            // ProgramW6432 gives the 64-bit Program Files even in a 32-bit process, so the
            // installed-folder check matches the real install path.
            string dir = Environment.GetEnvironmentVariable("ProgramW6432");
            if (string.IsNullOrEmpty(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            return dir;
        }

        static void ShowError(string text)
        {
            // Error boxes are skipped under setup, which would otherwise block on a dialog. Info
            // boxes are always shown.
            if (InstallerReporting) return;
            try { MessageBoxW(IntPtr.Zero, text, Title, MB_ICONERROR); }
            catch { }
        }

        const uint MB_ICONINFORMATION = 0x40;
        static void ShowInfo(string text)
        {
            try { MessageBoxW(IntPtr.Zero, text, Title, MB_ICONINFORMATION); } catch { }
        }

    }

    /// <summary>How RunCore starts the script: directly, in limited mode, through the
    /// scheduled task or through the UAC prompt.</summary>
    internal enum Step { Script, ScriptLimited, Task, Elevate }

    /// <summary>The package holds every file the launcher starts, and the script's signature
    /// verifies.</summary>
    internal static class PackageIntegrity
    {
        internal static bool Verify(string dir, out string issue)
        {
            string script = Path.Combine(dir ?? string.Empty, "JalteTec.ps1");
            foreach (string name in new[] { "JalteTec.ps1", "JalteTec.ps1.sig", "JalteTecApp.exe" })
            {
                if (File.Exists(Path.Combine(dir ?? string.Empty, name))) continue;
                issue = "нет файла " + name;
                return false;
            }
            return ScriptIntegrity.Verify(script, out issue);
        }
    }

    /// <summary>Pure argument rules, kept free of UI so they can be exercised without a
    /// window.</summary>
    internal static class Cli
    {
        // Returned by Elevate when the UAC prompt was declined.
        internal const int Cancelled = -1223;

        /// <summary>Removes every occurrence of a switch, so none is left behind to be
        /// forwarded into the script.</summary>
        internal static bool TakeFlag(List<string> args, string flag)
        {
            bool taken = false;
            // Iterates backward so RemoveAt does not shift the items still to be checked.
            for (int i = args.Count - 1; i >= 0; i--)
            {
                if (!string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) continue;
                args.RemoveAt(i);
                taken = true;
            }
            return taken;
        }

        internal static bool Has(List<string> args, string name)
        {
            foreach (string a in args)
                if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static readonly string[] HeadlessKeys = { "-Mode", "-Launch", "-Watch", "-Install",
            "-Uninstall", "-ZapretUpdate", "-NightGamma", "-RestoreAll" };

        static readonly string[] ConsoleKeys = { "-Console", "-Diagnose", "-SetupReportBot" };

        static readonly string[] NoElevationKeys = { "-NoElevate", "-NightGamma", "-SetupReportBot" };

        static bool HasAny(List<string> args, string[] names)
        {
            foreach (string n in names)
                if (Has(args, n)) return true;
            return false;
        }

        internal static bool IsHeadless(List<string> args)
        {
            return HasAny(args, HeadlessKeys);
        }

        internal static bool IsAppProcessName(string name)
        {
            return string.Equals(name, "JalteTecApp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "powershell", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True only when the running image is the app host from another folder
        /// and its version is older than this launcher's.</summary>
        internal static bool ShouldReplace(string runningImage, string ownDir, string runningVersion, Version ownVersion)
        {
            // Any missing input means no replacement, so an unreadable running copy is never
            // closed.
            if (string.IsNullOrEmpty(runningImage) || ownVersion == null) return false;
            int slash = Math.Max(runningImage.LastIndexOf('\\'), runningImage.LastIndexOf('/'));
            // A path with no separator, or one only at index 0, has no folder to compare.
            if (slash <= 0) return false;
            if (!string.Equals(runningImage.Substring(slash + 1), "JalteTecApp.exe", StringComparison.OrdinalIgnoreCase)) return false;
            string imageDir = runningImage.Substring(0, slash).TrimEnd('\\', '/');
            string own = (ownDir ?? string.Empty).TrimEnd('\\', '/');
            if (string.Equals(imageDir, own, StringComparison.OrdinalIgnoreCase)) return false; // normal double-click
            Version old;
            // An unparsable running version also means no replacement.
            if (string.IsNullOrEmpty(runningVersion) || !Version.TryParse(runningVersion.Trim(), out old)) return false;
            return ownVersion > old;
        }

        internal static bool NeedsConsole(List<string> args)
        {
            return HasAny(args, ConsoleKeys);
        }

        internal static bool SkipsElevation(List<string> args)
        {
            return HasAny(args, NoElevationKeys);
        }

        // Tasks the relaunch path can start. Only launches: install/update/uninstall
        // change the machine and keep going through the UAC prompt.
        internal static string TaskFor(List<string> args)
        {
            // A launch with no arguments maps to the App task. Only these exact two-argument forms
            // map to tasks; any other arguments go through UAC.
            if (args.Count == 0) return "App";
            if (args.Count != 2) return null;
            string flag = args[0].ToLowerInvariant();
            string value = args[1].ToLowerInvariant();
            if (flag == "-launch" && value == "cs2") return "CS2";
            if (flag == "-launch" && value == "rust") return "Rust";
            if (flag == "-mode" && value == "normal") return "Normal";
            return null;
        }

        /// <summary>Script directly when admin or elevation is skipped; an installed copy
        /// prefers its scheduled task; otherwise elevate.</summary>
        internal static Step Decide(bool admin, bool fromTask, bool elevated, bool wait,
            bool installedDir, List<string> args, out string task)
        {
            task = null;
            // Admins and no-elevation keys run the script directly. This is checked before
            // `elevated`, so an elevated admin child gets full mode.
            if (admin || SkipsElevation(args)) return Step.Script;
            if (elevated) return Step.ScriptLimited;
            // A task started by a task must not start the task again. A --wait caller needs the
            // exit code, which schtasks /run does not give.
            if (!fromTask && !wait && installedDir)
            {
                task = TaskFor(args);
                if (task != null) return Step.Task;
            }
            return Step.Elevate;
        }

        internal static bool IsInstalledDir(string dir, string programFiles)
        {
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(programFiles)) return false;
            char[] trim = { '\\' };
            string a = dir.Replace('/', '\\').TrimEnd(trim);
            // Matches only the JalteTec folder directly under Program Files, not subfolders or
            // other copies.
            string b = programFiles.Replace('/', '\\').TrimEnd(trim) + "\\JalteTec";
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>MSDN quoting, so a space or trailing backslash survives re-joining.</summary>
        internal static string Quote(string arg)
        {
            if (arg == null) arg = string.Empty;
            // An empty argument must still be quoted, or it would vanish when joined; one with no
            // whitespace or quote passes through as is.
            if (arg.Length > 0 && arg.IndexOfAny(new char[] { ' ', '\t', '\n', '\x0B', '"' }) < 0) return arg;
            var result = new StringBuilder();
            result.Append('"');
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { backslashes++; continue; }
                if (c == '"')
                {
                    // Backslashes before a literal quote are doubled and one more is added to
                    // escape the quote itself; `a\"b` becomes `"a\\\"b"`.
                    result.Append('\\', backslashes * 2 + 1);
                    result.Append('"');
                    backslashes = 0;
                    continue;
                }
                // Backslashes not followed by a quote are literal to the parser, so they are
                // written back unchanged.
                if (backslashes > 0) { result.Append('\\', backslashes); backslashes = 0; }
                result.Append(c);
            }
            // Backslashes that end the argument are doubled because the closing quote follows
            // them; an argument `C:\My Dir\` becomes `"C:\My Dir\\"`, which parses back to `C:\My
            // Dir\`.
            result.Append('\\', backslashes * 2);
            result.Append('"');
            return result.ToString();
        }

        internal static string Join(IEnumerable<string> args)
        {
            var result = new StringBuilder();
            foreach (string arg in args)
            {
                if (result.Length > 0) result.Append(' ');
                result.Append(Quote(arg));
            }
            return result.ToString();
        }
    }

    internal static class UpdateLink
    {
        public static bool Normalize(List<string> args)
        {
            if (!args.Exists(delegate(string a) { return a.Equals("--open-update", StringComparison.OrdinalIgnoreCase) || a.StartsWith("jaltetec:", StringComparison.OrdinalIgnoreCase); })) return false;
            if (args.Count != 2 || args[0] != "--open-update" || (!args[1].Equals("jaltetec://update", StringComparison.OrdinalIgnoreCase) && !args[1].Equals("jaltetec://update/", StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Недопустимая ссылка PRIME. Открой обновление на updates.example.");
            // Replaced by the script's own switch, so the raw link never reaches the script.
            args.Clear();
            args.Add("-OpenUpdate");
            return true;
        }
    }

    // Before starting, the script is re-checked against its detached ECDSA P-256
    // signature (script + ".sig"). Only the public half of the key is embedded here.
    //
    // Loose on formatting (base64url or standard, padded or not) and exact on the
    // result: a file that does not verify is refused.
    internal static class ScriptIntegrity
    {
        // base64url, no padding.
        const string PubX = "mo7PYGI7r7hz525t2BWqwo4w_CGosN51slTwc-Nx7IM";
        const string PubY = "A4hxM4hb2M-FOloIX0QTGi9-8dP2W-6KwpDw88ouV4I";

        static byte[] B64u(string s)
        {
            s = s.Trim().Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "="; // make padding consistent before decoding
            return Convert.FromBase64String(s);
        }

        public static bool Verify(string script, out string why)
        {
            why = string.Empty;
            string sig = script + ".sig";
            if (!File.Exists(sig))
            {
                // A script with no signature is refused.
                why = "нет файла подписи";
                return false;
            }
            try
            {
                byte[] data = File.ReadAllBytes(script);
                byte[] s = B64u(File.ReadAllText(sig));
                // A P-256 signature here is r and s concatenated, each 32 bytes; any other length
                // is refused before verification.
                if (s.Length != 64) { why = "подпись не читается"; return false; }
                byte[] x = B64u(PubX), y = B64u(PubY);

                // Prefer CNG via CngKey.Import; fall back to ECDsa.Create() only if CNG fails.
                bool ok;
                try
                {
                    byte[] blob = new byte[8 + 32 + 32];
                    blob[0] = 0x45; blob[1] = 0x43; blob[2] = 0x53; blob[3] = 0x31; // BCRYPT_ECDSA_PUBLIC_P256_MAGIC
                    // Key length field, the size in bytes of each coordinate. It is little-endian,
                    // so bytes 5 to 7 stay 0.
                    blob[4] = 32;
                    System.Buffer.BlockCopy(x, 0, blob, 8, 32);
                    System.Buffer.BlockCopy(y, 0, blob, 40, 32);
                    // X is placed at offset 8 and Y at 40, right after the 8-byte header.
                    using (var k = System.Security.Cryptography.CngKey.Import(blob,
                        System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob))
                    using (var ecdsa = new System.Security.Cryptography.ECDsaCng(k))
                    {
                        ecdsa.HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256;
                        ok = ecdsa.VerifyData(data, s);
                    }
                }
                catch (Exception)
                {
                    using (var ecdsa = System.Security.Cryptography.ECDsa.Create(new System.Security.Cryptography.ECParameters
                    {
                        Curve = System.Security.Cryptography.ECCurve.CreateFromValue("1.2.840.10045.3.1.7"),
                        Q = new System.Security.Cryptography.ECPoint { X = x, Y = y }
                    }))
                    {
                        ok = ecdsa.VerifyData(data, s, System.Security.Cryptography.HashAlgorithmName.SHA256);
                    }
                }
                if (ok) return true;
                why = "подпись не совпала — файл изменён";
                return false;
            }
            catch (Exception e) { why = e.GetType().Name + ": " + e.Message; return false; }
        }
    }

    // A current-user Undefined PSExecutionPolicyPreference must not hide a machine
    // Unrestricted/RemoteSigned policy: the resolver treats Undefined as meaning
    // "inspect the next policy source".
    internal static class SessionPolicy
    {
        internal static bool IsUndefined(string value)
        {
            // Empty and null count as unset, like an explicit Undefined.
            return string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "Undefined", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool UseLocalScriptPolicy(string process, string user, string machine)
        {
            // The file-scoped policy is used only when every source is unset, so a set policy at
            // any level is never overridden.
            return IsUndefined(process) && IsUndefined(user) && IsUndefined(machine);
        }

        internal static bool UseLocalScriptPolicy()
        {
            try
            {
                using (var userKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell"))
                using (var machineKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell"))
                    return UseLocalScriptPolicy(Environment.GetEnvironmentVariable("PSExecutionPolicyPreference"),
                        userKey == null ? null : userKey.GetValue("ExecutionPolicy") as string,
                        machineKey == null ? null : machineKey.GetValue("ExecutionPolicy") as string);
            }
            catch { return false; }
        }
    }
}
