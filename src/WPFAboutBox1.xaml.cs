/*
 * Fills the about window from the running assembly's attributes. Each read-only property reads one
 * attribute when the XAML binds it, and a missing attribute gives null.
 */
using System.Reflection;
using System.Windows;

namespace Trunking_Recorder
{
    /// <summary>
    /// The about box: title, version, copyright and description of the program.
    /// </summary>
    public partial class WPFAboutBox1 : Window
    {
        private static readonly Assembly ProgramAssembly = Assembly.GetExecutingAssembly();

        public WPFAboutBox1(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            // The window is its own data context, so the XAML bindings resolve to the properties
            // below.
            DataContext = this;
        }

        /// <summary>
        /// With no title attribute, Format writes the null as empty and the text is just "About ".
        /// </summary>
        public string ProductTitle { get { return string.Format("About {0}", ProgramAssembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title); } }

        public string Product { get { return ProgramAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product; } }

        public string Version { get { return ProgramAssembly.GetName().Version.ToString(); } }

        public string Copyright { get { return ProgramAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright; } }

        public string Description { get { return ProgramAssembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description; } }
    }
}
