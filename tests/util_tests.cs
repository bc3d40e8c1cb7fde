/*
 * Tests util's helpers: shell quoting in both directions, version comparison, fetching JSON with
 * and without retry, download timeouts, running processes, timers, finding processes and measuring
 * free space. The HTTP tests use a local HttpListener that answers a fixed list of requests. The
 * process test runs /bin/sh, so it needs a Unix host. The class is in the "setup" collection
 * because some tests swap conf values and environment variables and restore them in finally
 * blocks.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace fenrivo.tests
{
    [Collection("setup")]
    public class util_tests
    {
        [Fact]
        public void shell_to_argv_reads_quotes_and_escapes()
        {
            // Traced from left to right: the double quotes group "a b", and a backslash escapes
            // the space in c\ d. Inside double quotes, \$ becomes $ while \g stays as it is.
            // Single quotes keep the backslash in h\i. A backslash before a newline joins j and k.
            // "" gives an empty argument, and \" outside quotes gives a plain quote.
            Assert.Equal(new[] { "a b", "c d", "e$f\\g", "h\\i", "jk", "", "l\"m" },
                util.shell_to_argv("\"a b\" c\\ d \"e\\$f\\g\" 'h\\i' \"j\\\nk\" \"\" l\\\"m", false));
            // With true, quotes and escapes are kept exactly as written. The text is only split on
            // whitespace, and repeated or edge spaces add no empty arguments.
            Assert.Equal(new[] { "\"a b\"", "c\\ d" }, util.shell_to_argv("  \"a b\"  c\\ d ", true));
            Assert.Empty(util.shell_to_argv("", false));
            // An unclosed quote or a trailing backslash runs past the end of the text and throws
            // IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => util.shell_to_argv("a \"b c", false));
            Assert.Throws<IndexOutOfRangeException>(() => util.shell_to_argv("a\\", false));
        }

        [Fact]
        public void argv_to_shell_escapes_what_shell_to_argv_reads_back()
        {
            var argv = new[] { "plain-1.0/x:y", "two words", "", "q\"$`\\" };
            var shell = util.argv_to_shell(argv);
            // Letters, digits and - . / : stay bare. A space or an empty string forces quotes, and
            // inside the quotes ", $, ` and \ each get a backslash. Reading the result back must
            // give the original argv.
            Assert.Equal("plain-1.0/x:y \"two words\" \"\" \"q\\\"\\$\\`\\\\\"", shell);
            Assert.Equal(argv, util.shell_to_argv(shell, false));
            // A true second argument quotes even plain text, and null becomes an empty quoted
            // pair.
            Assert.Equal("\"plain\"", util.escape_shell("plain", true));
            Assert.Equal("\"\"", util.escape_shell(null, false));
        }

        [Fact]
        public void version_cmp_compares_numeric_parts()
        {
            // Parts compare as numbers, so 10 beats 9. When all shared parts are equal, the
            // version with fewer parts is the smaller, and null ranks below any version but equals
            // null.
            Assert.True(util.version_cmp("1.10.0", "1.9.9") > 0);
            Assert.True(util.version_cmp("1.2", "1.2.0") < 0);
            Assert.Equal(0, util.version_cmp("2.0.1", "2.0.1"));
            Assert.True(util.version_cmp(null, "1") < 0);
            Assert.True(util.version_cmp("1", null) > 0);
            Assert.Equal(0, util.version_cmp(null, null));
        }

        [Fact]
        public void available_after_compares_with_the_setup_version()
        {
            var saved = conf.setup_version;
            conf.setup_version = "2.0.1";
            try
            {
                // This is true when setup_version is at least the given version: 2.0.1 meets both
                // 2.0.1 and 2.0 but not 2.1.
                Assert.True(util.available_after("2.0.1"));
                Assert.True(util.available_after("2.0"));
                Assert.False(util.available_after("2.1"));
            }
            finally
            {
                conf.setup_version = saved;
            }
        }

        // answers each request with the next status and body
        static string serve(params Tuple<int, string>[] answers)
        {
            // Port 0 lets the OS choose a free port. The listener is then stopped so that
            // HttpListener can bind to that port.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var prefix = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/";
            tcp.Stop();
            var http = new HttpListener();
            http.Prefixes.Add(prefix);
            http.Start();
            // The background task serves exactly answers.Length requests and then stops, so each
            // test queues one answer for every request it expects.
            Task.Run(() =>
            {
                foreach (var answer in answers)
                {
                    var ctx = http.GetContext();
                    ctx.Response.StatusCode = answer.Item1;
                    var body = System.Text.Encoding.UTF8.GetBytes(answer.Item2);
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            return prefix;
        }

        [Fact]
        public void get_json_async_retries_after_a_failure()
        {
            // The first request gets 500 and the retry gets 200, so the parsed body comes back
            // with a equal to 1.
            var url = serve(Tuple.Create(500, "down"), Tuple.Create(200, "{\"a\": 1}"));
            Assert.Equal(1, (int)util.get_json_async(url).Result["a"]);
        }

        [Fact]
        public void get_json_async_without_retry_gives_null_on_failure()
        {
            // With retry off, a single 500 gives null instead of throwing.
            var url = serve(Tuple.Create(500, "down"));
            Assert.Null(util.get_json_async(url, retry: false).Result);
        }

        [Fact]
        public void web_download_times_out()
        {
            // The listener is never asked to accept, so the connection sits in the backlog with no
            // reply. The request hangs until WebDownload's 300 ms timeout ends it with
            // WebExceptionStatus.Timeout.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            try
            {
                var url = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/";
                var watch = Stopwatch.StartNew();
                using (var wc = new util.WebDownload(300))
                {
                    var ex = Assert.Throws<WebException>(() => wc.DownloadString(url));
                    Assert.Equal(WebExceptionStatus.Timeout, ex.Status);
                }
                // A ten-second bound shows that the 300 ms setting applies, not the framework's
                // much longer default timeout.
                Assert.True(watch.ElapsedMilliseconds < 10000);
            }
            finally
            {
                tcp.Stop();
            }
        }

        [Fact]
        public void run_process_async_gives_the_exit_code_when_waiting()
        {
            // Arguments are accepted either as an array or as one command string. With true, the
            // call waits and returns exit code 3. With false, it returns 0 without waiting for the
            // sleep.
            Assert.Equal(3, util.run_process_async("/bin/sh", new[] { "-c", "exit 3" }, true, null).Result);
            Assert.Equal(0, util.run_process_async("/bin/sh", "-c \"sleep 1; exit 3\"", false, null).Result);
        }

        [Fact]
        public void timers_call_back_until_cleared()
        {
            var fired = new SemaphoreSlim(0);
            var ticks = 0;
            // set_timeout fires once after its delay. The timer that is cleared at once must never
            // fire, which the final CurrentCount of zero checks.
            util.set_timeout(() => fired.Release(), 20);
            Assert.True(fired.Wait(5000));
            var cleared = util.set_timeout(() => fired.Release(), 200);
            util.clear_timeout(cleared);
            // set_interval repeats until clear_interval stops it. ticks must stay the same across
            // the 300 ms sleep that follows the clear.
            var interval = util.set_interval(() => Interlocked.Increment(ref ticks), 20);
            SpinWait.SpinUntil(() => ticks >= 3, 5000);
            util.clear_interval(interval);
            var after_clear = ticks;
            Thread.Sleep(300);
            Assert.True(after_clear >= 3);
            Assert.Equal(after_clear, ticks);
            Assert.Equal(0, fired.CurrentCount);
        }

        [Fact]
        public void get_procs_finds_this_process()
        {
            // The Process object holds a handle, so using releases it once the lookup has been
            // checked.
            using (var self = Process.GetCurrentProcess())
                Assert.Contains(util.get_procs(self.ProcessName), p => p.Id == self.Id);
        }

        [Fact]
        public void get_free_space_is_that_of_program_files()
        {
            var saved = util.getenv("ProgramFiles");
            // temp_dir creates the folder, so the path exists when the free space is measured, and
            // the finally block puts back the previous variable.
            Environment.SetEnvironmentVariable("ProgramFiles", log_fixture.temp_dir());
            try
            {
                Assert.True(util.get_free_space() > 0);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramFiles", saved);
            }
        }
    }
}
