/*
 * Drives the setup screens, and each content_view change raises PropertyChanged so the bound
 * screens follow. The start command runs check, optional self-elevation, download of the installer
 * to the temp folder, then install with a watchdog, and ends on the main screen or the fail
 * screen. setup_ended is shared with the watchdog and with the closing handler.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;

namespace fenrivo
{
    /// <summary>
    /// The DataContext of every screen, and the setup run
    /// </summary>
    public class view : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public modal_dialog modal_dialog;
        public ICommand start_cmd { get; private set; }
        public ICommand exit_cmd { get; private set; }
        object _content_view;
        bool setup_ended;

        public view()
        {
            // run_setup is async void, so the command returns at its first await and every failure
            // must be caught inside it.
            start_cmd = new relay_cmd(param => run_setup());
            exit_cmd = new relay_cmd(param => Application.Current.Shutdown());
            content_view = new welcome_ctrl(this);
        }

        public object content_view
        {
            get { return _content_view; }
            set
            {
                _content_view = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("content_view"));
            }
        }

        async void run_setup()
        {
            try
            {
                content_view = new check_ctrl(this);
                if (util.is_elevation_required())
                {
                    setup_ended = true; // the elevated process goes on with it
                    util.elevate_self(Application.Current, null);
                    // When conf.user_refuse_elevate is set, the throw leads to the fail screen.
                    // Otherwise this run stops with setup_ended already true, so closing the
                    // window asks nothing.
                    if (conf.user_refuse_elevate)
                        throw new Exception("elevation refused");
                    return;
                }

                content_view = new download_ctrl(this);
                string installer = Path.Combine(conf.env_temp, "normetia_setup.exe");
                using (var wc = new util.WebDownload())
                    await wc.DownloadFileTaskAsync(conf.installer_url, installer);

                content_view = new install_ctrl(this);
                // The callback is given a 60 * 1000 ms value. While setup_ended is false it
                // reports no_progress with its count, last report and ms, and returns false. After
                // that it returns true without reporting.
                log.progress_monitor(60 * 1000, (count, last_perr, ms) =>
                {
                    if (setup_ended)
                        return true;
                    log.perr("no_progress", "count " + count + " last " + last_perr + " ms " + ms);
                    return false;
                });
                // A non-zero installer exit code is treated as a failure and goes to the catch.
                int exit_code = await util.run_process_async(installer, "", true, null);
                if (exit_code != 0)
                    throw new Exception("installer exit code " + exit_code);
                setup_ended = true;
                content_view = new main_ctrl(this);
            }
            catch (Exception e)
            {
                log.err("setup failed: " + e);
                // Set before the fail screen so the watchdog stops reporting and closing is not
                // questioned.
                setup_ended = true;
                content_view = new fail_ctrl(this);
                log.perr("install_failed", e.Message, filehead: log.get_install_log_eof(0));
            }
        }

        public void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        public void open_login_dialog(object sender)
        {
            var dlg = new login_wnd { Owner = Application.Current.MainWindow };
            if (dlg.ShowDialog() == true)
                ((UIElement)sender).Visibility = Visibility.Collapsed;
        }

        public void Window_Closing(object sender, CancelEventArgs e)
        {
            // modal_dialog must be assigned before the window can close. While the setup is
            // running, a "no" answer cancels the close.
            if (!setup_ended && !modal_dialog.ask("The setup has not ended. Exit anyway?"))
                e.Cancel = true;
        }
    }
}
