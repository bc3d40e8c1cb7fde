/*
 * Three user controls each load their XAML layout, keep the view they are given and make it their
 * data context, so their bindings read from that object.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace fenrivo {
  public partial class welcome_ctrl : UserControl {
    view view;

    public welcome_ctrl (view view) : base () {
      InitializeComponent ();
      this.view = view;
      // From here on, the bindings declared in the XAML resolve against this view.
      DataContext = this.view;
    }
  }

  public partial class download_ctrl : UserControl {
    view view;

    public download_ctrl (view view) : base () {
      InitializeComponent ();
      this.view = view;
      DataContext = this.view;
    }
  }

  public partial class check_ctrl : UserControl {
    view view;

    public check_ctrl (view view) : base () {
      InitializeComponent ();
      this.view = view;
      DataContext = this.view;
    }
  }
}
