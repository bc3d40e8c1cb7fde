/*
 * WPF user control code-behind that stores the given view and makes it the DataContext, so the
 * XAML bindings read from it.
 */
using System.Windows;
using System.Windows.Controls;

namespace fenrivo
{
    /// <summary>
    /// Interaction logic for fail_ctrl.xaml
    /// </summary>
    public partial class fail_ctrl : UserControl
    {
        view view;
        public fail_ctrl(view view)
        {
            InitializeComponent();
            this.view = view;
            this.DataContext = this.view;
        }
    }
}
