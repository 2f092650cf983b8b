namespace iFileplay2
{
    using System;
    using System.Threading;
    using System.Windows;
    using System.IO;
    using System.ComponentModel;
    using System.Windows.Threading;
    using System.Diagnostics;

	/// <summary>
	/// VConvertFile.xaml 的互動邏輯
	/// </summary>
	public partial class VConvertFile : Window
    {
        /// <summary>
        /// Gets a value indicating whether this <see cref="VConvertFile"/> is open.
        /// </summary>
        /// <value><c>true</c> if open; otherwise, <c>false</c>.</value>
        public bool m_bIsOpen { get; private set; }
        /// <summary>
        /// The m_renderermp4
        /// </summary>
        private DaldaNo.IxnoZaRenderer m_renderermp4;
        /// <summary>
        /// The m_s path
        /// </summary>
        private String m_sPath;
        /// <summary>
        /// The m_s file name
        /// </summary>
        private String m_sFileName;
        /// <summary>
        /// The reset event
        /// </summary>
        private AutoResetEvent m_resetEvent = new AutoResetEvent(false);
        /// <summary>
        /// The m_b thread finished
        /// </summary>
        private Boolean m_bThreadFinished;
        /// <summary>
        /// The m_ read progress thread
        /// </summary>
        private IxnoZaBackgroundThread m_ReadProgressThread;
        /// <summary>
        /// The m_ convert thread
        /// </summary>
        private IxnoZaBackgroundThread m_ConvertThread;

        /// <summary>
        /// Initializes a new instance of the <see cref="VConvertFile"/> class.
        /// </summary>
        public VConvertFile()
        {
            InitializeComponent();
            m_bIsOpen = false;
        }

        /// <summary>
        /// Handles the Closed event of the Window control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (null != m_ConvertThread)
            {
                m_ConvertThread.CancelAsync();
            }

            if (null != m_ReadProgressThread)
            {
                m_ReadProgressThread.CancelAsync();
            }
        }

        /// <summary>
        /// Handles the Closing event of the Window control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.ComponentModel.CancelEventArgs"/> instance containing the event data.</param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is always cancelled and the window only hidden, so Window_Closed does not
            // run from the close button and the instance can be shown again.
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Called when [UI ready].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void On_UIReady(object sender, EventArgs e)
        {
            // Loaded can run again, and each run replaces the renderer and both workers with new
            // instances.
            m_bIsOpen = true;
            m_bThreadFinished = false;
            DoReinitCppRenderer();
            DoInitUpdateProgressThread();
            DoInitConvertThread();
        }

        /// <summary>
        /// Does the reinit C++ renderer.
        /// </summary>
        private void DoReinitCppRenderer()
        {
            // Dropping the old renderer first means that, if the constructor throws, no earlier
            // renderer stays in use.
            m_renderermp4 = null;
            m_renderermp4 = new DaldaNo.IxnoZaRenderer();
            
        }

        /// <summary>
        /// Inits the progress bar.
        /// </summary>
        private void InitProgressBar()
        {
            String sFile = label_open.Content as String;
            long lFilesize = 0;
            
            // The label starts empty, so with no file picked the maximum stays 0 and the bar has
            // no range.
            if (sFile.Length > 0)
            {
                var fileInfo = new System.IO.FileInfo(sFile);
                lFilesize = fileInfo.Length;
            }
            progress_convert.Minimum = 0;
            // The bar's range is the input file size in bytes, so ReadCurrentProgress is read on
            // the same scale; a 5,000,000-byte file gives a maximum of 5000000.
            progress_convert.Maximum = lFilesize;
            progress_convert.Value = 0;
            progress_convert.Visibility = Visibility.Visible;

        }

        /// <summary>
        /// Buttons the open click.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Button_Open_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".irf";
            dlg.Filter = "IRF Files (*.irf)|*.irf";

            // Get the selected file name and display in a Label 
            if (dlg.ShowDialog() == false)
            {
                return;
            }
            String filename = dlg.FileName;
            //Parse out last "\" to get path and name
            m_sPath = filename.Substring(0, filename.LastIndexOf('\\')+1);
            // The length is the full length minus the path length, so the name runs to the end of
            // the string.
            m_sFileName = filename.Substring(filename.LastIndexOf('\\')+1, filename.Length - m_sPath.Length);

            label_open.Content = filename;
            m_bThreadFinished = false;

        }

        /// <summary>
        /// Buttons the convert click.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Button_Convert_Click(object sender, RoutedEventArgs e)
        {
            
            // Cleared before the progress worker starts, since its loop runs only while this is
            // false.
            m_bThreadFinished = false;
            InitProgressBar();
            button_convert.IsEnabled = false;
            button_open.IsEnabled = false;
            label_result.Content = "Converting...";
            
            if (label_open.ToString().EndsWith(".irf"))
            {
                // Waits for the completed handler to signal, then builds a new worker so
                // RunWorkerAsync does not throw on a busy instance.
                if (m_ConvertThread.IsBusy)
                {
                    Trace.Write("Thread busy, waiting...");
                    m_ConvertThread.CancelAsync();
                    m_resetEvent.WaitOne();
                    DoInitConvertThread();                    
                }
                // A busy progress worker is only asked to cancel and then replaced with a new one,
                // without waiting for it to stop.
                if (m_ReadProgressThread.IsBusy)
                {
                    Trace.Write("Thread m_ReadProgressThread busy, waiting...");
                    m_ReadProgressThread.CancelAsync();
                    DoInitUpdateProgressThread();
                }
                // Conversion starts before polling, so the first progress read follows a started
                // conversion.
                m_ConvertThread.RunWorkerAsync();
                m_ReadProgressThread.RunWorkerAsync();
                
            }
            else
            {
                // Undoes the UI changes made above, since no worker will run to restore them.
                progress_convert.Visibility = Visibility.Hidden;
                button_convert.IsEnabled = true;
                button_open.IsEnabled = true;
                label_result.Content = "Idle..";
                MessageBox.Show("Please choose irf file");
            }

        }

        /// <summary>
        /// Does the initialize update progress thread.
        /// </summary>
        private void DoInitUpdateProgressThread()
        {
            m_ReadProgressThread = new IxnoZaBackgroundThread();
            m_ReadProgressThread.WorkerSupportsCancellation = true;
            m_ReadProgressThread.DoWork += new DoWorkEventHandler(DoReadProgress);
        }

        /// <summary>
        /// Does the read progress.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DoWorkEventArgs"/> instance containing the event data.</param>
        private void DoReadProgress(object sender, DoWorkEventArgs e)
        {

            try
            {
                // The loop stops only when the completed handler sets the flag; cancellation
                // requests are not checked here.
                while (false == m_bThreadFinished)
                {
                    if (null != m_renderermp4)
                    {
                        long progress = m_renderermp4.ReadCurrentProgress();
                        // Invoke blocks until the UI thread updates the bar, so polling cannot run
                        // ahead of the UI.
                        progress_convert.Dispatcher.Invoke(new UpdateProgressBarCallback(this.DoUpdateProgressBar), progress);
                    }

                    // Polls about every 10 ms.
                    Thread.Sleep(10);
                }
            }
            catch (Exception ee)
            {
                // Any failure ends polling quietly; the bar keeps its last value.
                Trace.WriteLine("EXCEPTION!!!!" + ee.Message);
            }
        }

        /// <summary>
        /// Does the update progress bar.
        /// </summary>
        /// <param name="lVal">The l value.</param>
        private void DoUpdateProgressBar(long lVal)
        {
            progress_convert.Value = lVal;
        }

        /// <summary>
        /// Does the initialize convert thread.
        /// </summary>
        private void DoInitConvertThread()
        {
            m_ConvertThread = new IxnoZaBackgroundThread();
            m_ConvertThread.WorkerSupportsCancellation = true;
            m_ConvertThread.DoWork += new DoWorkEventHandler(DoConvert);
            // The completed handler runs on the UI thread, which is what lets it touch controls
            // directly.
            m_ConvertThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(AfterFinishConverted);
        }

        /// <summary>
        /// Does the convert.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DoWorkEventArgs"/> instance containing the event data.</param>
        private void DoConvert(object sender, DoWorkEventArgs e)
        {       
            // With no renderer the job ends at once and the completed handler still reports
            // finishing.
            if (null != m_renderermp4)
            {
                m_renderermp4.DoConvertIRFMP4(m_sPath, m_sFileName);
            }
            
        }

        /// <summary>
        /// Afters the finish converted.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RunWorkerCompletedEventArgs"/> instance containing the event data.</param>
        private void AfterFinishConverted(object sender, RunWorkerCompletedEventArgs e)
        {
            progress_convert.Visibility = Visibility.Hidden;
            button_convert.IsEnabled = true;
            button_open.IsEnabled = true;
            label_result.Content = "Idle..";
            // Setting this flag ends the progress polling loop.
            m_bThreadFinished = true;
            // Wakes a convert click that is waiting for the previous conversion to end.
            m_resetEvent.Set();
            MessageBox.Show("finish converting");
        }

        /// <summary>
        /// Delegate UpdateProgressBarCallback
        /// </summary>
        /// <param name="lVal">The l value.</param>
        public delegate void UpdateProgressBarCallback(long lVal);
    }
}
