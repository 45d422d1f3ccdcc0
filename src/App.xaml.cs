using System.Windows;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace Trunking_Recorder
{
    /// <summary>
    /// Starts the program: log4net is configured from App.config, then StartupUri opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
