namespace fenrivo {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Markup;
    
    
    /// <summary>
    /// main_wnd
    /// </summary>
    public class main_wnd : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        private view view;
        
        internal System.Windows.Controls.Grid main_wnd_grid_sub;
        
        internal System.Windows.Controls.Button logo_btn;
        
        internal fenrivo.modal_dialog modal_dialog;
        
        private bool _contentLoaded;
        
        public main_wnd(view view) {
            this.InitializeComponent();
            this.view = view;
            this.DataContext = this.view;
            this.modal_dialog.SetParent(main_wnd_grid_sub);
            view.modal_dialog = this.modal_dialog;
        }
        
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            view.Window_Closing(sender, e);
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Normetia-Setup-Core;component/main_wnd.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\main_wnd.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        private void on_content_view_changed(object sender, System.Windows.Data.DataTransferEventArgs args)
        {
            if (view.content_view is welcome_ctrl)
                logo_btn.Visibility = Visibility.Collapsed;
            else
                logo_btn.Visibility = Visibility.Visible;
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
                ((fenrivo.main_wnd)(target)).Closing += new System.ComponentModel.CancelEventHandler(this.Window_Closing);
                return;
            case 2:
                this.main_wnd_grid_sub = ((System.Windows.Controls.Grid)(target));
                return;
            case 3:
                this.logo_btn = ((System.Windows.Controls.Button)(target));
                return;
            case 4:
                ((System.Windows.FrameworkElement)(target)).TargetUpdated += new System.EventHandler<System.Windows.Data.DataTransferEventArgs>(this.on_content_view_changed);
                return;
            case 5:
                this.modal_dialog = ((fenrivo.modal_dialog)(target));
                return;
            }
            this._contentLoaded = true;
        }
    }
}
