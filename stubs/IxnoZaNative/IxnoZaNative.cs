// Stand-in for DaldaNo's native (C++) half: the recorder's renderer, IRF decoder, MP4 writer and
// recorder-drive reader, which are not rebuilt here. It draws nothing and encodes nothing: it reads
// IRF data block by block, copies what it read into the .mp4 files it writes, and reads a recorder
// drive from a folder (HD<n> under the folder named by IXNOZA_HD_ROOT, see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DaldaNo
{
    /** @brief The native renderer. Its state is kept by NativeMethods under the renderer's address,
    *  so a call with a renderer that is already gone finds nothing instead of reading freed memory.
    */
    public struct IxnoZaCSharpRenderer
    {
    }

    /** @brief The native functions that IxnoZaRenderer calls.
    */
    public static unsafe class NativeMethods
    {
        private const int m_nBlockSize = 65536;
        /** @brief A player's pace at speed 1: one block every 40 ms. */
        private const double m_dBlockMilliseconds = 40.0;

        private class Recording
        {
            public long m_n64Start;
            public long m_n64End;
            public string m_sFile;
        }

        private class RendererState
        {
            /** @brief Held while work runs, so that a stop can wait for the work to return. */
            public readonly object m_work = new object();
            public volatile bool m_bStop;
            public long m_n64Progress;
            public double m_dSpeed = 1.0;
            public bool m_bIsHQ;
            public bool m_bIsResized;
            public int m_nChannel;
            public string m_sDrive;
            public List<Recording> m_recordings = new List<Recording>();
        }

        private static readonly Dictionary<IntPtr, RendererState> m_states = new Dictionary<IntPtr, RendererState>();

        private static RendererState State(IxnoZaCSharpRenderer* render)
        {
            lock (m_states)
            {
                RendererState state;
                m_states.TryGetValue((IntPtr)render, out state);
                return state;
            }
        }

        public static void* new_(uint nSize)
        {
            return (void*)Marshal.AllocHGlobal((IntPtr)(long)nSize);
        }

        public static void delete(void* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }

        public static IxnoZaCSharpRenderer* ConstructRenderer(IxnoZaCSharpRenderer* render)
        {
            lock (m_states)
            {
                m_states[(IntPtr)render] = new RendererState();
            }
            return render;
        }

        /** @brief Ends any running work, then drops the renderer's state. */
        public static void DestroyRenderer(IxnoZaCSharpRenderer* render)
        {
            StopAndWait(render);
            lock (m_states)
            {
                m_states.Remove((IntPtr)render);
            }
        }

        /** @brief Asks running work to return, without waiting for it. */
        public static void Stop(IxnoZaCSharpRenderer* render)
        {
            RendererState state = State(render);
            if (null != state)
            {
                state.m_bStop = true;
            }
        }

        public static void StopIRF(IxnoZaCSharpRenderer* render)
        {
            StopAndWait(render);
        }

        public static void StopHD(IxnoZaCSharpRenderer* render)
        {
            StopAndWait(render);
        }

        private static void StopAndWait(IxnoZaCSharpRenderer* render)
        {
            Stop(render);
            RendererState state = State(render);
            if (null != state)
            {
                lock (state.m_work)
                {
                }
            }
        }

        public static long ReadCurrentProgress(IxnoZaCSharpRenderer* render)
        {
            RendererState state = State(render);
            return (null == state) ? 0L : Interlocked.Read(ref state.m_n64Progress);
        }

        public static void ReadHQ(IxnoZaCSharpRenderer* render, bool bIsHQ)
        {
            State(render).m_bIsHQ = bIsHQ;
        }

        public static void Resize(IxnoZaCSharpRenderer* render, bool isResized, int nChannel)
        {
            RendererState state = State(render);
            if (null != state)
            {
                state.m_bIsResized = isResized;
                state.m_nChannel = nChannel;
            }
        }

        public static void SetSpeed(IxnoZaCSharpRenderer* render, double dSpeed)
        {
            State(render).m_dSpeed = dSpeed;
        }

        /** @brief Reads path + fileName to its end, or until a Stop, into the .mp4 of the same name
        *  beside it. The progress is the count of bytes read.
        */
        public static void ConvertIrfToMP4(IxnoZaCSharpRenderer* render, sbyte* path, sbyte* fileName)
        {
            RendererState state = State(render);
            string sInput = new string(path) + new string(fileName);
            lock (state.m_work)
            {
                BeginWork(state, 0L);
                using (FileStream input = File.OpenRead(sInput))
                using (FileStream output = File.Create(Path.ChangeExtension(sInput, ".mp4")))
                {
                    CopyBlocks(state, input, output, false, true);
                }
            }
        }

        /** @brief Plays the IRF file at path into the first nSize windows. Nothing is drawn: the file
        *  is read one block at a time at a player's pace, scaled by SetSpeed, to its end or a Stop.
        */
        public static void RenderIRF(IxnoZaCSharpRenderer* render, IntPtr* pHwnd, int* pWidth, int* pHeight, int nSize, sbyte* path)
        {
            RendererState state = State(render);
            lock (state.m_work)
            {
                BeginWork(state, 0L);
                using (FileStream input = File.OpenRead(new string(path)))
                {
                    CopyBlocks(state, input, Stream.Null, true, true);
                }
            }
        }

        /** @brief A drive is there when the folder HD<nHDNum + 1> exists under IXNOZA_HD_ROOT. It
        *  needs no renderer.
        */
        public static bool CheckAvailableHardDrive(IxnoZaCSharpRenderer* render, int nHDNum)
        {
            return Directory.Exists(DriveFolder(nHDNum));
        }

        public static void OpenHD(IxnoZaCSharpRenderer* render, int nHDNum)
        {
            State(render).m_sDrive = DriveFolder(nHDNum);
        }

        public static void onlyCloseHandle(IxnoZaCSharpRenderer* render)
        {
            RendererState state = State(render);
            if (null != state)
            {
                state.m_sDrive = null;
                state.m_recordings = new List<Recording>();
            }
        }

        /** @brief Lists the open drive's recordings by start time.
        *  @return The number of recordings.
        */
        public static int DoScanHD(IxnoZaCSharpRenderer* render)
        {
            RendererState state = State(render);
            if (null == state)
            {
                return 0;
            }
            state.m_recordings = Scan(state.m_sDrive);
            return state.m_recordings.Count;
        }

        public static int GetTimeStamp(IxnoZaCSharpRenderer* render, int nIndex)
        {
            Recording recording = RecordingAt(render, nIndex);
            return (null == recording) ? 0 : (int)recording.m_n64Start;
        }

        public static int GetTimeStampLast(IxnoZaCSharpRenderer* render, int nIndex)
        {
            Recording recording = RecordingAt(render, nIndex);
            return (null == recording) ? 0 : (int)recording.m_n64End;
        }

        /** @brief Writes folder + <slice start>.mp4 for each nDurationPerFile slice of
        *  [n64Start, n64End], holding the data of the open drive's recordings that overlap the
        *  slice. The progress is the start of the slice being written, and n64End at the end.
        */
        public static void ConvertHDToMP4(IxnoZaCSharpRenderer* render, sbyte* folder, long n64Start, long n64End, int nDurationPerFile)
        {
            RendererState state = State(render);
            string sFolder = new string(folder);
            lock (state.m_work)
            {
                BeginWork(state, n64Start);
                List<Recording> recordings = Scan(state.m_sDrive);
                for (long n64Slice = n64Start; n64Slice <= n64End && !state.m_bStop; n64Slice += nDurationPerFile)
                {
                    Interlocked.Exchange(ref state.m_n64Progress, n64Slice);
                    long n64SliceEnd = Math.Min(n64Slice + nDurationPerFile - 1, n64End);
                    using (FileStream output = File.Create(sFolder + n64Slice + ".mp4"))
                    {
                        foreach (Recording recording in recordings)
                        {
                            if (recording.m_n64Start <= n64SliceEnd && recording.m_n64End >= n64Slice)
                            {
                                using (FileStream input = File.OpenRead(recording.m_sFile))
                                {
                                    CopyBlocks(state, input, output, false, false);
                                }
                            }
                        }
                    }
                }
                if (!state.m_bStop)
                {
                    Interlocked.Exchange(ref state.m_n64Progress, n64End);
                }
            }
        }

        private static void BeginWork(RendererState state, long n64Progress)
        {
            state.m_bStop = false;
            Interlocked.Exchange(ref state.m_n64Progress, n64Progress);
        }

        private static void CopyBlocks(RendererState state, Stream input, Stream output, bool bPaced, bool bCountBytes)
        {
            byte[] block = new byte[m_nBlockSize];
            int nRead;
            while (!state.m_bStop && 0 < (nRead = input.Read(block, 0, m_nBlockSize)))
            {
                output.Write(block, 0, nRead);
                if (bCountBytes)
                {
                    Interlocked.Add(ref state.m_n64Progress, nRead);
                }
                if (bPaced)
                {
                    Thread.Sleep((int)(m_dBlockMilliseconds / state.m_dSpeed));
                }
            }
        }

        private static string DriveFolder(int nHDNum)
        {
            string sRoot = Environment.GetEnvironmentVariable("IXNOZA_HD_ROOT");
            return (null == sRoot) ? null : Path.Combine(sRoot, "HD" + (nHDNum + 1));
        }

        /** @brief Recordings are the drive's files named <start>-<end>.irf, in Unix seconds. */
        private static List<Recording> Scan(string sDrive)
        {
            List<Recording> recordings = new List<Recording>();
            if (Directory.Exists(sDrive))
            {
                foreach (string sFile in Directory.GetFiles(sDrive, "*.irf"))
                {
                    string[] times = Path.GetFileNameWithoutExtension(sFile).Split('-');
                    Recording recording = new Recording();
                    recording.m_sFile = sFile;
                    if (2 == times.Length && long.TryParse(times[0], out recording.m_n64Start) && long.TryParse(times[1], out recording.m_n64End))
                    {
                        recordings.Add(recording);
                    }
                }
            }
            recordings.Sort((a, b) => a.m_n64Start.CompareTo(b.m_n64Start));
            return recordings;
        }

        private static Recording RecordingAt(IxnoZaCSharpRenderer* render, int nIndex)
        {
            RendererState state = State(render);
            if (null == state || nIndex < 0 || nIndex >= state.m_recordings.Count)
            {
                return null;
            }
            return state.m_recordings[nIndex];
        }
    }
}
