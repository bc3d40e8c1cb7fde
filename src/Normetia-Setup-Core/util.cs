/*
 * General-purpose helpers for a Windows setup program. They cover version comparison,
 * POSIX-shell-style splitting and quoting of command lines, HTTP fetches with retry, launching
 * child processes with timeouts, privilege checks and self-elevation, crash dumps, UI-thread
 * timers and a sweep that refreshes notification-area icons. The argument splitter keeps its
 * position in a small cursor struct that it passes by reference between its reader routines.
 * Timers post their callbacks back to the synchronization context that was current when the timer
 * was created.
 */
namespace fenrivo {
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Windows;
using Newtonsoft.Json.Linq;
using System.Security.Principal;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Timers;
using Microsoft.Win32;

internal static class util {

public class WebDownload : WebClient {
    /// <summary>
    /// Defaults to 100000 ms, which is 100 seconds, because WebRequest.Timeout is measured in
    /// milliseconds.
    /// </summary>
    public WebDownload() : this(100000)
    {
    }
    public WebDownload(int timeout) {
        this.Timeout = timeout;
    }
    public int Timeout { get; set; }
    /// <summary>
    /// WebClient builds a fresh request for each download, so the timeout is applied here to every
    /// request rather than once.
    /// </summary>
    protected override WebRequest GetWebRequest(Uri address) {
        var result = base.GetWebRequest(address);
        if (result != null)
            result.Timeout = this.Timeout;
        return result;
    }
}

public static bool is_64bit_process = IntPtr.Size == 8;
/// <summary>
/// Must stay below is_64bit_process, because static initializers run in text order. A 64-bit
/// process implies a 64-bit OS; otherwise a 32-bit process running under WOW64 does too.
/// </summary>
public static bool is_64bit_os = is_64bit_process || check_is_wow64();

public static int version_cmp(string v1, string v2)
{
    // Null sorts before any string and two nulls are equal: (null, "1") gives 0 - 1 = -1.
    if (v1 == null || v2 == null)
        return Convert.ToInt32(v1 != null) - Convert.ToInt32(v2 != null);
    var a1 = v1.Split(new[] { '.' });
    var a2 = v2.Split(new[] { '.' });
    // Compares numeric components, so "1.10" vs "1.9" yields 10 - 9 = 1. A non-numeric component
    // makes int.Parse throw.
    for (var i = 0; i < a1.Length && i < a2.Length; i++)
    {
        var c1 = int.Parse(a1[i]);
        var c2 = int.Parse(a2[i]);
        if (c1 != c2)
            return c1 - c2;
    }
    // When one string is a prefix of the other, the longer one is greater: "1.2" vs "1.2.0" gives
    // 2 - 3 = -1.
    return a1.Length - a2.Length;
}

private static bool check_is_wow64()
{
    // IsWow64Process is only called on Windows 5.1 or newer; older systems are reported as not
    // WOW64.
    if ((Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1)
        || Environment.OSVersion.Version.Major >= 6)
    {
        using (var p = Process.GetCurrentProcess())
        {
            bool result;
            if (!winapi.IsWow64Process(p.Handle, out result))
                return false;
            return result;
        }
    }
    return false;
}

public static int win32_argc_argv(string cmd_line, ref int argc, ref string[] argv)
{
    return 0;
}

/// <summary>
/// Splits a command line the way a POSIX shell would. For example, a "b c"\ d yields ["a", "b c
/// d"]. With keep_esc set, the quotes and backslashes are copied into the output instead of being
/// consumed.
/// </summary>
public static string[] shell_to_argv(string shell, bool keep_esc)
{
    var d = new char_buf_t(shell.Length);
    var s = new char_buf_t(shell);
    var argv = new List<string>();

    while (true) {
        d.pos = 0;
        // The unary operators on char_buf_t mean: !s is end of input, +s is the current char, and
        // s++ advances the cursor.
        for (; !!s && +s==' '; s++)
            ; // find 1st char

        if (!s)
            break; // done

        // Adjacent quoted and unquoted pieces join into one argument until an unquoted space, as
        // in a"b"c producing abc.
        do {
            switch (+s) {
            case '"': read_quoted(ref d, ref s, keep_esc: keep_esc); break;
            case '\'': read_quoted(ref d, ref s, '\'', '\0', "", keep_esc); break;
            default: read_atom(ref d, ref s, keep_esc: keep_esc); break;
            }
            // until ' ' or '\0'
        } while (!!s && +s!=' ');

        // d.pos is reset at the top of the loop and Clear resets len, so each argument is built
        // from the start of the same buffer. The buffer is sized to the input, which is enough
        // because every written char consumes at least one input char.
        argv.Add(""+d);
        d.Clear();
    }

    return argv.ToArray();
}

/// <summary>
/// Outside quotes specials is null, so a backslash is always dropped and the next char is taken
/// literally. A backslash followed by a newline is dropped entirely, acting as a line continuation.
/// </summary>
private static void read_atom(ref char_buf_t d, ref char_buf_t s,
    char esc='\\', string specials=null, bool keep_esc = false)
{
    if (+s==esc) {
        s++;
        if (!s)
            throw new IndexOutOfRangeException("unexpected end of string");
        // man 3 printf
        // \a \b \f \n \r \t \v
        if (keep_esc || specials != null && specials.IndexOf(+s) == -1)
        {
            d.Set(esc);
            d++;
        }

        if (keep_esc || +s!='\n')
        {
            d.Set(+s);
            d++;
        }

        s++;
    } else {
        d.Set(+s);
        d++;
        s++;
    }
}

/// <summary>
/// Single quotes pass '\0' as the escape char, so a backslash is an ordinary char inside them.
/// </summary>
private static void read_quoted(ref char_buf_t d, ref char_buf_t s,
    char quote='"', char esc='\\', string specials="$`\"\\\n",
    bool keep_esc=false)
{
    s++;

    if (keep_esc)
    {
        d.Set(quote);
        d++;
    }

    // \ can escape " ` \ $ \n
    while (+s!=quote) {
        if (!s)
            throw new IndexOutOfRangeException("unexpected end of string");
        read_atom(ref d, ref s, esc: esc, specials: specials,
            keep_esc: keep_esc);
    }

    s++;
    if (keep_esc)
    {
        d.Set(quote);
        d++;
    }
}

/// <summary>
/// A cursor over a char array. Operators return modified copies, so s++ reassigns the variable; the
/// array itself is shared between copies.
/// </summary>
private struct char_buf_t {
    public int len, max, pos;
    public char[] buf;

    public char_buf_t(int _len)
    {
        max = _len;
        len = pos = 0;
        buf = new char[max];
    }

    public char_buf_t(string s) {
        max  = s.Length;
        len  = max;
        pos  = 0;
        buf  = s.ToCharArray();
    }

    public char_buf_t Set(char ch)
    {
        buf[pos] = ch;
        return this;
    }

    public void Clear()
    {
        pos = len = 0;
    }

    public char this[int i]
    {
        get { return buf[i]; }
        set { buf[i] = value; }
    }

    public static
    char_buf_t operator ++(char_buf_t cb)
    {
        // When writing, advancing past the current end extends len. A read buffer starts with len
        // equal to max, so reading stops before len would grow.
        if (cb.len == cb.pos++)
            cb.len++;
        return cb;
    }

    // dereference
    public static char operator +(char_buf_t cb)
    {
        // An empty source has max 0, so it reads as '\0' and counts as already at its end.
        if (cb.max == 0)
            return '\0';
        return cb.buf[cb.pos];
    }

    // check if reached the end
    public static bool operator !(char_buf_t cb)
    {
        if (cb.max == 0)
            return true;
        return cb.pos == cb.len;
    }

    public override string ToString()
    {
        return new string(buf, 0, len);
    }
}

public static string escape_shell(string shell, bool force_escape) {
    // Null or empty input becomes "" so the argument survives being split again.
    return _escape_shell(shell, force_escape, escape_shell_cb, empty: "\"\"");
}

private static string escape_shell_cb(string shell, bool force_escape) {
    // Strings made only of letters, digits and _-./: pass unquoted. Anything else is double-quoted
    // with " $ \ ` backslash-escaped, so a b$ becomes "a b\$".
    if (!force_escape && shell.All(ch => char.IsLetterOrDigit(ch)
        || "_-./:".IndexOf(ch)!=-1))
    {
        return shell;
    }
    var s = new StringBuilder();
    s.Append('"');
    foreach (var ch in shell)
    {
        switch (ch) {
        case '"':
        case '$':
        case '\\':
        case '`':
            s.Append('\\');
            s.Append(ch);
            break;
        default :
            s.Append(ch);
            break;
        }
    }
    s.Append('"');
    return s.ToString();
}

private static string _escape_shell(string shell, bool force_escape,
    Func<string, bool, string> func, string empty)
{
    if (empty != null && (shell == null || shell == ""))
        return empty;
    return func(shell, force_escape);
}

// returns a properly escaped string from a given argv array
public static string argv_to_shell(string[] argv) {
    var s = new StringBuilder();
    foreach (var a in argv) {
        s.Append(escape_shell(a, false));
        s.Append(' ');
    }
    // TrimEnd only removes the separator after the last argument, because an escaped argument
    // never ends in whitespace.
    return s.ToString().TrimEnd();
}

private static bool trace_rect(IntPtr hwnd) {
    winapi.UpdateWindow(hwnd);

    winapi.RECT rect;
    if (!winapi.GetClientRect(hwnd, out rect))
    {
        log.info("Failed GetWindowRect");
        return false;
    }

    // Sweeps the client area on a 5-pixel grid. lParam packs y into the high word and x into the
    // low word, as WM_MOUSEMOVE expects.
    for (var x = 0; x < rect.right; x += 5)
    for (var y = 0; y < rect.bottom; y += 5)
    {
        winapi.SendMessage(hwnd, 0x0200 /* WM_MOUSEMOVE */, IntPtr.Zero,
            (IntPtr)((y<<16) + x));
    }

    return true;
}

private static bool find_window(ref IntPtr hwnd, string cls)
{
    // Searches the children of hwnd and replaces hwnd with the match. On failure hwnd becomes zero
    // and the caller's && chain stops.
    if ((hwnd = winapi.FindWindowEx(hwnd, IntPtr.Zero, cls, null))
        == IntPtr.Zero)
    {
        log.info("Failed FindWindowEx "+cls);
        return false;
    }
    return true;
}

public static void cleanup_tray_icons()
{
    var hwnd = IntPtr.Zero;
    // Descends from the taskbar to the notification-area toolbar and sweeps it with simulated
    // mouse moves.
    if (find_window(ref hwnd, "Shell_TrayWnd") &&
        find_window(ref hwnd, "TrayNotifyWnd") &&
        find_window(ref hwnd, "SysPager") &&
        find_window(ref hwnd, "ToolbarWindow32"))
    {
        trace_rect(hwnd);
    }

    // Reset to zero so the overflow popup is searched among top-level windows rather than under
    // the previous toolbar.
    hwnd = IntPtr.Zero;
    if (find_window(ref hwnd, "NotifyIconOverflowWindow") &&
        find_window(ref hwnd, "ToolbarWindow32"))
    {
        trace_rect(hwnd);
    }
}

public static Task<string> web_client_string_async(string url)
{
    return Task.Factory.StartNew(() =>
    {
        using (var w = new WebClient())
            return w.DownloadString(url);
    });
}

public static async Task<JObject> get_json_async(string url, bool retry)
{
    // Retry delays double and are capped at 5000 ms: 1000, 2000, 4000, 5000 and so on. Once at
    // least 20000 ms of delay has accumulated (after six failures), the next exception is
    // rethrown, so at most seven attempts are made.
    for (int t = 1000, total = 0; ; t = Math.Min(t * 2, 5000))
    {
        try {
            var j = await web_client_string_async(url);
            if (j != null)
                return JObject.Parse(j);
        } catch {
            if (total >= 20000)
                throw;
        }
        // Without retry, both a failure and a null response return null after the single attempt.
        if (!retry)
            return null;
        total += t;
        await sleep_async(t);
    }
}

public static Task<JObject> get_json_async(string url)
{
    return get_json_async(url, retry: true);
}

public static Task<int> run_process_async(string file, string[] args,
    bool wait_term, Process proc)
{
    return run_process_async(file, argv_to_shell(args), wait_term, proc);
}

/// <summary>
/// Passing an existing Process lets the caller preconfigure StartInfo; FileName and Arguments are
/// always overwritten.
/// </summary>
public static Task<int> run_process_async(string file, string args,
    bool wait_term, Process proc)
{
    return Task.Factory.StartNew(() => {
        var p = proc ?? new Process();
        p.StartInfo.FileName = file;
        p.StartInfo.Arguments = args;
        log.info("Proc starting "+file+" "+p.StartInfo.Arguments);
        p.Start();
        if (p.HasExited)
            return p.ExitCode;

        log.info("Proc started PID "+p.Id);
        // When not waiting, a process that is still running reports 0.
        if (!wait_term)
            return 0;

        // Waits 30 seconds, then up to 30 more minutes, before killing the process and waiting for
        // it to exit so that ExitCode is readable.
        p.WaitForExit(30*1000);
        if (!p.HasExited)
        {
            p.WaitForExit(30*60*1000);
            if (!p.HasExited)
            {
                log.err("Proc still running, killing");
                p.Kill();
                p.WaitForExit();
            }
        }
        log.info("Proc exited status "+p.ExitCode);
        return p.ExitCode;
    });
}

public static async Task<bool> sleep_async(int ms)
{
    // Blocks a thread-pool thread for ms milliseconds; the result is always true.
    await Task.Factory.StartNew(() =>
    {
        Thread.Sleep(ms);
    });
    return true;
}

public static long get_free_space()
{
    // Measures the drive that holds the Program Files directory.
    var drive = new DriveInfo(Path.GetPathRoot(getenv("ProgramFiles")));
    return drive.AvailableFreeSpace;
}

// check if we are running with admin privilege
public static bool is_user_admin()
{
    return new WindowsPrincipal(WindowsIdentity.GetCurrent())
        .IsInRole(WindowsBuiltInRole.Administrator);
}

// check if process owner is the administrators group
public static bool is_elevated_proc()
{
    var ident = WindowsIdentity.GetCurrent();
    return ident.Owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
}

public static Process[] get_procs(string proc)
{
    return Process.GetProcessesByName(proc);
}

public static bool is_elevation_required()
{
    if (is_elevated_proc())
        return false;

    // Elevation is needed only when the process is not elevated and the uninstall registry key can
    // be opened; the key is only probed and then disposed.
    using (var rk = reg.open_key(Registry.LocalMachine, reg.get_uninstall_path(),
        false))
    {
        if (rk == null)
            return false;
    }

    return true;
}

// restart self elevated, shutdown current instance
public static void elevate_self(Application app, string[] args)
{
    var psi = new ProcessStartInfo();
    var argv = Environment.GetCommandLineArgs();
    // By default, relaunches with this process's own arguments, minus the executable path.
    if (args == null)
        args = argv.Skip(1).ToArray();
    psi.UseShellExecute = true;
    psi.WorkingDirectory = Environment.CurrentDirectory;
    psi.FileName = argv[0];
    psi.Arguments = argv_to_shell(args);
    // The "runas" verb requests elevation and works only because UseShellExecute is true.
    psi.Verb = "runas";
    try {
        Process.Start(psi);
    } catch {
        conf.user_refuse_elevate = true;
        return;
    }
    app.Shutdown();
}

public static void create_mini_dump()
{
    try {
    // The dump is written to the current working directory with dump type 0; any exception is only
    // logged.
    using (var fs = new FileStream("fenrivo.dmp", FileMode.Create))
    using (var p = Process.GetCurrentProcess())
    {
        winapi.MiniDumpWriteDump(p.Handle, p.Id, fs.SafeFileHandle.DangerousGetHandle(), 0,
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
    }
    } catch {
        log.err("Failed creating mini dump");
    }
}

public static string getenv(string env) {
    return Environment.GetEnvironmentVariable(env);
}

public static object set_timer(Action cb, int timeout, bool reset)
{
    // Captures the caller's context so that cb runs on it. Elapsed fires on a pool thread and Send
    // blocks until cb finishes.
    var sync = SynchronizationContext.Current;
    var t = new System.Timers.Timer { AutoReset = reset, Interval = timeout };
    t.Elapsed += (s,e) => {
        sync.Send(c => cb(), null);
        // A one-shot timer disposes itself after its callback, so clear_timeout is needed only to
        // cancel it early.
        if (!reset)
            clear_timer(t);
    };
    t.Start();
    return t;
}

public static void clear_timer(object o)
{
    var t = (System.Timers.Timer)o;
    t.Stop();
    t.Dispose();
}

public static object set_interval(Action cb, int interval)
{
    return set_timer(cb, interval, true);
}

public static void clear_interval(object o)
{
    clear_timer(o);
}

public static object set_timeout(Action cb, int timeout)
{
    return set_timer(cb, timeout, false);
}

public static void clear_timeout(object o)
{
    clear_timer(o);
}

public static bool available_after(string version)
{
    // True when the running setup version is at least version. For example, setup "1.5" against
    // "1.4.9" gives 5 - 4 = 1.
    return version_cmp(conf.setup_version, version) >= 0;
}

}}
