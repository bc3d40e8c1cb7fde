/*
 * A WPF control binds to a shared view object, points three hyperlinks at paths on the domain from
 * conf, and hands link clicks and login clicks on to that view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace fenrivo
{
    /// <summary>
    /// Interaction logic for main_ctrl.xaml
    /// </summary>
    public partial class main_ctrl : UserControl
    {
        private view view;

        public main_ctrl(view view)
        {
            // Must run before the Plus2_url, Sla_url and Privacy_url assignments, because the
            // named XAML elements are only set here.
            InitializeComponent();
            this.view = view;
            DataContext = this.view;

            // If the built string is not a valid absolute URI, the Uri constructor throws and the
            // control is not created.
            Plus2_url.NavigateUri = new Uri("https://" + conf.normetia_domain + "/plus?ref=desktop_install_2_security");
            Sla_url.NavigateUri = new Uri("https://" + conf.normetia_domain + "/legal/sla");
            Privacy_url.NavigateUri = new Uri("https://" + conf.normetia_domain + "/legal/privacy");
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            view.Hyperlink_RequestNavigate(sender, e);
        }

        private void login_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The clicked element is passed on as the sender.
            view.open_login_dialog(sender);
        }
    }
}
