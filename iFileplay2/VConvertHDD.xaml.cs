/*
 * A WPF window that lets the user pick a detected drive, check or edit the time range read from
 * it, choose an output folder and run the renderer's DoConvertHDMP4 over that range on a
 * background worker. A second worker polls ReadCurrentProgress into the progress bar. WMI watchers
 * on a third worker post USB hub changes back to the UI thread, which rescans the drive list. The
 * renderer, bCPPRenderInited, m_bThreadFinished and m_resetEvent are shared by the UI thread and
 * the workers. On_UIReady must run before any Convert click, because it creates the two workers
 * that the click inspects.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Diagnostics;


using System.ComponentModel;
using Microsoft.Win32;
using System.Threading;

using DaldaNo;
using System.Windows.Threading;

using System.IO;
using System.Management;


namespace iFileplay2
{
    /// <summary>
    /// Interaction logic for VConvertHDD.xaml
    /// </summary>
    public partial class VConvertHDD : Window
    {
        /// <summary>
        /// Owns the open drive handle. DoStop and Window_Closed set it to null, and refreshDevice,
        /// OnSelectionChanged and Button_Convert_Click create a new one when needed.
        /// </summary>
        IxnoZaRenderer m_renderermp4;
        /// <summary>
        /// Set when a USB change arrives during a conversion. AfterFinishConverted then rescans and
        /// clears it.
        /// </summary>
        bool m_bDirtyPlug;

        public delegate void DoCheckAvailableUSBCallback();
        public delegate void UpdateProgressBarCallback(long lVal);
        /// <summary>
        /// Number of drive slots probed, 0 to 15, listed as HD1 to HD16.
        /// </summary>
        private int m_nMAXDEVICE = 16;
        /// <summary>
        /// Zero-based drive number of the selected item, or -1 when nothing is selected. Convert
        /// refuses to start at -1.
        /// </summary>
        private int m_nComboIndex = -1;
        /// <summary>
        /// Output folder with a trailing backslash. It is null until a folder is chosen, and
        /// Directory.Exists returns false for null, so Convert rejects it.
        /// </summary>
        private String m_sPath;
        //because can not directly show message in another thread 
        private AutoResetEvent m_resetEvent = new AutoResetEvent(false);
        /// <summary>
        /// True from a successful Convert click until DoStop or AfterFinishConverted. It decides
        /// whether the renderer needs a full shutdown and whether USB changes rescan at once.
        /// </summary>
        private bool bCPPRenderInited = false;
        /// <summary>
        /// Loop condition of DoReadProgress. It is cleared just before a conversion starts and set
        /// again on stop.
        /// </summary>
        private bool m_bThreadFinished = false;
        private Int64 m_n64StartTime = 0;
        private Int64 m_n64EndTime = 0;
        /// <summary>
        /// Minutes taken from the duration box, multiplied to seconds on Convert before being
        /// passed to DoConvertHDMP4.
        /// </summary>
        public Int32 m_nDurationPerFile = 0;
        private IxnoZaBackgroundThread m_ReadProgressThread;
        private IxnoZaBackgroundThread m_ConvertThread;
        private IxnoZaBackgroundThread m_USBPlugUnplug;
        public bool m_bIsOpen { get; private set; }
        /// <summary>
        /// Created on the USB worker's thread and stopped in Window_Closed.
        /// </summary>
        private ManagementEventWatcher insertWatcher, removeWatcher;

        public VConvertHDD()
        {
            this.InitializeComponent();
            m_bIsOpen = false;
        }

        /// <summary>
        /// Shuts the renderer down in the same order as DoStop, cancels both workers and stops the
        /// WMI watchers. All of this runs only when a renderer still exists.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            m_bIsOpen = false;

            if (m_renderermp4 != null)
            {
                if (bCPPRenderInited)
                {
                    m_renderermp4.Stop();
                    Thread.Sleep(150);
                    m_renderermp4.onlyCloseHandle();
                    m_renderermp4.StopHD();
                }
                if(m_ConvertThread != null)
                {
                    m_ConvertThread.CancelAsync();
                }
               
                if (m_ReadProgressThread != null)
                {
                    m_ReadProgressThread.CancelAsync();
                }

                // Either watcher is still null if the USB worker has not reached its Start call.
                if(insertWatcher != null)
                    insertWatcher.Stop();
                if (removeWatcher != null)
                    removeWatcher.Stop();
                System.Threading.Thread.Sleep(100);
                m_renderermp4 = null;
                bCPPRenderInited = false;
            }

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The close is always cancelled and the window is only hidden. The instance, its
            // workers and its watchers stay alive for the next time it is shown.
            e.Cancel = true;
            this.Visibility = System.Windows.Visibility.Hidden;

            // A running conversion is stopped before the drive list is rescanned. DoStop nulls the
            // renderer, so refreshDevice creates a new one.
            if (bCPPRenderInited)
            {
                DoStop();
                DoUIStop();
            }

            refreshDevice();

        }

        void On_UIReady(object sender, EventArgs e)
        {
            m_bIsOpen = true;

            // The renderer has to exist before DoCheckAvailableUSB, because that method skips
            // every slot while it is null.
            DoReinitCppRenderer();

            DoCheckAvailableUSB();
            ComboHD.SelectedIndex = -1;
            m_nDurationPerFile = 30;
            DoInitUSBPlugThread();
            // Only whole hours of the local UTC offset are used. For example, UTC+5:30 gives 5.
            UpDownGMT.Value = System.TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours;
            // Both workers are created here. Button_Convert_Click reads IsBusy on them and would
            // fail if this had not run.
            DoInitUpdateProgressThread();
            DoInitConvertThread();

        }

        private void DoReinitCppRenderer()
        {
            m_renderermp4 = null;
            m_renderermp4 = new IxnoZaRenderer();

        }

        /// <summary>
        /// Probes slots 0 to 15 and lists each available one by its 1-based name. For example, slot
        /// 2 appears as HD3.
        /// </summary>
        private void DoCheckAvailableUSB()
        {
            //check available hd
            ComboHD.Items.Clear();
            for (int i = 0; i < m_nMAXDEVICE; i++)
            {
                if (m_renderermp4 != null)
                {
                    if (m_renderermp4.CheckAvailableHardDrive(i))
                        ComboHD.Items.Add("HD" + (i + 1));
                }

            }
        }

        /// <summary>
        /// Blocks the calling thread for 800 ms, then closes the handle of the selected drive if
        /// there is one. It creates a renderer if none exists and refills the combo.
        /// </summary>
        private void refreshDevice()
        {
            Thread.Sleep(800);
            if ((m_renderermp4 != null) &&(-1 != m_nComboIndex))
            {
                m_renderermp4.onlyCloseHandle();
            }

            if (m_renderermp4 == null)
            {
                DoReinitCppRenderer();
            }
            // The combo is refilled through its dispatcher; every caller is on the UI thread.
            ComboHD.Dispatcher.Invoke(new DoCheckAvailableUSBCallback(this.DoCheckAvailableUSB), new object[] { });

        }

        /// <summary>
        /// The WMI watchers' handlers post this to the UI thread, so that it cannot interleave with
        /// a Convert click. While a conversion runs, the rescan is only flagged and is done in
        /// AfterFinishConverted.
        /// </summary>
        private void DoUSBPlugOrUnplug()
        {
            // With no conversion running, the rescan happens right away. Otherwise it is only
            // flagged.
            if (!bCPPRenderInited)
            {
                refreshDevice();
                return;
            }
            m_bDirtyPlug = true;
        }

        /// <summary>
        /// For example, 86400 gives 2 Jan 1970 00:00 UTC, which is then converted to local time.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // Unix timestamp is seconds past epoch
            System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
            return dtDateTime;
        }

        private void InitProgressBar()
        {
            // The range runs in timestamp seconds from the start to the inclusive end that
            // DoConvert passes on. DoUpdateProgressBar writes ReadCurrentProgress values straight
            // into Value against this range.
            progress_convert.Minimum = m_n64StartTime;
            progress_convert.Maximum = m_n64EndTime - 1;
            progress_convert.Value = m_n64StartTime;
            progress_convert.Visibility = System.Windows.Visibility.Visible;
        }

        private void DoUIStop()
        {
            progress_convert.Visibility = System.Windows.Visibility.Hidden;
            button_convert.Visibility = System.Windows.Visibility.Visible;
            button_stop.Visibility = System.Windows.Visibility.Collapsed;
            button_open.IsEnabled = true;
            ComboHD.IsEnabled = true;

        }

        /// <summary>
        /// Stops the renderer when a conversion was started, then cancels the convert worker. It
        /// sets m_resetEvent so that a Convert click blocked on WaitOne can go on. The sleeps block
        /// the caller for up to 650 ms.
        /// </summary>
        private void DoStop()
        {

            if (m_renderermp4 != null)
            {
                if (bCPPRenderInited)
                {
                    m_renderermp4.Stop();
                    Thread.Sleep(150);
                    m_renderermp4.onlyCloseHandle();
                    m_renderermp4.StopHD();
                }

                try
                {
                    if(m_ConvertThread != null)
                    {
                        Thread.Sleep(100);
                        m_ConvertThread.CancelAsync();
                        m_resetEvent.Set();
                        Thread.Sleep(400);
                    }

                }
                catch (InvalidOperationException ex)
                {
                    // The failure is only logged, and the state below is reset anyway.
                    Trace.WriteLine("EXCEPTION!!!!"+ex.Message);
                }
                // The renderer is dropped even when no conversion was running, and its next user
                // creates a new one.
                m_renderermp4 = null;
                bCPPRenderInited = false;
                // Ends the DoReadProgress loop.
                m_bThreadFinished = true;
            }
       
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo lists only the drives that are there, so the drive number comes from the
            // item's name (HD1 is drive 0), not from the item's position.
            m_nComboIndex = (-1 == ComboHD.SelectedIndex) ? -1 : int.Parse(((string)ComboHD.SelectedItem).Substring(2)) - 1;

            if (-1 != m_nComboIndex)
            {
                if (m_renderermp4 == null)
                {
                    m_renderermp4 = new IxnoZaRenderer();
                }

                // The drive is scanned after opening. The first timestamp comes from index 0 and
                // the last from index nRet - 1 of the scan count.
                m_renderermp4.OpenHD(m_nComboIndex);   //open new again
                int nRet = m_renderermp4.DoScanHD();
                m_n64StartTime = m_renderermp4.GetTimeStamp(0);
                m_n64EndTime = m_renderermp4.GetTimeStampLast(nRet - 1);

                DateTime dtStart = UnixTimeStampToDateTime(m_n64StartTime);
                DateTime dtEnd = UnixTimeStampToDateTime(m_n64EndTime);

                // The fields show local time. Button_Convert_Click parses them back and applies
                // the GMT box offset.
                tbStartYear.Text = dtStart.Year.ToString();
                tbStartMonth.Text = dtStart.Month.ToString();
                tbStartDay.Text = dtStart.Day.ToString();
                tbStartHour.Text = dtStart.Hour.ToString();
                tbStartMinute.Text = dtStart.Minute.ToString();

                tbEndYear.Text = dtEnd.Year.ToString();
                tbEndMonth.Text = dtEnd.Month.ToString();
                tbEndDay.Text = dtEnd.Day.ToString();
                tbEndHour.Text = dtEnd.Hour.ToString();
                tbEndMinute.Text = dtEnd.Minute.ToString();

            }

        }

        /// <summary>
        /// Digits and Backspace pass through, and Shift and Ctrl return without marking the key
        /// handled. Every other key, including Tab, arrows and Delete, is swallowed and shows a
        /// message box.
        /// </summary>
        public void OnPreviewKeyDown(object sender, KeyEventArgs args)
        {
            Key key = args.Key;

            switch (key)
            {
                case Key.D0:
                case Key.D1:
                case Key.D2:
                case Key.D3:
                case Key.D4:
                case Key.D5:
                case Key.D6:
                case Key.D7:
                case Key.D8:
                case Key.D9:
                case Key.NumPad0:
                case Key.NumPad1:
                case Key.NumPad2:
                case Key.NumPad3:
                case Key.NumPad4:
                case Key.NumPad5:
                case Key.NumPad6:
                case Key.NumPad7:
                case Key.NumPad8:
                case Key.NumPad9:
                case Key.Back:                      // BackSpace
                    args.Handled = false;
                    return;
                case Key.LeftShift:                 // 左Shift和右Shift
                case Key.RightShift:
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    return;
            }

            args.Handled = true;
            MessageBox.Show("Only English Keyboard + digits accepted");
        }

        private void Button_Open_Click(object sender, RoutedEventArgs e)
        {

            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            if (result != System.Windows.Forms.DialogResult.OK)
                return;

            // For example, C:\out is stored as C:\out\ and is passed that way to DoConvertHDMP4.
            m_sPath = dialog.SelectedPath + "\\";
            label_open.Content = m_sPath;
        }

        private void Button_Stop_Click(object sender, RoutedEventArgs e)
        {
            DoStop();
            DoUIStop();
        }

        private void Button_Convert_Click(object sender, RoutedEventArgs e)
        {
            if (-1 == m_nComboIndex)
            {
                MessageBox.Show("Please choose HD");
                bCPPRenderInited = false;
                return;
            }
            /* Test if input Year/Month/Day/Hour/Minutes is valid or not */
            if (Directory.Exists(m_sPath))
            {
                try
                {
                    // Convert.ToInt32 and the DateTime constructor throw on text that is not a
                    // number or on impossible dates such as 31 February. The catch below turns
                    // this into a message.
                    DateTime StartTime = new DateTime(Convert.ToInt32(tbStartYear.Text), Convert.ToInt32(tbStartMonth.Text), Convert.ToInt32(tbStartDay.Text), Convert.ToInt32(tbStartHour.Text), Convert.ToInt32(tbStartMinute.Text), 0);
                    DateTime EndTime = new DateTime(Convert.ToInt32(tbEndYear.Text), Convert.ToInt32(tbEndMonth.Text), Convert.ToInt32(tbEndDay.Text), Convert.ToInt32(tbEndHour.Text), Convert.ToInt32(tbEndMinute.Text), 0);

                    // Seconds from 1970 of the entered wall-clock time, with the GMT offset not
                    // yet applied. The Int32 cast keeps the result in the 32-bit range.
                    m_n64StartTime = (Int32)(StartTime.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;

                    Int64 n64Test = (Int32)(EndTime.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                    // The end becomes an exclusive bound one second past the entered minute,
                    // unless it equals the current m_n64EndTime. For example, an entered 12:00
                    // gives n + 1, and DoConvert later passes n back.
                    m_n64EndTime = (n64Test == m_n64EndTime) ? n64Test : n64Test + 1;

                    // Treats the entered times as local at the GMT box offset. For example, 8
                    // hours moves 10:00 to 02:00, which is 28800 seconds earlier. An empty box
                    // makes .Value throw, and the catch below reports it as a date error.
                    m_n64StartTime -= UpDownGMT.Value.Value * 60 * 60;
                    m_n64EndTime -= UpDownGMT.Value.Value * 60 * 60;

                }
                catch (Exception)
                {
                    MessageBox.Show("Please choose correct date, please be careful on Febuary (leap year)");
                    bCPPRenderInited = false;
                    return;
                }
                // An end equal to the start is accepted.
                if (m_n64EndTime < m_n64StartTime)
                {
                    MessageBox.Show("Please make sure that end time is bigger than start time");
                    bCPPRenderInited = false;
                    return;
                }
                // The controls stay locked until DoUIStop runs.
                ComboHD.IsEnabled = false;
                button_convert.Visibility = System.Windows.Visibility.Collapsed;
                button_stop.Visibility = System.Windows.Visibility.Visible;
                button_open.IsEnabled = false;
                m_bThreadFinished = false;
                // The renderer is null after a previous DoStop, so a new one opens the selected
                // drive. Otherwise the one opened by OnSelectionChanged is used.
                if (m_renderermp4 == null)
                {
                    m_renderermp4 = new IxnoZaRenderer();
                    m_renderermp4.OpenHD(m_nComboIndex);   //open new again
                }

                System.Console.WriteLine("{0}: {1}", "Start converting Time :", DateTime.Now.ToString());
                m_nDurationPerFile = UpDownDuration.Value.GetValueOrDefault();
                // Durations below 10 minutes, or an empty box, are raised to 10, then converted to
                // seconds. For example, 30 becomes 1800.
                m_nDurationPerFile = m_nDurationPerFile <= 10 ? 10 : m_nDurationPerFile;
                m_nDurationPerFile *= 60;

                InitProgressBar();
                if (m_ConvertThread.IsBusy)
                {
                    Trace.Write("Thread busy, waiting...");
                    m_ConvertThread.CancelAsync();
                    // This blocks until DoStop or AfterFinishConverted sets m_resetEvent. The busy
                    // worker is then replaced by a fresh one instead of being reused, and its late
                    // completion no longer runs AfterFinishConverted, which would stop this new
                    // conversion.
                    m_resetEvent.WaitOne();
                    m_ConvertThread.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(AfterFinishConverted);
                    System.Threading.Thread.Sleep(10);
                    DoInitConvertThread();
                }
                // A busy progress worker is cancelled and replaced without waiting. Its loop
                // ignores cancellation and ends only on m_bThreadFinished.
                if (m_ReadProgressThread.IsBusy)
                {
                    Trace.Write("Thread m_ReadProgressThread busy, waiting...");
                    m_ReadProgressThread.CancelAsync();
                    DoInitUpdateProgressThread();
                }

                // The convert worker starts before the poller. bCPPRenderInited is set only after
                // both have started.
                m_ConvertThread.RunWorkerAsync();
                m_ReadProgressThread.RunWorkerAsync();
               
                bCPPRenderInited = true;
            }
            else
            {
                MessageBox.Show("Please choose correct path");
                bCPPRenderInited = false;
                return;
            }
        }

        private void DoInitUpdateProgressThread()
        {
            m_ReadProgressThread = new IxnoZaBackgroundThread();
            m_ReadProgressThread.WorkerSupportsCancellation = true;

            m_ReadProgressThread.DoWork += new DoWorkEventHandler(DoReadProgress);
        }

        /// <summary>
        /// Polls every 10 ms and hands each value to the UI thread with a blocking Invoke. It stops
        /// when m_bThreadFinished is set or when an exception ends the loop.
        /// </summary>
        private void DoReadProgress(object sender, DoWorkEventArgs e)
        {

            try
            {
                while (!m_bThreadFinished)
                {
                    if (m_renderermp4 != null)
                    {
                        Int64 n64val = m_renderermp4.ReadCurrentProgress();
                        progress_convert.Dispatcher.Invoke(new UpdateProgressBarCallback(this.DoUpdateProgressBar), new object[] { n64val });
                    }
                    Thread.Sleep(10);
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine("EXCEPTION!!!!" + ex.Message);
            }

        }

        private void DoUpdateProgressBar(long lVal)
        {
            progress_convert.Value = lVal;

        }

        /// <summary>
        /// Runs ListenUSBPlugUplug once and has no cancellation.
        /// </summary>
        private void DoInitUSBPlugThread()
        {
            m_USBPlugUnplug = new IxnoZaBackgroundThread();
            m_USBPlugUnplug.DoWork += new DoWorkEventHandler(this.ListenUSBPlugUplug);
            m_USBPlugUnplug.RunWorkerAsync();
        }

        private void DoInitConvertThread()
        {
            m_ConvertThread = new IxnoZaBackgroundThread();
            m_ConvertThread.WorkerSupportsCancellation = true;

            m_ConvertThread.DoWork += new DoWorkEventHandler(DoConvert);
            m_ConvertThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(AfterFinishConverted);
        }

        /// <summary>
        /// Runs on the worker thread and blocks until the renderer returns. The end is passed as an
        /// inclusive bound and the duration in seconds. When it returns, the worker raises
        /// AfterFinishConverted.
        /// </summary>
        private void DoConvert(object sender, DoWorkEventArgs e)
        {
            if (m_renderermp4 != null)
            {
                m_renderermp4.DoConvertHDMP4(m_sPath, m_n64StartTime, m_n64EndTime - 1, m_nDurationPerFile);
            }
        }

        /// <summary>
        /// Runs both when a conversion ends and when the worker completes after a stop. It resets
        /// the state and UI, then releases m_resetEvent and does any deferred rescan.
        /// </summary>
        private void AfterFinishConverted(object sender, RunWorkerCompletedEventArgs e)
        {
            DoStop();
            DoUIStop();
            System.Console.WriteLine("{0}: {1}", "Finish converting Time :", DateTime.Now.ToString());
            // The message box is modal, so the reset event and the rescan below wait until it is
            // dismissed.
            System.Windows.MessageBox.Show("finish converting");

            int count = 0;
            // DoStop has just cleared bCPPRenderInited, so this usually does not loop. If the flag
            // is set again, count reaches 3 after two sleeps, which caps the wait at 900 ms.
            while (bCPPRenderInited && ((count+=1) < 3))
            {
                Thread.Sleep(450);
            }
            m_bThreadFinished = true;
            bCPPRenderInited = false;
            // Releases a Convert click that is waiting on a busy worker.
            m_resetEvent.Set();

            if (m_bDirtyPlug)
            {
                refreshDevice();
                m_bDirtyPlug = false;
            }

        }

        private void USBPlugged(object sender, EventArrivedEventArgs e)
        {
            // Insert and remove both lead to the same handler, and which one fired is not passed
            // on.
            Dispatcher.BeginInvoke(new DoCheckAvailableUSBCallback(this.DoUSBPlugOrUnplug));
        }

        private void USBUnPlugged(object sender, EventArrivedEventArgs e)
        {
            Dispatcher.BeginInvoke(new DoCheckAvailableUSBCallback(this.DoUSBPlugOrUnplug));
        }

        private void ListenUSBPlugUplug(object sender, DoWorkEventArgs e)
        {

            // WMI checks for new Win32_USBHub instances every 2 seconds, so a plug can be reported
            // up to about 2 s late.
            WqlEventQuery insertQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");

            insertWatcher = new ManagementEventWatcher(insertQuery);

            insertWatcher.EventArrived += new EventArrivedEventHandler(USBPlugged);

            // Start listening for events

            insertWatcher.Start();

            WqlEventQuery removeQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");

            removeWatcher = new ManagementEventWatcher(removeQuery);

            removeWatcher.EventArrived += new EventArrivedEventHandler(USBUnPlugged);

            // Start listening for events

            removeWatcher.Start();
            // Keeps the worker busy for 20,000,000 ms, about 5.6 hours. The watchers deliver their
            // events on their own threads, not on this one.
            System.Threading.Thread.Sleep(20000000);

        }
    }
}
