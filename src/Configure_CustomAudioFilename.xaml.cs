/*
 * Window that exposes the current Settings.CustomAudioFilenameFormat through a read-only property
 * and closes when its button is clicked.
 */
using System.Windows;

namespace Trunking_Recorder
{
    /// <summary>
    /// Edits the custom audio file name format.
    /// </summary>
    public partial class Configure_CustomAudioFilename : Window
    {
        public Configure_CustomAudioFilename()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The value is read from Settings on each get, and there is no setter, so nothing here
        /// changes the format.
        /// </summary>
        public string CustomAudioFilenameFormat { get { return Settings.CustomAudioFilenameFormat; } }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
