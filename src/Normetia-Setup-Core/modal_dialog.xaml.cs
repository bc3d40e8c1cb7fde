/*
 * Asks a yes/no question in place. The ask method pushes a nested dispatcher frame, so the UI
 * keeps running while ask waits, and a button click ends that frame. SetParent must be called
 * before ask, because ask disables and re-enables that parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace fenrivo
{
    /// <summary>
    /// A yes/no question shown over the main window's grid
    /// </summary>
    public partial class modal_dialog : UserControl
    {
        UIElement parent;
        DispatcherFrame frame;
        bool answer;

        public modal_dialog()
        {
            InitializeComponent();
        }

        public void SetParent(UIElement parent)
        {
            this.parent = parent;
        }

        // shows the message, disables the parent and waits for the answer
        public bool ask(string message)
        {
            // A second ask made while one is waiting returns false at once instead of nesting.
            if (frame != null)
                return false;
            message_txt.Text = message;
            parent.IsEnabled = false;
            Visibility = Visibility.Visible;
            frame = new DispatcherFrame();
            Dispatcher.PushFrame(frame);
            frame = null;
            Visibility = Visibility.Collapsed;
            parent.IsEnabled = true;
            return answer;
        }

        void answer_OnClick(object sender, RoutedEventArgs e)
        {
            // Any button other than yes_btn counts as no.
            answer = sender == yes_btn;
            frame.Continue = false;
        }
    }
}
