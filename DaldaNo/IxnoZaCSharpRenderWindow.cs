using System;
using System.Runtime.InteropServices;

namespace DaldaNo
{
    public class IxnoZaCSharpRenderWindow : IDisposable
    {
        #region public member functions

        /** @brief Constructs a window list for the given number of channels.
        *  @param [in] nCHNumber Number of channels.
        */
        public IxnoZaCSharpRenderWindow(int nCHNumber)
        {
            // All three arrays have one slot per channel. AddWindow fills them in order, and a
            // call beyond nCHNumber throws IndexOutOfRangeException.
            m_nCHNumber = nCHNumber;
            m_nCurSize = 0;
            m_hwnd = new IntPtr[nCHNumber];
            m_nWindowWidth = new int[nCHNumber];
            m_nWindowHeight = new int[nCHNumber];
        }
        public IxnoZaCSharpRenderWindow()
        {
            m_nCHNumber = 1;
            m_nCurSize = 0;
            m_hwnd = new IntPtr[m_nCHNumber];
            m_nWindowWidth = new int[m_nCHNumber];
            m_nWindowHeight = new int[m_nCHNumber];
        }
        /** @brief Add handles that hold video of each channel and video width - height
        *  @param [in] pWindow A Windows window handle, which would been held.
        *  @param [in] nWidth Window width.
        *  @param [in] nHeight Window height.
        */
        public void AddWindow(IntPtr pWindow, int nWidth, int nHeight)
        {
            // m_nCurSize is both the next free slot and the count of valid entries.
            m_hwnd[m_nCurSize] = pWindow;
            m_nWindowWidth[m_nCurSize] = nWidth;
            m_nWindowHeight[m_nCurSize] = nHeight;
            ++m_nCurSize;
        }

        /** @brief Reset the number of added windows.
        */
        public void Clear()
        {
            // Only the count is reset. Old entries stay in the arrays until later AddWindow calls
            // overwrite them.
            m_nCurSize = 0;
        }
        #endregion

        #region private member functions
        protected virtual void Dispose(bool disposing)
        {
            // The arrays are dropped only on an explicit Dispose. With false, nothing is released.
            if (disposing)
            {
                ReleaseArrays();
            }
        }

        private void ReleaseArrays()
        {
            if (null != m_hwnd)
            {
                m_hwnd = null;
            }

            if (null != m_nWindowWidth)
            {
                m_nWindowWidth = null;
            }

            if (null != m_nWindowHeight)
            {
                m_nWindowHeight = null;
            }
        }
        #endregion

        #region public properties
        /// <summary>
        /// This returns the internal array itself at its full length. Only the first getSize()
        /// entries were set since the last Clear.
        /// </summary>
        public IntPtr[] getWindow()
        {
            return m_hwnd;
        }
        public int[] getWidth()
        {
            return m_nWindowWidth;
        }
        public int[] getHeight()
        {
            return m_nWindowHeight;
        }
        public int getSize()
        {
            return m_nCurSize;
        }
        #endregion

        #region data members
        private IntPtr[] m_hwnd;
        private int[] m_nWindowWidth;
        private int[] m_nWindowHeight;
        private int m_nCHNumber;
        private int m_nCurSize;
        #endregion

        public void Dispose()
        {
            Dispose(true);
            // Dispose has already done all the cleanup, so finalization is not needed.
            GC.SuppressFinalize(this);
        }


    }


    public class IxnoZaRenderer : IDisposable
    {
        #region public member functions


        public IxnoZaRenderer()
        {

        }

        public unsafe int GetTimeStampLast(int nIndex)
        {

            return NativeMethods.GetTimeStampLast(m_render, nIndex);
        }
        public unsafe int GetTimeStamp(int nIndex)
        {
            return NativeMethods.GetTimeStamp(m_render, nIndex);
        }

        public unsafe bool CheckAvailableHardDrive(int nHDNum)
        {
            return NativeMethods.CheckAvailableHardDrive(m_render, nHDNum);
        }
        /** @brief IRF convert to mp4.
        *  @param [in] sPath IRF file path.
        *  @param [in] sFileName convert to mp4 file name.
        */
        public unsafe void DoConvertIRFMP4(string sPath, string sFileName)
        {
            if (null == m_render)
            {
                // The native renderer is created lazily on first use. Raw storage is allocated
                // first and then constructed in place, and m_render is set only after construction
                // returns.
                IxnoZaCSharpRenderer* emRender = (IxnoZaCSharpRenderer*)NativeMethods.new_(33199656u);
                bool constructed = false;
                IxnoZaCSharpRenderer* created;
                try
                {
                    created = (null != emRender) ? NativeMethods.ConstructRenderer(emRender) : null;
                    constructed = true;
                }
                finally
                {
                    // This is reached only when ConstructRenderer threw, so the raw storage is
                    // returned here instead of being left allocated with no owner.
                    if (!constructed)
                    {
                        NativeMethods.delete(emRender);
                    }
                }
                m_render = created;
            }

            // The native converter takes ANSI char pointers, so the path is copied to unmanaged
            // memory. Characters outside the ANSI code page may not survive the conversion.
            sbyte* pathPtr = (sbyte*)Marshal.StringToHGlobalAnsi(sPath);
            // The pointer is kept in caPath so that the next call or FreeResources can release the
            // buffer with FreeHGlobal; the same holds for caFileName.
            Marshal.FreeHGlobal(new IntPtr(caPath));
            caPath = pathPtr;
            sbyte* fileNamePtr = (sbyte*)Marshal.StringToHGlobalAnsi(sFileName);
            Marshal.FreeHGlobal(new IntPtr(caFileName));
            caFileName = fileNamePtr;
            NativeMethods.ConvertIrfToMP4(m_render, caPath, caFileName);
        }
        /** @brief HD convert to mp4.
        *  @param [in] sPath HD file path.
        *  @param [in] n64TimeStampStart start time - TimeStamp.
        *  @param [in] n64TimeStampEnd   end time - TimeStamp.
        *  @param [in] nDurationPerFile MP4 file duration.
        */
        public unsafe void DoConvertHDMP4(string sPath, long n64TimeStampStart, long n64TimeStampEnd, int nDurationPerFile)
        {
            if (null == m_render)
            {
                IxnoZaCSharpRenderer* emRender = (IxnoZaCSharpRenderer*)NativeMethods.new_(33199656u);
                bool constructed = false;
                IxnoZaCSharpRenderer* created;
                try
                {
                    created = (null != emRender) ? NativeMethods.ConstructRenderer(emRender) : null;
                    constructed = true;
                }
                finally
                {
                    if (!constructed)
                    {
                        NativeMethods.delete(emRender);
                    }
                }
                m_render = created;
            }

            sbyte* pathPtr = (sbyte*)Marshal.StringToHGlobalAnsi(sPath);
            Marshal.FreeHGlobal(new IntPtr(caPath));
            caPath = pathPtr;
            NativeMethods.ConvertHDToMP4(m_render, caPath, n64TimeStampStart, n64TimeStampEnd, nDurationPerFile);
        }
        /** @brief Play IRF file into the render windows.
        *  @param [in] pWindow Windows that hold video of each channel.
        *  @param [in] sPath IRF file path.
        */
        public unsafe void DoRenderIRF(IxnoZaCSharpRenderWindow pWindow, string sPath)
        {
            if (null == m_render)
            {
                IxnoZaCSharpRenderer* emRender = (IxnoZaCSharpRenderer*)NativeMethods.new_(33199656u);
                bool constructed = false;
                IxnoZaCSharpRenderer* created;
                try
                {
                    created = (null != emRender) ? NativeMethods.ConstructRenderer(emRender) : null;
                    constructed = true;
                }
                finally
                {
                    if (!constructed)
                    {
                        NativeMethods.delete(emRender);
                    }
                }
                m_render = created;
            }

            sbyte* pathPtr = (sbyte*)Marshal.StringToHGlobalAnsi(sPath);
            Marshal.FreeHGlobal(new IntPtr(caPath));
            caPath = pathPtr;
            fixed (IntPtr* pHwnd = pWindow.getWindow())
            fixed (int* pWidth = pWindow.getWidth())
            fixed (int* pHeight = pWindow.getHeight())
            {
                NativeMethods.RenderIRF(m_render, pHwnd, pWidth, pHeight, pWindow.getSize(), caPath);
            }
        }
        /** @brief Progress.
        *  @return Progress, or 0 when there is no renderer.
        */
        public unsafe long ReadCurrentProgress()
        {
            // This returns 0 both before any conversion and after StopHD or StopIRF have destroyed
            // the renderer.
            IxnoZaCSharpRenderer* render = m_render;
            if (null == render)
            {

                return 0L;
            }

            return NativeMethods.ReadCurrentProgress(render);
        }
        /** @brief Open HD file.
        *  @param [in] nHDNum HD number.
        */
        public unsafe void OpenHD(int nHDNum)
        {
            if (null == m_render)
            {
                IxnoZaCSharpRenderer* emRender = (IxnoZaCSharpRenderer*)NativeMethods.new_(33199656u);
                bool constructed = false;
                IxnoZaCSharpRenderer* created;
                try
                {
                    created = (null != emRender) ? NativeMethods.ConstructRenderer(emRender) : null;
                    constructed = true;
                }
                finally
                {
                    if (!constructed)
                    {
                        NativeMethods.delete(emRender);
                    }
                }
                m_render = created;
            }
            NativeMethods.OpenHD(m_render, nHDNum);
        }
        /** @brief Scan number of available hard disk.
        */
        public unsafe int DoScanHD()
        {
            return NativeMethods.DoScanHD(m_render);
        }
        /** @brief Stop action.
        */
        public unsafe void Stop()
        {

            // With no renderer this does nothing. Unlike StopHD and StopIRF, it keeps the renderer
            // alive.
            IxnoZaCSharpRenderer* render = m_render;
            if (null == render)
            {

                return;
            }

            NativeMethods.Stop(render);

        }

        public unsafe void onlyCloseHandle()
        {
            NativeMethods.onlyCloseHandle(m_render);
        }

        public unsafe void StopHD()
        {
            IxnoZaCSharpRenderer* render = m_render;
            if (null == render)
            {

                return;
            }

            NativeMethods.StopHD(render);
            IxnoZaCSharpRenderer* emRender = m_render;
            if (null != emRender)
            {
                // After stopping, the renderer is destroyed and m_render is cleared, so the next
                // OpenHD or DoConvert call builds a new one.
                NativeMethods.DestroyRenderer(emRender);
                NativeMethods.delete(emRender);
            }

            m_render = null;


        }
        public unsafe void StopIRF()
        {
            IxnoZaCSharpRenderer* render = m_render;
            if (null == render)
            {

                return;
            }

            // The same rule as StopHD applies: the renderer does not outlive the stop, and the
            // next conversion starts from a fresh instance.
            NativeMethods.StopIRF(render);
            IxnoZaCSharpRenderer* emRender = m_render;
            if (null != emRender)
            {
                NativeMethods.DestroyRenderer(emRender);
                NativeMethods.delete(emRender);
            }
            

            m_render = null;


        }
        /** @brief actively read one pack of frame data.
        *  @param [int] bIsHQ whether I need to read HQ stream.
        */
        public unsafe void ReadHQ(bool bIsHQ)
        {
            IxnoZaCSharpRenderer* render = m_render;
            if (null == render)
            {

                return;
            }

            NativeMethods.ReadHQ(render, bIsHQ);
        }
        /** @brief Resized render.
        *  @param [in] isResized Whether need to be resized.
        *  @param [in] nChannel Channel.
        */
        public unsafe void Resize(bool isResized, int nChannel)
        {
            NativeMethods.Resize(m_render, isResized, nChannel);
        }
        public unsafe void SetSpeed(double dSpeed)
        {
            IxnoZaCSharpRenderer* render = m_render;
            if (null == render)
            {

                return;
            }

            NativeMethods.SetSpeed(render, dSpeed);
        }
        #endregion

        #region private member functions
        /// <summary>
        /// The native renderer and the last path and file name buffers are released only when
        /// Dispose() is called, because this class declares no finalizer.
        /// </summary>
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                FreeResources();
            }
        }
        private unsafe void FreeResources()
        {
            IxnoZaCSharpRenderer* emRender = m_render;
            if (null != emRender)
            {
                // Teardown must run before the storage is freed, because the renderer is still
                // used during DestroyRenderer.
                NativeMethods.DestroyRenderer(emRender);
                NativeMethods.delete(emRender);
                m_render = null;
            }

            // caPath and caFileName are reset to null so that a second call does not free the same
            // blocks again.
            Marshal.FreeHGlobal(new IntPtr(caPath));
            caPath = null;
            Marshal.FreeHGlobal(new IntPtr(caFileName));
            caFileName = null;

        }
        #endregion
        #region data members
        public unsafe IxnoZaCSharpRenderer* m_render;
        public unsafe sbyte* caPath;
        public unsafe sbyte* caFileName;
        #endregion
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
