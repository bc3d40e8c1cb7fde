using System;
using System.IO;
using Xunit;

namespace fenrivo.tests
{
    // Every test class shares one log file in a temporary folder, and runs one after another
    // since they change conf.
    public class log_fixture : IDisposable
    {
        public static readonly string log_dir = temp_dir();

        public log_fixture()
        {
            conf.log_dir = log_dir;
            // the test host has no entry assembly to take the build date from
            conf.build_date = "1-Jan-2026 00:00:00";
            // Mono lacks WindowsIdentity.Owner (util.is_elevated_proc): log.init opens the file
            // and writes its first lines, then throws there.
            try { log.init(); } catch (NotImplementedException) { }
        }

        public void Dispose()
        {
            conf.log_dir = null;
            conf.build_date = null;
        }

        public static string temp_dir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "fenrivo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string read_log()
        {
            using (var fs = new FileStream(Path.Combine(log_dir, "fenrivo.log"), FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(fs).ReadToEnd();
        }
    }

    [CollectionDefinition("setup")]
    public class setup_collection : ICollectionFixture<log_fixture> { }
}
