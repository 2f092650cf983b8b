using DaldaNo;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace iFileplay2
{
    /// <summary>
    /// VPlaybackFile.xaml 的互動邏輯
    /// </summary>
    public partial class VPlaybackFile : Window
    {
        //thread to update VideoStream.
        private IxnoZaBackgroundThread m_RenderThread;
        //Window array to show Preview.
        private Border[] m_csharpWnd;
        /// <summary>
        /// Label strip borders, one per channel, parallel to m_csharpWnd by index; highlighted
        /// together with the matching video tile.
        /// </summary>
        private Border[] m_csharpLbl;
        private DockPanel[] m_csharpDPanel;

        private IxnoZaVisualization m_Visual;

        private IxnoZaRenderer m_renderermp4;
        private IxnoZaCSharpRenderWindow m_cppWnd;
        private string m_sPath;


        //Boolean variable if open the UI
        public Boolean m_bIsOpen
        {
            get;
            private set;
        }


        //MAX Device support 16 now 
        private int m_nMAXDEVICE = 16;
        /// <summary>
        /// Number of DockWndMain rows; each row holds four channels, so 4 rows x 4 columns =
        /// m_nMAXDEVICE.
        /// </summary>
        private int m_nPanelDevice = 4;
        /// <summary>
        /// Tile names are built as prefix + (index + 1), so HWndCH1..HWndCH16 in the XAML must
        /// match these prefixes exactly.
        /// </summary>
        private string m_sCHName = "HWndCH";
        private string m_sLBName = "LblCH";
        private string m_sDPanelName = "DockWndMain";
        //brush for hightlight window
        private LinearGradientBrush m_HightlightBorder;
        private SolidColorBrush m_NormalBorder;

        public VPlaybackFile()
        {

            InitializeComponent();
            m_bIsOpen = false;

            m_Visual = new IxnoZaVisualization();
            m_Visual.Init(m_nMAXDEVICE);
            //Store HWND
            m_cppWnd = new IxnoZaCSharpRenderWindow(m_nMAXDEVICE);

            m_csharpWnd = new Border[m_nMAXDEVICE];
            m_csharpLbl = new Border[m_nMAXDEVICE];
            // Sized to m_nPanelDevice rows, not to m_nMAXDEVICE channels.
            m_csharpDPanel = new DockPanel[m_nPanelDevice];

            //Setting for hight light border 
            m_HightlightBorder = new LinearGradientBrush();
            m_HightlightBorder.GradientStops.Add(new GradientStop(Color.FromRgb(0x00, 0xC8, 0xFF), 0.0));
            m_HightlightBorder.GradientStops.Add(new GradientStop(Color.FromRgb(0x00, 0x8C, 0xFF), 0.5));
            m_HightlightBorder.GradientStops.Add(new GradientStop(Color.FromRgb(0x00, 0x28, 0xFF), 1.0));

            //Setting for normal border
            m_NormalBorder = Brushes.Gray;
        }


        //CLose event
        private void Window_Closed(object sender, EventArgs e)
        {
            //Here user not calling stop or disconnect,do something to shutdown here.
            if (null != m_renderermp4)
            {
                m_renderermp4.Stop();
                m_RenderThread.Abort();
                m_RenderThread.Dispose();
                //cleanup window
                ReInitWindow();
                m_renderermp4 = null;
            }
            button_play.IsEnabled = true;
            button_open.IsEnabled = true;
        }

        //When UI is Load this event will trigger
        private void On_UIReady(object sender, EventArgs e)
        {
            m_bIsOpen = true;

            //get the DockPanels and store it to array.
            for (int i = 0; i < m_nPanelDevice; i++)
            {
                string sDPName = m_sDPanelName + (i + 1).ToString();
                m_csharpDPanel[i] = (DockPanel)this.FindName(sDPName);
            }

            // Takes the size of the first row only, on the assumption that all four rows lay out
            // the same; ActualWidth is only valid after Loaded.
            Point p = new Point();
            p.X = m_csharpDPanel[0].ActualWidth - 10;
            p.Y = m_csharpDPanel[0].ActualHeight;
            m_Visual.SetParentWindow(p);
        }

        /// <summary>
        /// Rebuilds all sixteen native render windows at the tiles' current size; Clear must run
        /// first so m_cppWnd holds exactly one entry per channel, in channel order.
        /// </summary>
        private void ReInitWindow()
        {
            m_cppWnd.Clear();

            for (int i = 0; i < m_nMAXDEVICE; i++)
            {
                string sCHName = m_sCHName + (i + 1).ToString();
                Border bWnd = (Border)this.FindName(sCHName);
                string sLBName = m_sLBName + (i + 1).ToString();
                Border bLbl = (Border)this.FindName(sLBName);

                bWnd.Child = m_Visual.SetWindowResolutionOnChannel(i, (int)bWnd.ActualWidth, (int)bWnd.ActualHeight);
                // The index passed to AddWindow is implied by call order, so this loop must run
                // from channel 0 upward.
                m_cppWnd.AddWindow(m_Visual.GetWindowOnChannel(i).GetHWND, (int)bWnd.ActualWidth, (int)bWnd.ActualHeight);
                m_csharpWnd[i] = bWnd;
                m_csharpLbl[i] = bLbl;
            }
            m_Visual.SetWindow(m_csharpWnd, m_csharpLbl, m_csharpDPanel);
        }

        //Set the border to be highlight
        private void SetWindowHighlight(Border bWnd)
        {
            bWnd.BorderBrush = m_HightlightBorder;
        }

        //Set the border to be normal
        private void SetWindowNormal(Border bWnd)
        {
            bWnd.BorderBrush = m_NormalBorder;
        }

        /// <summary>
        /// Gives the tile's bounds relative to this window, so it can be compared with
        /// e.GetPosition(this).
        /// </summary>
        private Rect GetBorderRectangle(Border element)
        {
            // TranslatePoint gives window coordinates in device-independent units, as GetPosition
            // does, whatever the display scaling.
            Point p0 = element.TranslatePoint(new Point(0, 0), this);
            return new Rect(p0.X, p0.Y, element.ActualWidth, element.ActualHeight);
        }

        //Left mouse on,prepare for resizing window
        private void Window_LeftButton(object sender, MouseButtonEventArgs e)
        {
            // ClickCount counts 2 on a double click, 4 on a quadruple click, and so on; single
            // clicks fall through.
            if ((e.ClickCount % 2) == 0)
            {
                for (int i = 0; i < m_nMAXDEVICE; i++)
                {
                    string sCHName = m_sCHName + (i + 1).ToString();
                    string sLBName = m_sLBName + (i + 1).ToString();
                    Border bWnd = (Border)this.FindName(sCHName);
                    Border bLbl = (Border)this.FindName(sLBName);

                    if (GetBorderRectangle(bWnd).Contains(e.GetPosition(this)))
                    {
                        // DoResize toggles between the enlarged tile and the grid; the result
                        // tells the renderer which mode to use.
                        bool isResize = m_Visual.DoResize();
                        if (null != m_renderermp4)
                        {
                            m_renderermp4.Resize(isResize, i);
                        }

                        // When enlarged, the first label shows the chosen channel; when back in
                        // the grid it shows CH1 again.
                        lblNameCH1.Content = isResize ? "CH" + (i + 1) : "CH1";
                        break;
                    }
                }
            }
        }

        //When mouse Move,highlight the window that mouse present.
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            for (int i = 0; i < m_nMAXDEVICE; i++)
            {
                string sCHName = m_sCHName + (i + 1).ToString();
                string sLBName = m_sLBName + (i + 1).ToString();
                Border bWnd = (Border)this.FindName(sCHName);
                Border bLbl = (Border)this.FindName(sLBName);
                // Every tile is reset on each move, so at most one tile and its label stay
                // highlighted.
                if (!GetBorderRectangle(bWnd).Contains(e.GetPosition(this)))
                {
                    if (null != bWnd) SetWindowNormal(bWnd);
                    if (null != bLbl) SetWindowNormal(bLbl);
                }
                else
                {
                    if (null != bWnd) SetWindowHighlight(bWnd);
                    if (null != bLbl) SetWindowHighlight(bLbl);
                }
            }

        }

        private void Button_Open_Click(object sender, RoutedEventArgs e)
        {
            // Create OpenFileDialog 
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            // Set filter for file extension and default file extension 
            dlg.DefaultExt = ".irf";
            dlg.Filter = "IRF Files (*.irf)|*.irf";


            // Display OpenFileDialog by calling ShowDialog method 
            if (dlg.ShowDialog() == false)
                return;

            // Get the selected file name and display in a TextBox 
            string filename = dlg.FileName;
            label_open.Content = filename;

            // Opening a file replaces every registered render window, as ReInitWindow does.
            m_cppWnd.Clear();


            for (int i = 0; i < m_nMAXDEVICE; i++)
            {
                string sCHName = m_sCHName + (i + 1).ToString();
                Border bWnd = (Border)this.FindName(sCHName);
                string sLBName = m_sLBName + (i + 1).ToString();
                Border bLbl = (Border)this.FindName(sLBName);

                bWnd.Child = m_Visual.SetWindowResolutionOnChannel(i, (int)bWnd.ActualWidth, (int)bWnd.ActualHeight);
                m_cppWnd.AddWindow(m_Visual.GetWindowOnChannel(i).GetHWND, (int)bWnd.ActualWidth, (int)bWnd.ActualHeight);
                m_csharpWnd[i] = bWnd;
                m_csharpLbl[i] = bLbl;
            }
            m_Visual.SetWindow(m_csharpWnd, m_csharpLbl, m_csharpDPanel);
        }

        //Stop Playback
        private void Button_Stop_Click(object sender, RoutedEventArgs e)
        {
            if (null != m_renderermp4)
            {
                //Stop should dispose the Borders and cameras
                m_renderermp4.Stop();
                m_renderermp4.StopIRF();
                // The cancel covers a worker that has not started yet; Abort, one that has.
                m_RenderThread.CancelAsync();
                m_RenderThread.Abort();
                m_RenderThread.Dispose();
                //cleanup window
                ReInitWindow();
                m_renderermp4 = null;
            }
            button_play.IsEnabled = true;
            button_open.IsEnabled = true;
        }

        //Playback irf video
        private void Button_Playback_Click(object sender, RoutedEventArgs e)
        {
            // Content is "" until a file is opened, so the extension check rejects the click.
            string sPath = (string)label_open.Content;

            // The match is case-sensitive, so ".IRF" is refused.
            if (!sPath.EndsWith(".irf"))
            {
                MessageBox.Show("Please select irf file", "irf file only");
                return;
            }

            m_sPath = sPath;
            // The renderer is created here, before the worker starts, so that a Stop clicked at
            // once finds it and stops the playback.
            if (null == m_renderermp4)
            {
                m_renderermp4 = new IxnoZaRenderer();
            }
            m_RenderThread = new IxnoZaBackgroundThread();
            m_RenderThread.WorkerSupportsCancellation = true;
            m_RenderThread.DoWork += new DoWorkEventHandler(DoRender);
            m_RenderThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(AfterFinishRender);
            m_RenderThread.RunWorkerAsync();

            button_play.IsEnabled = false;
            button_open.IsEnabled = false;
        }

        //File Playback window closing
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the close keeps this window object and its renderer reusable; it is
            // hidden, not destroyed.
            e.Cancel = true;//Close form need cancel or app.exit
            this.Visibility = Visibility.Hidden;
        }

        //below code can render the video to screen
        private void DoRender(object sender, DoWorkEventArgs e)
        {
            // This runs on the background thread; Button_Playback_Click has already created the
            // renderer, unless a Stop came first.
            if (((IxnoZaBackgroundThread)sender).CancellationPending)
            {
                return;
            }
            if (null == m_renderermp4)
            {
                m_renderermp4 = new IxnoZaRenderer();
            }
            // This blocks until the file has been read to the end or the renderer is stopped; only
            // then does AfterFinishRender run.
            m_renderermp4.DoRenderIRF(m_cppWnd, m_sPath);
        }

        /// <summary>
        /// This runs back on the UI thread, so tile rebuilding and button changes are allowed here.
        /// </summary>
        private void AfterFinishRender(object sender, RunWorkerCompletedEventArgs e)
        {
            MessageBox.Show("Finish reading file");
            // The native windows are rebuilt so the tiles stop showing the last frame.
            ReInitWindow();
            button_play.IsEnabled = true;
            button_open.IsEnabled = true;
        }
    }
}
