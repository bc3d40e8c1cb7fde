/*
 * Starts the WPF application with the main window built around a new view, after hooking a handler
 * that logs any unhandled exception synchronously and writes a mini dump.
 */
using System;
using System.Windows;

namespace fenrivo
{
    /// <summary>
    /// The start: Normetia-Setup-Core.exe
    /// </summary>
    public class app : Application
    {
        [STAThread]
        public static void Main()
        {
            // Hooked before the window is built so that startup failures are also logged.
            AppDomain.CurrentDomain.UnhandledException += on_unhandled_exception;
            var app = new app();
            app.Run(new main_wnd(new view()));
        }

        static void on_unhandled_exception(object sender, UnhandledExceptionEventArgs e)
        {
            log.perr("unhandled_exception", "", e.ExceptionObject.ToString(), sync: true);
            util.create_mini_dump();
        }
    }
}
