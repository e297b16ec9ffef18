/*
 * A dialog that takes a WSDL address in Wsdl and, on Apply, runs web service discovery against it.
 * It closes with a true result only when discovery succeeds. A failure shows the exception message
 * and leaves the dialog open. Cancel closes it with a false result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Explorer
{
    public partial class ConnectService : Window
    {
        /// <summary>
        /// Registered as a dependency property so the address can take part in WPF binding and
        /// change notification.
        /// </summary>
        public static readonly DependencyProperty WsdlProperty =
            DependencyProperty.Register("Wsdl", typeof(Uri), typeof(ConnectService));

        public Uri Wsdl
        {
            get
            {
                return (Uri)GetValue(WsdlProperty);
            }
            set
            {
                SetValue(WsdlProperty, value);
            }
        }

        public ConnectService()
        {
            InitializeComponent();

            this.RegisterName("Window", this);
        }

        private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Redirects are followed and the current user's credentials are sent. A fetch or
                // resolve error jumps to the catch.
                System.Web.Services.Discovery.DiscoveryClientProtocol discovery = new System.Web.Services.Discovery.DiscoveryClientProtocol();
                discovery.AllowAutoRedirect = true;
                discovery.UseDefaultCredentials = true;
                discovery.DiscoverAny(Wsdl.ToString());
                discovery.ResolveAll();
                // This is reached only if both discovery calls returned without throwing.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, ex.Source, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The null test must come first because Wsdl.ToString() would throw on null.
            e.CanExecute = Wsdl != null && !String.IsNullOrEmpty(Wsdl.ToString());
        }
    }
}
