/*
 * Tests the logger against the single log file that log_fixture opens in a temporary folder. The
 * class belongs to the "setup" collection so it runs serially with the other classes that change
 * conf. The tests cover the header and line format, filtering by level, reading the tail of
 * whichever install log the lookup picks, ordering of runtime versions, and the stop condition of
 * progress_monitor. Every test that changes the log level or conf restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace fenrivo.tests
{
    [Collection("setup")]
    public class log_tests
    {
        [Fact]
        public void log_file_gets_header_and_timestamped_lines()
        {
            // The fixture's log.init has already written the header, so this only appends one line
            // after it.
            log.notice("hello log");
            var text = log_fixture.read_log();
            Assert.StartsWith("Normetia setup logger pid ", text);
            Assert.Contains("\nversion: " + conf.version + "\n", text);
            Assert.Contains("\nbuild_date: 1-Jan-2026 00:00:00\n", text);
            // This pins the line format: a dotted date, the time to the millisecond, the
            // "win/setup" tag, the level name and then the message.
            Assert.Matches(@"\n\d{4}\.\d\d\.\d\d \d\d:\d\d:\d\d\.\d{3} win/setup NOTICE hello log\n", text);
        }

        [Fact]
        public void set_level_filters_by_severity()
        {
            try
            {
                // Under WARNING, info is dropped while warn and err still appear. An unknown name
                // such as "LOUD" is reported with an ALLWAYS line, and the write_debug text that
                // follows must not reach the file.
                log.set_level("WARNING");
                log.info("info under warning");
                log.warn("warn under warning");
                log.err("err under warning");
                log.set_level("LOUD");
                log.write_debug("debug into memory");
            }
            finally
            {
                // The finally block restores DEBUG even when an assertion fails, so later tests
                // and the debug line below are not filtered.
                log.set_level("DEBUG");
            }
            log.debug("debug under debug");
            var text = log_fixture.read_log();
            Assert.DoesNotContain("info under warning", text);
            Assert.Contains("WARNING warn under warning", text);
            Assert.Contains("ERROR err under warning", text);
            Assert.Contains("ALLWAYS failed to set logger severity to 'LOUD'", text);
            Assert.DoesNotContain("debug into memory", text);
            Assert.Contains("DEBUG debug under debug", text);
        }

        // points TEMP, ProgramFiles and LOCALAPPDATA at new temporary folders for the test
        static void in_temp_dirs(Action<string, string, string> test)
        {
            // conf captured these paths when it was first used, so the test swaps the fields
            // themselves. It also resets monitor afterwards, because one test turns it on.
            var saved = new[] { conf.env_temp, conf.env_program_files, conf.env_local_app_data };
            conf.env_temp = log_fixture.temp_dir();
            conf.env_program_files = log_fixture.temp_dir();
            conf.env_local_app_data = log_fixture.temp_dir();
            try
            {
                test(conf.env_temp, conf.env_program_files, conf.env_local_app_data);
            }
            finally
            {
                conf.monitor = null;
                conf.env_temp = saved[0];
                conf.env_program_files = saved[1];
                conf.env_local_app_data = saved[2];
            }
        }

        [Fact]
        public void install_log_eof_is_the_tail_from_its_first_whole_line()
        {
            in_temp_dirs((temp, program_files, local_app_data) =>
            {
                var lines = "";
                for (var i = 1000; i < 1600; i++)
                    lines += "line " + i + "\n";
                File.WriteAllText(Path.Combine(temp, "install.log"), lines);
                var tail = log.get_install_log_eof(0);
                Assert.StartsWith("line ", tail);
                Assert.EndsWith("line 1599\n", tail);
                Assert.InRange(tail.Length, 4096 - 10, 4096);
                Assert.Equal("line 1599\n", log.get_install_log_eof(15));
            });
        }

        [Fact]
        public void install_log_eof_reads_the_first_log_that_exists()
        {
            in_temp_dirs((temp, program_files, local_app_data) =>
            {
                // Returns null while none of the candidate logs exists.
                Assert.Null(log.get_install_log_eof(0));
                // the same paths as the setup's, which hold backslashes on Windows
                var logs = new[] {
                    Path.Combine(temp, "install.log"),
                    Path.Combine(local_app_data, "normetia\\local\\log\\install.log"),
                    Path.Combine(program_files, "normetia\\log\\install.log") };
                // Each file is written while the earlier ones still exist, yet the new one is
                // expected back. This means the lookup prefers the ProgramFiles log, then
                // LOCALAPPDATA, then TEMP.
                foreach (var path in logs)
                {
                    // The "head" line is dropped even though the whole file fits in the window, so
                    // the first line never appears in the result.
                    File.WriteAllText(path, "head\n" + path + "\n");
                    Assert.Equal(path + "\n", log.get_install_log_eof(0));
                }
                // With monitor set, the setup's own fenrivo.log in TEMP takes precedence over all
                // three install logs.
                conf.monitor = "1";
                File.WriteAllText(Path.Combine(temp, "fenrivo.log"), "head\nmonitor\n");
                Assert.Equal("monitor\n", log.get_install_log_eof(0));
            });
        }

        [Fact]
        public void runtime_latest_than_compares_each_part_in_turn()
        {
            var v4_8 = new log.runtime_version { major = 4, minor = 8, build = 0, rev = 0 };
            var v4_7_9_9 = new log.runtime_version { major = 4, minor = 7, build = 9, rev = 9 };
            var v4_8_0_1 = new log.runtime_version { major = 4, minor = 8, build = 0, rev = 1 };
            var v3_9 = new log.runtime_version { major = 3, minor = 9, build = 9, rev = 9 };
            Assert.True(log.runtime_latest_than(v4_8, v4_7_9_9));
            Assert.False(log.runtime_latest_than(v4_7_9_9, v4_8));
            Assert.True(log.runtime_latest_than(v4_8_0_1, v4_8));
            Assert.True(log.runtime_latest_than(v4_8, v3_9));
            Assert.False(log.runtime_latest_than(v4_8, v4_8));
        }

        [Fact]
        public void progress_monitor_counts_until_the_callback_stops_it()
        {
            var counts = new List<int>();
            var stopped = new ManualResetEventSlim();
            // The callback receives a count starting at 1 and returns true to stop. The test
            // expects exactly 1, 2, 3, meaning no call is made after the true.
            log.progress_monitor(20, (count, last_perr, ms) =>
            {
                lock (counts)
                    counts.Add(count);
                if (count < 3)
                    return false;
                stopped.Set();
                return true;
            });
            // Wait bounds the test at five seconds. The short sleep leaves time for any stray
            // fourth call to show up in counts.
            Assert.True(stopped.Wait(5000));
            Thread.Sleep(100);
            lock (counts)
                Assert.Equal(new[] { 1, 2, 3 }, counts);
        }
    }
}
