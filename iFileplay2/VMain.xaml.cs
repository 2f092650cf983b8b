using System.Windows;

namespace iFileplay2
{
    /// <summary>
    /// The main window: opens each of the three windows. Closing it ends the program.
    /// </summary>
    public partial class VMain : Window
    {
        private VPlaybackFile m_vPlaybackFile;
        private VConvertFile m_vConvertFile;
        private VConvertHDD m_vConvertHDD;

        public VMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each window is created once: its Closing only hides it, so it is shown again.
        /// </summary>
        private static void ShowOnce<T>(ref T window) where T : Window, new()
        {
            if (null == window)
            {
                window = new T();
            }
            window.Show();
            window.Activate();
        }

        private void Button_Playback_Click(object sender, RoutedEventArgs e)
        {
            ShowOnce(ref m_vPlaybackFile);
        }

        private void Button_ConvertFile_Click(object sender, RoutedEventArgs e)
        {
            ShowOnce(ref m_vConvertFile);
        }

        private void Button_ConvertHDD_Click(object sender, RoutedEventArgs e)
        {
            ShowOnce(ref m_vConvertHDD);
        }
    }
}
