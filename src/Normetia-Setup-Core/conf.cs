/*
 * Keeps the setup's process-wide settings in mutable static fields that other code and the tests
 * read and overwrite. The version strings come from the executing assembly when the class is first
 * used, and the three folder paths come from environment variables at that same moment. The
 * remaining fields start as null or false until something assigns them.
 */
using System;
using System.Reflection;

namespace fenrivo
{
    public static class conf
    {
        public static string normetia_domain = "normetia.org";
        /// <summary>
        /// Static initializers run in text order, so version must come before the two fields below
        /// that format it; both start equal, and a test may reassign setup_version alone.
        /// </summary>
        public static Version version = Assembly.GetExecutingAssembly().GetName().Version;
        public static string setup_version = version.ToString();
        public static string normetia_version = version.ToString();
        public static string build_date = null;
        public static string log_dir = null;
        /// <summary>
        /// These are read only once, so tests point the setup at other folders by assigning these
        /// fields rather than by changing the environment.
        /// </summary>
        public static string env_temp = util.getenv("TEMP");
        public static string env_program_files = util.getenv("ProgramFiles");
        public static string env_local_app_data = util.getenv("LOCALAPPDATA");
        public static bool is_browser_install = false;
        public static bool silent = false;
        public static bool user_refuse_elevate = false;
        public static string monitor = null;
        public static string force_appid = null;
        public static string track_download_id = null;
        public static string browser = null;
        public static string campaign = null;
        public static string country = null;
        public static string page_url = null;
        public static string exe_name = null;
        public static string px = null;
        public static string has_ext = null;
        public static string has_svc = null;

        // the full installer that the setup downloads and runs
        public static string installer_url
        {
            // The URL is rebuilt on each read, so assigning normetia_domain changes it.
            get { return "https://" + normetia_domain + "/download/normetia_setup.exe"; }
        }
    }
}
