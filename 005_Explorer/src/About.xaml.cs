/*
 * A WPF dialog that shows details about the running assembly and opens its hyperlinks with the
 * system's default handler. Each Assembly* property reads an attribute of the executing assembly
 * by reflection every time it is read. When an attribute is missing, the property returns an empty
 * string; the title instead falls back to the assembly's file name. The constructor registers the
 * window under the name "Window" in its own namescope, so markup can refer to the window, and so
 * to these properties, by that name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Diagnostics;
namespace Explorer
{
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            RegisterName("Window", this);
        }
        private void Click(object sender, EventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }
        private void HandleRequestNavigate(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The hyperlink's NavigateUri is started as a process, so the shell opens it with
                // whatever program is associated with that URI. If sender is not a Hyperlink, the
                // cast throws and the empty catch swallows it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(((System.Windows.Documents.Hyperlink)sender).NavigateUri.ToString()));
                // The event is marked handled only when the start succeeded. Any exception leaves
                // the event unhandled and shows nothing to the user.
                e.Handled = true;
            }
            catch
            {
            }
        }
        public string AssemblyTitle
        {
            get
            {
                // Passing false skips inherited attributes, and only the first match is used.
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    // An empty title counts as missing and falls through to the file-name
                    // fallback.
                    if (titleAttribute.Title.Length > 0)
                    {
                        return titleAttribute.Title;
                    }
                }
                // CodeBase is a file URI; stripping the folder and extension leaves the bare name,
                // so a path ending in App.exe gives "App".
                return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }
        public string AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
        public string AssemblyDescription
        {
            get
            {
                // This getter and the ones below it return an empty string when the attribute is
                // absent, so bindings never receive null from them.
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (attributes.Length == 0)
                {
                    return string.Empty;
                }
                return ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }
        public string AssemblyProduct
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return string.Empty;
                }
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }
        public string AssemblyCopyright
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    return string.Empty;
                }
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }
        public string AssemblyCompany
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (attributes.Length == 0)
                {
                    return string.Empty;
                }
                return ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }
    }
}
