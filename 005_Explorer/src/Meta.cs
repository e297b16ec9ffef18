/*
 * Static hub for metabase requests. Its static constructor runs on first use of Meta, for example
 * Meta.Connection in AddCommand. It hooks MetaRequest's global events so the owner element shows a
 * busy cursor while requests run, and so unhandled request errors are shown in a message box. It
 * also installs a process-wide server certificate callback that asks the user about failing
 * certificates and remembers a Yes per certificate. A per-Uri table guards storing empty
 * credentials in the token manager's cache.
 */
namespace Explorer
{
    using System;
    using System.Net;
    using System.Net.Security;
    using System.ServiceModel.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Collections.Generic;
    using System.Text;
	using System.Threading;
    using System.Windows;
    using System.Windows.Input;

    using ObnoLia;
    public static class Meta
    {
        #region Constant

        public const int C_Root_Subsystem = 0;
        public const int C_Root_DataSource = 1;
        public const int C_DataSource = 2;
        public const int C_Subst = 3;
        public const int C_Ref_DataSource = 4;
        public const int C_Login = 5;
        public const int C_Arm = 6;
        public const int C_Entity = 7;
        public const int C_Command = 8;
        public const int C_Parameter = 9;
        public const int C_Root_User = 10;
        public const int C_Root_Service = 11;
        public const int C_User = 12;
        public const int C_Cache = 13;
        public const int C_Log = 14;
        public const int C_Stat = 15;

        #endregion

        #region Private Field

        /// <summary>
        /// Lock for the certificate table; m_Credential is locked on itself instead.
        /// </summary>
        private static object m_CertificateSync = new object();
        /// <summary>
        /// Keyed by raw certificate data. Only Yes answers are stored, so a refused certificate is
        /// asked about again on its next use.
        /// </summary>
        private static Dictionary<string, bool> m_Certificate = new Dictionary<string, bool>();
        /// <summary>
        /// Uris whose credential has been stored or removed through this class; an entry blocks
        /// later empty-credential stores.
        /// </summary>
        private static Dictionary<Uri, bool> m_Credential = new Dictionary<Uri, bool>();

        #endregion

        #region Constructor & Destructor

        static Meta()
        {
            // Attached once per AppDomain, since a static constructor runs only once.
            MetaRequest.BeforeExecute += new CommandExecuteEventHandler(BeforeExecute);
            MetaRequest.AfterExecute += new CommandExecuteEventHandler(AfterExecute);
            MetaRequest.UnhandledException += new CommandUnhandledExceptionEventHandler(UnhandledException);
            // Replaces any earlier callback and applies to every connection validated through
            // ServicePointManager in the process.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(Meta.RemoteCertificateValidationCallback);
        }

        #endregion

        #region Public Method
        
        /// <summary>
        /// Stores an empty NetworkCredential only the first time a Uri is seen; repeat calls do
        /// nothing.
        /// </summary>
        public static void StoreEmptyCredentialInCache(Uri target)
        {
            lock (Meta.m_Credential)
            {
                if (!Meta.m_Credential.ContainsKey(target))
                {
                    Meta.m_Credential[target] = true;
                    
                    ObnoLiaClientCredentialsSecurityTokenManager.StoreCredentialInCache(target, new NetworkCredential());
                }
            }
        }

        /// <summary>
        /// Sets the entry even when it is new, so a later StoreEmptyCredentialInCache for the same
        /// target does nothing.
        /// </summary>
        public static void RemoveCredentialFromCache(Uri target)
        {
            lock (Meta.m_Credential)
            {
                Meta.m_Credential[target] = true;
            }

            ObnoLiaClientCredentialsSecurityTokenManager.RemoveCredentialFromCache(target);
        }

        /// <summary>
        /// The one connection that metadata requests here share.
        /// </summary>
        public static readonly MetaConnection Connection = new MetaConnection("*.*.obnolia");

        /// <summary>
        /// Order: a cached Yes wins first; a certificate without policy errors passes without being
        /// cached; anything else goes to the user.
        /// </summary>
        public static bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            lock (Meta.m_CertificateSync)
            {
                string data = certificate.GetRawCertDataString();
                bool result;

                if (Meta.m_Certificate.TryGetValue(data, out result))
                {
                    return result;
                }

                if (sslPolicyErrors == SslPolicyErrors.None)
                {
                    return true;
                }

                try
                {
                    MessageBoxResult dialogResult = MessageBoxResult.No;

                    if (System.Windows.Application.Current != null)
                    {
                        // Invoke blocks the calling thread until the user answers. The lock is
                        // held meanwhile, so other validations wait.
                        System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => { dialogResult = MessageBox.Show(System.Windows.Application.Current.MainWindow, "Do you want to trust this certificate:\n\n" + certificate.ToString(), "Certificate verification", MessageBoxButton.YesNo, MessageBoxImage.Warning); }));
                    }

                    // A No answer, or no running Application, falls through to false.
                    if (dialogResult == MessageBoxResult.Yes)
                    {
                        return Meta.m_Certificate[data] = true;
                    }
                }
                catch
                {
                }

                // Also reached when showing the dialog throws, because the catch is empty.
                return false;
            }
        }

        #endregion

        #region Event Handler

        private static void AfterExecute(object sender, CommandExecuteEventArgs e)
        {
            // The cursor is restored only when Count is 0, and BeforeExecute switches it only when
            // Count is 1. Other counts leave the cursor alone.
            if (e.Count == 0)
            {
                FrameworkElement element = e.Command.Owner as FrameworkElement;
                if (element == null)
                {
                    return;
                }

                // Off the UI thread, the change is posted to the element's dispatcher, because a
                // cursor may only be set on its own thread.
                if (element.Dispatcher.CheckAccess())
                {
                    if (element.Cursor != Cursors.Arrow)
                    {
                        element.Cursor = Cursors.Arrow;
                    }
                }
                else
                {
                    element.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new SendOrPostCallback(ChangeCursorAfterExecute), element);
                }
            }
        }

        private static void BeforeExecute(object sender, CommandExecuteEventArgs e)
        {
            if (e.Count == 1)
            {
                FrameworkElement element = e.Command.Owner as FrameworkElement;
                if (element == null)
                {
                    return;
                }

                if (element.Dispatcher.CheckAccess())
                {
                    if (element.Cursor != Cursors.AppStarting)
                    {
                        element.Cursor = Cursors.AppStarting;
                    }
                }
                else
                {
                    element.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new SendOrPostCallback(ChangeCursorBeforeExecute) , element);
                }
            }
        }

        /// <summary>
        /// Posted by AfterExecute from non-UI threads.
        /// </summary>
        internal static void ChangeCursorAfterExecute(object arg)
        {
            FrameworkElement element = (FrameworkElement)arg;

            if (element.Cursor != Cursors.Arrow)
            {
                element.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Posted by BeforeExecute from non-UI threads.
        /// </summary>
        internal static void ChangeCursorBeforeExecute(object arg)
        {
            FrameworkElement element = (FrameworkElement)arg;

            if (element.Cursor != Cursors.AppStarting)
            {
                element.Cursor = Cursors.AppStarting;
            }
        }

        private static void UnhandledException(object sender, CommandUnhandledExceptionEventArgs e)
        {
            // Always marked handled, so every request error ends here.
            e.Handled = true;

            if (e.Exception != null)
            {
                // On security failures, the default client's endpoint credential is removed from
                // the cache.
                if (e.Exception is MessageSecurityException || e.Exception is SecurityNegotiationException || e.Exception is SecurityAccessDeniedException)
                {
                    Meta.RemoveCredentialFromCache(MetaRequest.DefaultClient.Endpoint.Address.Uri);
                }

                Exception exception = e.Exception;
                StringBuilder message = new StringBuilder(exception.Message);

                // Inner messages are appended one per line; an outer "A" wrapping "B" gives
                // "A\nB".
                while (exception.InnerException != null)
                {
                    exception = exception.InnerException;
                    message.Append('\n');
                    message.Append(exception.Message);
                }

                // On the UI thread the exception Source is the caption; from other threads the
                // message is posted to OnException with the caption "Error".
                if (System.Windows.Application.Current.Dispatcher.CheckAccess())
                {
                    MessageBox.Show(
                                     System.Windows.Application.Current.MainWindow,
                                     message.ToString(),
                                     e.Exception.Source,
                                     MessageBoxButton.OK,
                                     MessageBoxImage.Error);
                }
                else
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new SendOrPostCallback(Meta.OnException), message.ToString());
                }
            }
        }

        internal static void OnException(object arg)
        {
            MessageBox.Show(
                System.Windows.Application.Current.MainWindow,
                arg.ToString(),
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        #endregion
    }
}
