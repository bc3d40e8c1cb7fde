/*
 * Logging and event reporting for the setup program. Lines get a UTC timestamp and a severity, and
 * are kept in an in-memory buffer; after init they also go to a log file, filtered against a
 * current level. perr reports a named event by posting a JSON summary to a reporting endpoint,
 * optionally with the in-memory log attached. The summary is built from conf values and a cached
 * system-info object covering the OS version, CPU architecture and newest registered .NET
 * Framework version. Each perr call also records its id and time under a lock, and
 * progress_monitor polls these on a background task to detect stalls. get_install_log_eof returns
 * the tail of the first install log it finds.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.IO;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace fenrivo
{
    public static class log
    {
        /// <summary>
        /// Created once by init. While it is null, lines still reach mem_log but not the file, and
        /// write treats null as "not yet initialized".
        /// </summary>
        static TextWriterTraceListener logger = null;

        /// <summary>
        /// Lower numbers are more severe. write drops any message whose value is greater than the
        /// current level, so ALLWAYS, at 0, passes every named level.
        /// </summary>
        public enum severity
        {
            ALLWAYS = 0,
            EMERGENCY = 1,
            ALERT = 2,
            CRITICAL = 3,
            ERROR = 4,
            WARNING = 5,
            NOTICE = 6,
            INFO = 7,
            DEBUG = 8
        }
        /// <summary>
        /// DEBUG is the highest value, so after init every severity passes until set_level narrows
        /// the level.
        /// </summary>
        const severity default_level = severity.DEBUG;
        static severity level;

        static void logger_write(string str)
        {
            mem_log.Append(str);
            if (logger == null)
                return;
            logger.Write(str);
        }

        /// <summary>
        /// Every line is kept in mem_log first, even before init, so perr can upload the whole
        /// history when send_mem_log is set.
        /// </summary>
        static void logger_writeline(string str)
        {
            mem_log.AppendLine(str);
            if (logger == null)
                return;
            logger.WriteLine(str);
        }

        static StringBuilder mem_log = new StringBuilder();
        /// <summary>
        /// Filled only by write_debug; its contents are never written to the file.
        /// </summary>
        static StringBuilder debug_mem_log = new StringBuilder();

    /// <summary>
    /// Runs only once, because the logger null check makes later calls no-ops. write calls it
    /// lazily, so the first log line of any kind opens the file.
    /// </summary>
    public static void init()
        {
            if (logger != null)
                return;
            // The listener created below is written to directly, not through Trace, so clearing
            // Trace.Listeners does not affect this log.
            Trace.Listeners.Clear();
            level = default_level;
            // The directory is conf.log_dir, else conf.env_temp. If the chosen directory does not
            // exist, or both are null (Directory.Exists(null) is false), the current directory is
            // used.
            string log_dir = conf.log_dir ?? conf.env_temp;
            if (!Directory.Exists(log_dir))
                log_dir = Directory.GetCurrentDirectory();
            string logger_file = Path.GetFullPath(Path.Combine(log_dir, "fenrivo.log"));
            try
            {
                logger = new TextWriterTraceListener(logger_file, "fenrivo_logger");
            }
            catch (ArgumentNullException)
            {
                // The bad path is echoed to the console and the exception rethrown. logger stays
                // null, so the next write tries init again.
                Console.WriteLine("invalid log path '{0}'", logger_file);
                throw;
            }

            logger_writeline("Normetia setup logger pid " + Process.GetCurrentProcess().Id);
            string build_date;
            string conf_ver;
            // Without a configured build date, the date is rebuilt from the entry assembly
            // version. Its build field counts days and its revision counts two-second units from
            // the base date in the code; for example, build 100 and revision 1800 give 100 days
            // plus 3600 seconds.
            if (String.IsNullOrEmpty(conf.build_date))
            {
                Version ver = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
                conf_ver = ver.ToString();
                DateTime st = new DateTime(2000, 1, 1).Add(new TimeSpan(
                    TimeSpan.TicksPerDay * ver.Build + // days since 1 January 2000
                    TimeSpan.TicksPerSecond * 2 * // seconds since midnight, (multiply by 2 to get original)
                    ver.Revision
                ));
                build_date = st.ToString("d-MMM-yyyy HH:mm:ss");
            }
            else
            {
                conf_ver = conf.version.ToString();
                build_date = conf.build_date;
            }
            logger_writeline("version: " + conf_ver);
            logger_writeline("normetia_version: " + conf.normetia_version);
            logger_writeline("os_version: " + Environment.OSVersion);
            logger_writeline("build_date: " + build_date);
            logger_writeline("process: " + Process.GetCurrentProcess().Id + (util.is_user_admin() ? " (admin)" : "") + (util.is_elevated_proc() ? " (elevated)" : ""));
            // logger is already set at this point, so this write does not re-enter init.
            write(severity.ALLWAYS, "logger file initialized: " + logger_file);
        }

        /// <summary>
        /// Bypasses the level filter and the file, and always tags the line NOTICE in the separate
        /// debug buffer.
        /// </summary>
        public static void write_debug(string message)
        {
            var now = DateTime.Now.ToUniversalTime();
            var ts = now.ToString("yyyy.MM.dd HH:mm:ss.fff");
            debug_mem_log.AppendLine(ts + " win/setup NOTICE " + message);
        }

        /// <summary>
        /// Example: after set_level("WARNING") the level is 5, so notice (6) returns early, while
        /// err (4) writes "&lt;utc ts&gt; win/setup ERROR &lt;message&gt;".
        /// </summary>
        public static void write(severity severity, string message)
        {
            if (logger == null)
                init();
            if (severity > level)
                return;
            var now = DateTime.Now.ToUniversalTime();
            var ts = now.ToString("yyyy.MM.dd HH:mm:ss.fff");
            logger_writeline(ts + " win/setup " + severity + " " + message);
            // Flushed after each line so the file on disk stays current.
            logger.Flush();
        }

        public static void err(string message)
        {
            write(log.severity.ERROR, message);
        }

        public static void warn(string message)
        {
            write(log.severity.WARNING, message);
        }

        public static void notice(string message)
        {
            write(log.severity.NOTICE, message);
        }

        public static void info(string message)
        {
            write(log.severity.INFO, message);
        }

        public static void debug(string message)
        {
            write(log.severity.DEBUG, message);
        }

        /// <summary>
        /// Enum.Parse here is case-sensitive, so "INFO" works but "info" does not. A bad name
        /// leaves the level unchanged and logs the failure at ALLWAYS. If init has not run yet, the
        /// write below runs it, and init resets the level to DEBUG; call init first for the parsed
        /// level to stick.
        /// </summary>
        internal static void set_level(string _level)
        {
            try
            {
                level = (severity) Enum.Parse(typeof(severity), _level);
                write(severity.ALLWAYS, "set logger severity to '" + _level + "'");
            }
            catch (ArgumentException)
            {
                write(severity.ALLWAYS, "failed to set logger severity to '" + _level + "'");
            }
        }

        /// <summary>
        /// Guards last_perr and last_perr_ts. perr writes them on the caller's thread and the
        /// progress_monitor task reads them.
        /// </summary>
        static readonly object last_perr_lock = new object();

        /// <summary>
        /// Starts a task that wakes every interval milliseconds and measures the time since the
        /// last recorded perr. If that time is under interval, count resets to 0. Otherwise count
        /// grows and cb receives (count, last perr id, elapsed milliseconds). The loop ends only
        /// when cb returns true. Example: with interval 1000 and no perr, successive calls get
        /// count 1, 2, 3 and roughly 1000, 2000 and 3000 ms.
        /// </summary>
        public static void progress_monitor(int interval, Func<int, string, int, bool> cb)
        {
            Task.Factory.StartNew(() =>
            {
                int count = 0;
                while (true)
                {
                    Thread.Sleep(interval);
                    string perr;
                    DateTime ts;
                    lock (last_perr_lock)
                    {
                        perr = last_perr;
                        ts = last_perr_ts;
                    }
                    var time_diff = DateTime.Now.ToUniversalTime().Subtract(ts);
                    if (time_diff.TotalMilliseconds < interval)
                    {
                        count = 0;
                    }
                    else
                    {
                        count++;
                        if (cb(count, perr, Convert.ToInt32(time_diff.TotalMilliseconds)))
                            break;
                    }
                }
            });
        }

        static string last_perr;
        /// <summary>
        /// Set at type initialization, so the monitor measures silence from then until the first
        /// perr.
        /// </summary>
        static DateTime last_perr_ts = DateTime.Now.ToUniversalTime();

        /// <summary>
        /// The endpoint host is built from conf.normetia_domain.
        /// </summary>
        static string perr_path()
        {
            return "https://perr." + conf.normetia_domain + "/client_cgi/perr";
        }

        /// <summary>
        /// Sends id as "&lt;vpn.svc|browser.svc&gt;.install_mini_&lt;id&gt;" in the query string,
        /// with the app id, optional tracking fields and the version. The form body carries an
        /// "info" JSON object, an optional "bt" and an optional "filehead". sync chooses a blocking
        /// upload over an asynchronous one.
        /// </summary>
        public static void perr(string id, string info = "", string bt = null,
            string filehead = null, bool sync = false, bool send_mem_log = false)
        {
            try
            {
                var nc = new NameValueCollection();
                var json_msg = new JObject();

                // "no_progress" does not update the record, so a stall report sent from a
                // progress_monitor callback cannot reset the stall timer it is reporting.
                if (id != "no_progress")
                {
                    lock (last_perr_lock)
                    {
                        last_perr = id;
                        last_perr_ts = DateTime.Now.ToUniversalTime();
                    }
                }

                string exp = (conf.is_browser_install ? "browser.svc" : "vpn.svc") + ".install_mini_" + id;
                string query = "?";
                // conf.force_appid, when set, replaces the default app id.
                string app_id = conf.force_appid ?? "win_normetia.org";

                query += "id=" + exp + "&app_id=" + app_id;

                if (conf.track_download_id != null)
                    query += "&track_download_id=" + conf.track_download_id;
                if (conf.browser != null)
                    query += "&browser=" + conf.browser;
                if (conf.campaign != null)
                    query += "&campaign=" + conf.campaign;
                query += "&ver=" + conf.normetia_version;

                json_msg.Add("build_version", new JValue(conf.version.ToString()));
                // The system info is gathered on the first perr and reused on later ones.
                json_msg.Add("system_info", get_system_info());
                json_msg.Add("silent", new JValue(conf.silent));
                if (!String.IsNullOrEmpty(info))
                    json_msg.Add("info", new JValue(info));
                if (conf.browser != null)
                {
                    var prop = new JProperty("browser", new JValue(conf.browser));
                    json_msg.Add("browser", new JObject(prop));
                }
                if (conf.has_ext != null)
                    json_msg.Add("ext", new JValue(conf.has_ext));
                if (conf.has_svc != null)
                    json_msg.Add("svc", new JValue(conf.has_svc));
                if (conf.country != null)
                    json_msg.Add("country", new JValue(conf.country));
                if (conf.page_url != null)
                    json_msg.Add("page_url", new JValue(conf.page_url));
                if (conf.exe_name != null)
                    json_msg.Add("exe", new JValue(conf.exe_name));
                if (conf.px != null)
                    json_msg.Add("px", new JValue(conf.px));

                var url = new Uri(perr_path() + query);
                notice(url.ToString());

                nc.Add("info", json_msg.ToString(Formatting.None));
                if (bt != null)
                    nc.Add("bt", bt);
                // filehead carries the in-memory log, the caller's filehead, or both joined by a
                // blank line, with the log first.
                if (send_mem_log || filehead != null)
                    nc.Add("filehead", ((send_mem_log ? mem_log.ToString() : "") + (filehead != null ? (send_mem_log ? "\n\n" : "") + filehead : "")));
                using (var wc = new WebClient())
                {
                    // When the page URL is known, it is also sent as the Referer header.
                    if (conf.page_url != null)
                    {
                        wc.Headers.Add("Referer", conf.page_url);
                    }
                    

                    try
                    {
                        if (sync)
                            wc.UploadValues(url, nc);
                        else
                            wc.UploadValuesAsync(url, nc);
                    }
                    catch (WebException ex)
                    {
                        // A synchronous send failure is logged here rather than thrown.
                        err("Failed perr send " + ex.Status + ": " + ex.Message);
                    }
                }
            }
            catch
            {
                // Any other failure propagates, except when reporting "unhandled_exception"; there
                // it is swallowed so the error path raises no second exception.
                if (id != "unhandled_exception")
                    throw;
            }
        }

#pragma warning disable 3001
#pragma warning disable 3003
        /// <summary>
        /// These overloads forward to the full perr with no backtrace and no filehead.
        /// </summary>
        public static void perr(string id, string info, bool sync, bool send_mem_log)
        {
            perr(id, info, null, null, sync, send_mem_log);
        }

        public static void perr(string id, bool sync, bool send_mem_log)
        {
            perr(id, "", null, null, sync, send_mem_log);
        }

        public static void perr(string id, bool sync)
        {
            perr(id, "", null, null, sync);
        }
#pragma warning restore 3001
#pragma warning restore 3003

        /// <summary>
        /// Returns the last offset bytes of the first install log found (4096 bytes when offset is
        /// 0), or null if none exists. Search order: fenrivo.log in env_temp when conf.monitor is
        /// set, else install.log under program files; then local app data; then install.log in
        /// env_temp; then the current directory.
        /// </summary>
        public static string get_install_log_eof(int offset)
        {
            if (offset == 0)
                offset = 4096;
            string res = null;
            string install_log = null;
            if (conf.monitor != null && conf.env_temp != null)
                install_log = Path.Combine(conf.env_temp, "fenrivo.log");
            else if (conf.env_program_files != null)
                install_log = Path.Combine(conf.env_program_files, "normetia\\log\\install.log");
            if (!File.Exists(install_log) && conf.env_local_app_data != null)
                install_log = Path.Combine(conf.env_local_app_data, "normetia\\local\\log\\install.log");
            if (!File.Exists(install_log) && conf.env_temp != null)
                install_log = Path.Combine(conf.env_temp, "install.log");
            if (!File.Exists(install_log))
                install_log = Path.Combine(Directory.GetCurrentDirectory(), "install.log");
            if (!File.Exists(install_log))
                return res;
            // FileShare.ReadWrite allows reading while another handle still has the log open for
            // writing.
            using (var fs = new FileStream(install_log,
                      FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var sr = new StreamReader(fs))
                {
                    // Example: for a 10000-byte file and offset 4096, reading starts at byte 5904.
                    // Files no longer than offset are read whole.
                    if (sr.BaseStream.Length > offset)
                        sr.BaseStream.Seek(-offset, SeekOrigin.End);
                    res = sr.ReadToEnd();
                    // Text up to the first newline is dropped because the seek may land mid-line;
                    // this also drops the first line of a file read whole. With no newline, all
                    // the text is returned.
                    var idx = res.IndexOf('\n');
                    if (idx != -1)
                        res = res.Substring(idx + 1);
                }
            }
            return res;
        }

        /// <summary>
        /// Maps major.minor, split by VER_NT_SERVER, to a product name. For example, 6.1 gives
        /// "Windows 7" on a workstation and "Windows Server 2008 R2" on a server. Unlisted pairs
        /// give "Unknown System Version major.minor".
        /// </summary>
        static string os_ver_str(winapi.OSVERSIONINFOEX ver_info)
        {
            if (ver_info.MajorVersion == 10 && ver_info.MinorVersion == 0)
            {
                if (ver_info.ProductType == winapi.VER_NT_SERVER)
                    return "Windows Server 2016";
                return "Windows 10";
            }
            if (ver_info.MajorVersion == 6 && ver_info.MinorVersion == 3)
            {
                if (ver_info.ProductType == winapi.VER_NT_SERVER)
                    return "Windows Server 2012 R2";
                return "Windows 8.1";
            }
            if (ver_info.MajorVersion == 6 && ver_info.MinorVersion == 2)
            {
                if (ver_info.ProductType == winapi.VER_NT_SERVER)
                    return "Windows Server 2012";
                return "Windows 8";
            }
            if (ver_info.MajorVersion == 6 && ver_info.MinorVersion == 1)
            {
                if (ver_info.ProductType == winapi.VER_NT_SERVER)
                    return "Windows Server 2008 R2";
                return "Windows 7";
            }
            if (ver_info.MajorVersion == 6 && ver_info.MinorVersion == 0)
            {
                if (ver_info.ProductType == winapi.VER_NT_SERVER)
                    return "Windows Server 2008";
                return "Windows Vista";
            }
            if (ver_info.MajorVersion == 5 && ver_info.MinorVersion == 2)
            {
                if (ver_info.ProductType == winapi.VER_NT_SERVER)
                    return "Windows Server 2003";
                return "Windows XP Professional x64 Edition";
            }
            if (ver_info.MajorVersion == 5 && ver_info.MinorVersion == 1)
                return "Windows XP";
            if (ver_info.MajorVersion == 5 && ver_info.MinorVersion == 0)
                return "Windows 2000";
            return "Unknown System Version " +
                string.Format("{0}.{1}", ver_info.MajorVersion, ver_info.MinorVersion);
        }

        /// <summary>
        /// Builds the "os" entry of the system info: the product name plus the raw version and
        /// service pack fields.
        /// </summary>
        static JObject os2json(winapi.OSVERSIONINFOEX ver_info)
        {
            return
                new JObject {
                    { "version_str", new JValue(os_ver_str(ver_info)) },
                    { "version_major", new JValue(ver_info.MajorVersion) },
                    { "version_minor", new JValue(ver_info.MinorVersion) },
                    { "version_build", new JValue(ver_info.BuildNumber) },
                    { "sp_str", new JValue(ver_info.CSDVersion) },
                    { "sp_major", new JValue(ver_info.ServicePackMajor) },
                    { "sp_minor", new JValue(ver_info.ServicePackMinor) } };
        }

        /// <summary>
        /// Architecture codes not listed map to "unknown".
        /// </summary>
        static string cpu_str(ushort cpu_arch)
        {
            switch (cpu_arch)
            {
            case winapi.PROCESSOR_ARCHITECTURE_INTEL: return "x86";
            case winapi.PROCESSOR_ARCHITECTURE_ARM: return "arm";
            case winapi.PROCESSOR_ARCHITECTURE_IA64: return "ia64";
            case winapi.PROCESSOR_ARCHITECTURE_AMD64: return "x86_64";
            case winapi.PROCESSOR_ARCHITECTURE_ARM64: return "arm64";
            default: return "unknown";
            }
        }

        static JObject cpu2json(winapi.SYSTEM_INFO sys_info)
        {
            return
                new JObject {
                    { "arch", new JValue(cpu_str(sys_info.wProcessorArchitecture)) },
                    { "level", new JValue(sys_info.wProcessorLevel) },
                    { "rev", new JValue(sys_info.wProcessorRevision) } };
        }

        static JObject cached_system_info = null;



        public struct runtime_version
        {
            public int major;
            public int minor;
            public int build;
            public int rev;
        }

        /// <summary>
        /// Compares major, minor, build and revision in that order and returns true only when ver1
        /// is strictly newer; equal versions give false. Example: 4.7.3 against 4.7.2 is decided at
        /// build.
        /// </summary>
        public static bool runtime_latest_than(runtime_version ver1, runtime_version ver2)
        {
            if (ver1.major > ver2.major)
                return true;
            if (ver1.major == ver2.major && ver1.minor > ver2.minor)
                return true;
            if (ver1.major == ver2.major && ver1.minor == ver2.minor && ver1.build > ver2.build)
                return true;
            if (ver1.major == ver2.major && ver1.minor == ver2.minor && ver1.build == ver2.build && ver1.rev > ver2.rev)
                return true;
            return false;
        }

        /// <summary>
        /// cached_last_runtime_str serves as the "already computed" flag, since the struct always
        /// holds a value.
        /// </summary>
        static runtime_version cached_last_runtime_ver;
        static string cached_last_runtime_str;

        /// <summary>
        /// Scans the strings from reg.GetVersionFromRegistry once and keeps the newest. Each needs
        /// at least two dot-separated integers, so empty strings are skipped. Missing build or
        /// revision parts stay 0, parts past the fourth are ignored, and any unparsable part skips
        /// the entry. Example: "4.8.04084" becomes 4.8.4084.0. With no valid entry the result is
        /// 0.0.0.0.
        /// </summary>
        public static runtime_version latest_runtime()
        {
            if (cached_last_runtime_str != null)
                return cached_last_runtime_ver;
            var vers = reg.GetVersionFromRegistry();
            cached_last_runtime_ver.major = 0;
            cached_last_runtime_ver.minor = 0;
            cached_last_runtime_ver.build = 0;
            cached_last_runtime_ver.rev = 0;
            foreach (var v in vers)
            {
                var parts = v.Split('.');
                if (parts.Length >= 2)
                {
                    var new_ver = new runtime_version { major=0, minor=0, build=0, rev=0 };
                    if (int.TryParse(parts[0], out new_ver.major) &&
                        int.TryParse(parts[1], out new_ver.minor) && (parts.Length <= 2 ||
                        (int.TryParse(parts[2], out new_ver.build) && (parts.Length <= 3 ||
                        int.TryParse(parts[3], out new_ver.rev)))))
                    {
                        if (runtime_latest_than(new_ver, cached_last_runtime_ver))
                        {
                            cached_last_runtime_ver.major = new_ver.major;
                            cached_last_runtime_ver.minor = new_ver.minor;
                            cached_last_runtime_ver.build = new_ver.build;
                            cached_last_runtime_ver.rev = new_ver.rev;
                        }
                    }
                }
            }
            cached_last_runtime_str =
                string.Format("{0}.", cached_last_runtime_ver.major) +
                string.Format("{0}.", cached_last_runtime_ver.minor) +
                string.Format("{0}.", cached_last_runtime_ver.build) +
                string.Format("{0}", cached_last_runtime_ver.rev);
            return cached_last_runtime_ver;
        }

        /// <summary>
        /// Calls latest_runtime to fill the cache, then returns the dotted form, such as
        /// "4.8.4084.0".
        /// </summary>
        public static string runtime_ver()
        {
            latest_runtime();
            return cached_last_runtime_str;
        }

        /// <summary>
        /// Built once and cached. The "os" entry is added only when RtlGetVersion returns 0, so it
        /// can be missing. GetNativeSystemInfo reports the machine's architecture even to a 32-bit
        /// process on 64-bit Windows.
        /// </summary>
        static JObject get_system_info()
        {
            if (cached_system_info != null)
                return cached_system_info;
            cached_system_info = new JObject();
            winapi.OSVERSIONINFOEX ver_info = new winapi.OSVERSIONINFOEX();
            // The size field must be set before RtlGetVersion fills the structure.
            ver_info.OSVersionInfoSize =
                Marshal.SizeOf(typeof(winapi.OSVERSIONINFOEX));
            if (winapi.RtlGetVersion(ref ver_info) == 0)
                cached_system_info.Add("os", os2json(ver_info));
            winapi.SYSTEM_INFO sys_info = new winapi.SYSTEM_INFO();
            winapi.GetNativeSystemInfo(ref sys_info);
            cached_system_info.Add("cpu", cpu2json(sys_info));
            cached_system_info.Add("runtime_ver", runtime_ver());
            return cached_system_info;
        }

    }
}
