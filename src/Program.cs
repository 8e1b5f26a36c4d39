/*
 * Relaunches itself elevated when needed, then runs an embedded PowerShell script and passes back
 * its exit code. Main joins the arguments into one line, and HasFlag, RemoveFlag and Quote all
 * work on that line. The mode is fixed once, from the flags and IsAdmin. In this order:
 * ExtractScript writes the script, the powershell.exe command line is assembled, and the launcher
 * waits for the child. Log and ExtractScript share the LocalAppData GpuMemTool folder, so the log
 * and the script sit side by side.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

// GpuMemTool 启动器（EXE 外壳）
// ------------------------------------------------------------------
// 非 CLI 且未提升时先以管理员身份重新启动自身；
// 否则把内嵌资源 GpuMemTool.ps1 释放到 %LocalAppData%\GpuMemTool，
// 再拉起 PowerShell 子进程执行该脚本并等待其退出。
// 参数约定：
//   -SelfTest   CLI 自检
//   -KillPid n  CLI 终止指定 GPU Compute 进程
//   -Elevated   内部标记，表示已在经提升的进程中运行
[assembly: AssemblyTitle("GPU 显存释放工具")]
[assembly: AssemblyVersion("1.1.0.0")]
[assembly: AssemblyFileVersion("1.1.0.0")]
[assembly: AssemblyProduct("GpuMemTool")]

internal static class Program
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);
    private const int ATTACH_PARENT_PROCESS = -1;

    [STAThread]
    private static int Main(string[] args)
    {
        // The joined line is both the input for all flag checks and the text forwarded to the
        // script, so quoting here decides what PowerShell finally sees.
        string argLine = JoinArgs(args);

        // Only these two switches select CLI mode; anything else, including no arguments, is
        // treated as GUI mode.
        bool isCli = HasFlag(argLine, "-SelfTest") || HasFlag(argLine, "-KillPid");
        bool flagged = HasFlag(argLine, "-Elevated");
        // Any failure while checking membership counts as non-admin, which leads to the runas
        // branch in GUI mode.
        bool isAdmin = IsAdmin();

        Log("---- start args=\"" + argLine + "\" isCli=" + isCli +
            " flagged=" + flagged + " admin=" + isAdmin);

        // 非 CLI 且尚未提升 -> 先请求管理员权限，然后立即退出。
        // 用 Start 发起，不等待新进程结束；请求失败或被取消时继续以当前权限运行。
        if (!isAdmin && !isCli && !flagged)
        {
            try
            {
                // Appending -Elevated and trimming means an empty argument line becomes just
                // "-Elevated".
                var psi = new ProcessStartInfo
                {
                    FileName = System.Windows.Forms.Application.ExecutablePath,
                    Arguments = (argLine + " -Elevated").Trim(),
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(psi);
                Log("elevation requested via runas, exiting launcher");
                // Exits right after a successful Start without waiting; the elevated copy receives
                // the same arguments plus -Elevated, so it does not ask again, and runs on its own.
                return 0;
            }
            catch (Exception ex)
            {
                // A cancelled UAC prompt surfaces here as an exception, so control falls through
                // to extraction without admin rights.
                Log("runas failed/cancelled: " + ex.Message);
            }
        }

        // CLI 模式下如果是无控制台 GUI 程序，尝试附加到父进程控制台以便输出。
        if (isCli)
        {
            // The return value is ignored; when the parent has no console, CLI output simply has
            // nowhere to go.
            try { AttachConsole(ATTACH_PARENT_PROCESS); } catch { }
        }

        try
        {
            string scriptPath = ExtractScript();
            Log("script extracted to " + scriptPath);

            // powershell.exe 完整路径，找不到再回退到 PATH
            string psExe = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                @"WindowsPowerShell\v1.0\powershell.exe");
            // A bare name is resolved through PATH when Process.Start runs with UseShellExecute
            // off.
            if (!File.Exists(psExe)) psExe = "powershell.exe";

            // 在脚本路径后追加 -Elevated，其余参数原样转发
            string forwarded = RemoveFlag(argLine, "-Elevated");
            // Example: args -KillPid 1234 give -NoProfile -ExecutionPolicy Bypass -File
            // "<LocalAppData>\GpuMemTool\GpuMemTool.ps1" -Elevated -KillPid 1234. The script gets
            // -Elevated on every launch path, even if runas failed.
            string psArgs =
                (isCli
                    ? "-NoProfile -ExecutionPolicy Bypass -File "
                    : "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File ") +
                Quote(scriptPath) + " -Elevated";
            if (forwarded.Length > 0) psArgs += " " + forwarded;

            Log("starting: " + psExe + " " + psArgs);

            var p = new ProcessStartInfo
            {
                FileName = psExe,
                Arguments = psArgs,
                UseShellExecute = false,
                CreateNoWindow = !isCli
            };
            // GUI 下捕获 stdout/stderr，崩溃时可以弹窗展示具体原因而不是空白
            if (!isCli)
            {
                p.RedirectStandardOutput = true;
                p.RedirectStandardError = true;
            }
            using (Process child = Process.Start(p))
            {
                string stdout = "", stderr = "";
                if (!isCli)
                {
                    // stderr is drained in the background while stdout is read here, so neither
                    // pipe can fill up and stall the child while the other is being read.
                    var stderrTask = child.StandardError.ReadToEndAsync();
                    stdout = child.StandardOutput.ReadToEnd();
                    stderr = stderrTask.Result;
                }
                // Called after both streams hit end-of-file, so the exit code is final when read.
                child.WaitForExit();
                int code = child.ExitCode;
                Log("child exited with code " + code +
                    (stderr.Length > 0 ? "  stderr=" + stderr.Trim() : "") +
                    (stdout.Length > 0 ? "  stdout=" + stdout.Trim() : ""));

                if (!isCli && code != 0)
                {
                    // GUI 子进程非正常退出时弹出提示，便于诊断
                    try
                    {
                        System.Windows.Forms.MessageBox.Show(
                            "程序启动失败（退出码 " + code + "）。\r\n\r\n" +
                            "诊断日志：%LOCALAPPDATA%\\GpuMemTool\\launcher.log" +
                            (stderr.Length > 0 ? "\r\n\r\n错误信息：\r\n" + stderr.Trim() : ""),
                            "GPU 显存释放工具",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Error);
                    }
                    catch { }
                }

                // The script's exit code becomes the launcher's exit code in both modes.
                return code;
            }
        }
        catch (Exception ex)
        {
            // Any exception from extraction or from starting PowerShell ends here. It is logged in
            // full, shown in a message box (even in CLI mode), and the launcher exits with 1.
            Log("FATAL: " + ex.ToString());
            try
            {
                System.Windows.Forms.MessageBox.Show(
                    "启动失败：\r\n" + ex.Message,
                    "GPU 显存释放工具",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            catch { }
            return 1;
        }
    }

    // ---------------- 诊断日志 ----------------
    // 写入 %LocalAppData%\GpuMemTool\launcher.log，任何环节失败都先记到这里
    private static void Log(string msg)
    {
        // Errors are swallowed so that logging can never abort a launch. The file is only appended
        // to, using local time with milliseconds and UTF-8 without a BOM.
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GpuMemTool");
            Directory.CreateDirectory(dir);
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg + "\r\n";
            File.AppendAllText(Path.Combine(dir, "launcher.log"), line, new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>从程序集内嵌资源释放 GpuMemTool.ps1。内容未变时不覆盖。</summary>
    private static string ExtractScript()
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GpuMemTool");
        Directory.CreateDirectory(root);
        string path = Path.Combine(root, "GpuMemTool.ps1");

        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream s = asm.GetManifestResourceStream("GpuMemTool.ps1"))
        {
            if (s == null) throw new Exception("内嵌脚本资源缺失（GpuMemTool.ps1）");
            // The buffer is sized from the stream length, and the loop repeats Read because a
            // single call may return fewer bytes than asked for.
            byte[] data = new byte[s.Length];
            int read = 0, offset = 0;
            while (offset < data.Length && (read = s.Read(data, offset, data.Length - offset)) > 0)
                offset += read;

            // same stays false when the file is missing or unreadable. A length mismatch, for
            // example 10 old bytes against 12 new ones, forces a rewrite without a byte loop.
            bool same = false;
            if (File.Exists(path))
            {
                try
                {
                    byte[] old = File.ReadAllBytes(path);
                    same = old.Length == data.Length;
                    if (same) for (int i = 0; i < data.Length; i++) if (old[i] != data[i]) { same = false; break; }
                }
                catch { same = false; }
            }
            if (!same) File.WriteAllBytes(path, data);
        }
        return path;
    }

    /// <summary>判断参数行中是否包含某个开关，例如 -SelfTest</summary>
    private static bool HasFlag(string argLine, string flag)
    {
        // Case-insensitive substring test over the whole line, not per argument, so "-selftest"
        // also matches.
        return argLine.IndexOf(flag, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>从参数行中移除指定开关。</summary>
    private static string RemoveFlag(string argLine, string flag)
    {
        if (argLine.Length == 0) return argLine;
        // 使用大小写不敏感匹配，把开关及其前后空白一起吃掉
        string pattern = @"(^|\s)" + System.Text.RegularExpressions.Regex.Escape(flag) + @"(\s|$)";
        string result = System.Text.RegularExpressions.Regex.Replace(argLine, pattern, " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return result.Trim();
    }

    private static bool IsAdmin()
    {
        try
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal wp = new WindowsPrincipal(id);
                // Under UAC, a non-elevated admin session has a filtered token, so this returns
                // false until the runas copy runs.
                return wp.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
        catch { return false; }
    }

    /// <summary>给参数加引号，用于拼装 PowerShell 命令行。</summary>
    private static string Quote(string s)
    {
        // Only embedded double quotes are escaped, with a backslash; for example a"b becomes
        // "a\"b".
        return "\"" + s.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// 还原命令行参数行（简化版：对空参数或含空白的参数自动加引号）。
    /// </summary>
    private static string JoinArgs(string[] args)
    {
        StringBuilder sb = new StringBuilder();
        foreach (string a in args)
        {
            if (sb.Length > 0) sb.Append(' ');
            // Empty arguments and arguments containing spaces or tabs are quoted. Example:
            // -KillPid, an empty string and a b join to -KillPid "" "a b".
            if (a.Length == 0 || a.IndexOf(' ') >= 0 || a.IndexOf('\t') >= 0)
                sb.Append(Quote(a));
            else
                sb.Append(a);
        }
        return sb.ToString();
    }
}
