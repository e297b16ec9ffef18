#pragma warning disable 1591

namespace Service {
    
    
    /// <summary>
    /// App
    /// </summary>
    public class App : System.Windows.Application {
        
        private string[] m_Args;

        public string[] Args
        {
            get { return m_Args; }
        }

        private void App_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            m_Args = e.Args;
        }
        [System.Diagnostics.DebuggerNonUserCode()]
        public void InitializeComponent() {

            this.Startup += new System.Windows.StartupEventHandler(this.App_Startup);

            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.STAThreadAttribute()]
        public static void Main() {
            Service.App app = new Service.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

#pragma warning restore 1591
