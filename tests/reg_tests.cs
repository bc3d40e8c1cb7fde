/*
 * Tests the registry helpers against a registry that Mono keeps under a new temporary folder. The
 * class is in the "setup" collection because it flips conf.is_browser_install. set_app_value has
 * no lasting effect until the app key exists under def_reg_key, and get_uninstall_path picks its
 * key name from conf.is_browser_install.
 */
using System;
using Xunit;

namespace fenrivo.tests
{
    [Collection("setup")]
    public class reg_tests
    {
        /// <summary>
        /// The static constructor runs before any test in this class, and each run gets a fresh
        /// empty folder, so no values carry over from an earlier run.
        /// </summary>
        static reg_tests()
        {
            // Mono keeps Registry.LocalMachine in this folder
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", log_fixture.temp_dir());
        }

        [Fact]
        public void app_values_round_trip_once_the_key_exists()
        {
            // The key does not exist yet, so this write does not create it and get_workdir still
            // gives null.
            reg.set_app_value("workdir", "/before");
            Assert.Null(reg.get_workdir());
            reg.def_reg_key.CreateSubKey(reg.REG_NORMETIA_PATH).Close();
            reg.set_app_value("workdir", "/opt/normetia");
            Assert.Equal("/opt/normetia", reg.get_workdir());
            Assert.Equal("/opt/normetia", reg.get_app_value("workdir"));
            // Both a missing value and a missing key give null rather than an exception.
            Assert.Null(reg.get_app_value("missing"));
            Assert.Null(reg.get_value(@"SOFTWARE\Missing", "workdir"));
        }

        [Fact]
        public void uninstall_path_is_the_vpn_or_the_browser()
        {
            Assert.Equal(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Normetia",
                reg.get_uninstall_path());
            conf.is_browser_install = true;
            try
            {
                Assert.Equal(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Normetia Browser",
                    reg.get_uninstall_path());
            }
            finally
            {
                // conf is shared with the other test classes, so the VPN default comes back even
                // when the assert fails.
                conf.is_browser_install = false;
            }
        }
    }
}
