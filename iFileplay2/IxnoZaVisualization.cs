/*
 * Keeps one IxnoZaHWND per channel, each created with a given width and height, and resizes the
 * supplied Border and DockPanel arrays for display. Init must run first because it allocates the
 * channel array. SetWindow and SetParentWindow supply the controls and size that DoResize uses.
 * The isResized flag picks which layout DoResize applies, then flips after each call.
 */
using System.Windows;
using System.Windows.Controls;
namespace iFileplay2
{
    /// <summary>
    /// Holds one IxnoZaHWND per channel and switches the panels between a grid of all channels and
    /// channel 0 enlarged over the parent area.
    /// </summary>
    public class IxnoZaVisualization
    {
        /// <summary>
        /// Entries stay null until SetWindowResolutionOnChannel creates them, so GetWindowOnChannel
        /// can return null.
        /// </summary>
        private IxnoZaHWND[] m_IxnoZaHWndControl;
        private int m_nCHSize;
        private Point m_ParentResolution;
        /// <summary>
        /// The three control arrays are indexed by channel and need at least m_nCHSize entries
        /// each.
        /// </summary>
        private Border[] m_hwndUI;
        private Border[] m_lblUI;
        private DockPanel[] m_dPanel;
        public IxnoZaVisualization()
        {
            m_nCHSize = 0;
        }
        public void Init(int nChannelNum)
        {
            m_nCHSize = nChannelNum;
            m_IxnoZaHWndControl = new IxnoZaHWND[nChannelNum];

        }
        public void SetParentWindow(Point pWindowSize)
        {
            m_ParentResolution = pWindowSize;
        }
        public void SetWindow(Border[] hWND, Border[] lbl, DockPanel[] dPanel)
        {
            m_hwndUI = hWND;
            m_lblUI = lbl;
            m_dPanel = dPanel;
        }
        public IxnoZaHWND SetWindowResolutionOnChannel(int nChannel ,int nWidth,int nHeight)
        {
            // Replaces any earlier instance for this channel; an index outside the Init size
            // throws IndexOutOfRangeException.
            m_IxnoZaHWndControl[nChannel] = new IxnoZaHWND(nWidth,nHeight);
            return m_IxnoZaHWndControl[nChannel];
        }
        public IxnoZaHWND GetWindowOnChannel(int nChannel)
        {
            
            return m_IxnoZaHWndControl[nChannel];
        }

        /// <summary>
        /// Defaults to false, so the first DoResize enlarges channel 0.
        /// </summary>
        private bool isResized;
        public void SetResize(bool bIsResized) 
        {
            isResized = bIsResized;
        }

        public bool DoResize() 
        {
            if (isResized)
            {
                if (m_hwndUI != null)
                {
                    for (int i = 1; i < m_nCHSize; i++)
                    {
                        m_hwndUI[i].Visibility = Visibility.Visible;
                        m_lblUI[i].Visibility = Visibility.Visible;
                    }
                    // Channel 0 copies channel 1's sizes, so this layout needs at least two
                    // channels.
                    m_hwndUI[0].Width = m_hwndUI[1].Width;
                    m_lblUI[0].Width = m_lblUI[1].Width;
                    m_hwndUI[0].Height = m_hwndUI[1].Height;
                    m_dPanel[0].Height = m_dPanel[1].Height;
                }
            }
            else
            {
                if (m_hwndUI != null)
                {
                    m_hwndUI[0].Width = m_ParentResolution.X;
                    m_lblUI[0].Width = m_ParentResolution.X;
                    // Height is four times the parent Y plus 60; for Y = 200 that is 860.
                    m_hwndUI[0].Height = 4 * (m_ParentResolution.Y) + 60;
                    m_dPanel[0].Height = 4 * (m_ParentResolution.Y) + 60;

                    for (int i = 1; i < m_nCHSize; i++)
                    {
                        m_hwndUI[i].Visibility = Visibility.Hidden;
                        m_lblUI[i].Visibility = Visibility.Hidden;
                    }
                }
            }

            // Flipping makes successive calls alternate, and the return value is the layout the
            // next call will apply.
            isResized = !isResized;

            return isResized;
        }
    }
}
