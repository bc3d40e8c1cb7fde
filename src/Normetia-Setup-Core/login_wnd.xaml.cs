/*
 * Checks an entered email against a web endpoint and sets DialogResult to true when the request
 * succeeds. Login first validates the address format and clears any shown error, then awaits the
 * response. A 403 response body is read as an error code, which set_error maps to a readable
 * message; any other web failure shows a generic network error.
 */
namespace fenrivo
{
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Net.Mail;
using System.Net;

public partial class login_wnd : Window
{
public login_wnd()
{
    InitializeComponent();
}
void Window_SourceInitialized(object sender, EventArgs e)
{
    winapi.customize_title(sender as Window);
}
void cancel_OnClick(object sender, RoutedEventArgs e)
{
    Close();
}

void set_error(string err_code)
{
    // A null code hides the error block. Codes not in the switch, such as "Invalid email", are
    // shown as given because s keeps the raw value.
    error.Visibility = err_code==null ? Visibility.Hidden : Visibility.Visible;
    string s = err_code;
    switch (err_code)
    {
    case "not_found": s = "User not found"; break;
    case "not_premium": case "not_active": s = "PLUS membership not found"; break;
    case "expired": s = "Your PLUS membership has expired"; break;
    }
    error.Text = s;
}
bool check_email()
{
    // The MailAddress constructor throws on malformed input, so any exception counts as invalid.
    try { new MailAddress(email.Text); return true; }
    catch { return false; }
}
async void login_OnClick(object sender, RoutedEventArgs e)
{
    if (!check_email()) { set_error("Invalid email"); return; }
    set_error(null);
    // Escaping keeps characters such as '+' or '&' in the address from breaking the query string.
    string url = "https://client.example/client_cgi/win_install_check_plus?email="+
        Uri.EscapeDataString(email.Text);
    try {
        string res = await util.web_client_string_async(url);
        log.notice("check plus: "+res);
        log.perr("plus_user", email.Text);
        // This is reached only when no exception was thrown. The response text is logged but not
        // inspected.
        DialogResult = true;
    }
    catch (WebException ex)
    {
        log.err("check_plus error: "+ex.Message);
        // Response carries the server's reply only for ProtocolError, meaning the server answered
        // with an HTTP error status.
        var resp = ex.Status==WebExceptionStatus.ProtocolError ?
                ex.Response as HttpWebResponse : null;
        if (resp!=null && resp.StatusCode==HttpStatusCode.Forbidden)
        {
            var resp_stream = resp.GetResponseStream();
            // A 403 body such as "expired" becomes "Your PLUS membership has expired" through
            // set_error.
            set_error(resp_stream==null ? "Error" :
                new StreamReader(resp_stream).ReadToEnd());
        }
        else
            set_error("Network error");
    }
}
}

} // fenrivo
