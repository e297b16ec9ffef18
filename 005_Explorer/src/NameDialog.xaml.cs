/*
 * Modal dialog that collects a command name. Apply is enabled only while CommandName is non-empty,
 * and Apply or Cancel set DialogResult to true or false, which closes a window shown with
 * ShowDialog.
 */
namespace Explorer
{
    using System;
    using System.Windows;
    using System.Windows.Input;
 
    public partial class NameDialog : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Registered as "CommandName", which is the path the XAML binding uses.
        /// </summary>
        public static readonly DependencyProperty CommandNameProperty =
            DependencyProperty.Register("CommandName", typeof(String), typeof(NameDialog));

        public String CommandName
        {
            get
            {
                return (String)this.GetValue(CommandNameProperty);
            }
            set
            {
                this.SetValue(CommandNameProperty, value);
            }
        }

        public NameDialog()
        {
            InitializeComponent();
            // Registers this instance under "Window" in its own namescope so the markup can refer
            // to the window by that name.
            this.RegisterName("Window", this);
        }

        private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Null and empty names both disable Apply, so a true DialogResult always comes with
            // some text in CommandName.
            e.CanExecute = !String.IsNullOrEmpty(CommandName);
        }
    }
}
