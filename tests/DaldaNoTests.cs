/*
 * Tests of the DaldaNo renderer wrapper and its window list, run against the native methods, which
 * read IRF data block by block and copy it into .mp4 files. Each test builds its input files in a
 * fresh temporary folder and checks the output bytes and the progress the renderer reports. Waits
 * and timeouts are used only where playback is paced.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DaldaNo;
using Xunit;

namespace Tests
{
    public class DaldaNoTests
    {
        private static string NewFolder()
        {
            // The trailing separator lets callers append file names with plain string
            // concatenation.
            string sFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(sFolder);
            return sFolder;
        }

        private static byte[] WriteFile(string sPath, int nSize)
        {
            byte[] data = new byte[nSize];
            // Seeding with the size makes files of different sizes hold different bytes, so the
            // expected output names its source file.
            new Random(nSize).NextBytes(data);
            File.WriteAllBytes(sPath, data);
            return data;
        }

        private static IxnoZaCSharpRenderWindow SixteenWindows()
        {
            // Sixteen fake handles, numbered from 1, sized 320x240. Only their count and values
            // matter, since playback draws nothing.
            IxnoZaCSharpRenderWindow windows = new IxnoZaCSharpRenderWindow(16);
            for (int i = 0; i < 16; i++)
            {
                windows.AddWindow(new IntPtr(i + 1), 320, 240);
            }
            return windows;
        }

        [Fact]
        public void ConvertIRFMP4_ReadsTheWholeFileIntoTheMP4()
        {
            string sFolder = NewFolder();
            byte[] data = WriteFile(sFolder + "rec.irf", 200000);
            using (IxnoZaRenderer renderer = new IxnoZaRenderer())
            {
                // The conversion runs on this thread and returns at the end of the file, so
                // progress must equal the byte count: 200000.
                renderer.DoConvertIRFMP4(sFolder, "rec.irf");

                Assert.Equal(data.Length, renderer.ReadCurrentProgress());
                Assert.Equal(data, File.ReadAllBytes(sFolder + "rec.mp4"));
            }
        }

        [Fact]
        public void ConvertHDMP4_WritesOneFilePerSliceOfTheScannedRange()
        {
            string sRoot = NewFolder();
            // The drive root is read from this process-wide variable each time a drive folder is
            // built, so it must be set before the checks below.
            Environment.SetEnvironmentVariable("IXNOZA_HD_ROOT", sRoot);
            Directory.CreateDirectory(sRoot + "HD2");
            // The later recording is written first, so that index 0 being 1000 shows the scan
            // sorts by start time.
            byte[] second = WriteFile(sRoot + "HD2/1600-2399.irf", 1000);
            byte[] first = WriteFile(sRoot + "HD2/1000-1599.irf", 2000);
            string sOut = NewFolder();
            using (IxnoZaRenderer renderer = new IxnoZaRenderer())
            {
                Assert.True(renderer.CheckAvailableHardDrive(1));
                // Drive numbers start at 0 and map to folder HD<n+1>: 1 finds HD2, and 0 looks for
                // HD1, which does not exist.
                Assert.False(renderer.CheckAvailableHardDrive(0));

                renderer.OpenHD(1);
                int nCount = renderer.DoScanHD();
                Assert.Equal(2, nCount);
                Assert.Equal(1000, renderer.GetTimeStamp(0));
                Assert.Equal(2399, renderer.GetTimeStampLast(nCount - 1));

                // Slices of 600 from 1000 give 1000-1599, which only the first recording overlaps;
                // 1600-2199 and 2200-2399, which only 1600-2399 overlaps. So there are three
                // files, and the last two hold the second recording.
                renderer.DoConvertHDMP4(sOut, 1000, 2399, 600);

                string[] files = Array.ConvertAll(Directory.GetFiles(sOut), Path.GetFileName);
                Array.Sort(files);
                Assert.Equal(new[] { "1000.mp4", "1600.mp4", "2200.mp4" }, files);
                Assert.Equal(first, File.ReadAllBytes(sOut + "1000.mp4"));
                Assert.Equal(second, File.ReadAllBytes(sOut + "2200.mp4"));
                // Once every slice is written, progress is set to the range's end, not to the last
                // slice's start of 2200.
                Assert.Equal(2399, renderer.ReadCurrentProgress());
            }
        }

        [Fact]
        public void RenderIRF_ReturnsAtTheEndOfTheFileOrSoonAfterStop()
        {
            string sFolder = NewFolder();
            WriteFile(sFolder + "short.irf", 3 * 65536);
            WriteFile(sFolder + "long.irf", 100 * 65536);
            using (IxnoZaRenderer renderer = new IxnoZaRenderer())
            {
                renderer.DoRenderIRF(SixteenWindows(), sFolder + "short.irf");
                Assert.Equal(3 * 65536, renderer.ReadCurrentProgress());

                Task play = Task.Run(() => renderer.DoRenderIRF(SixteenWindows(), sFolder + "long.irf"));
                // Progress still shows the short file's 3*65536 until the second play resets it,
                // and 0 right after. The loop waits until a block of the long file is counted, so
                // the Stop lands mid-file.
                while (0 == renderer.ReadCurrentProgress() || 3 * 65536 == renderer.ReadCurrentProgress())
                {
                    System.Threading.Thread.Sleep(10);
                }
                renderer.Stop();

                // At 40 ms a block, the long file takes about 4 s, so returning within 2 s shows
                // the Stop ended it early.
                Assert.True(play.Wait(2000));
                Assert.True(renderer.ReadCurrentProgress() < 100 * 65536);
            }
        }

        [Fact]
        public void StopIRFAndStopHD_DropTheRendererWhileStopKeepsIt()
        {
            string sFolder = NewFolder();
            WriteFile(sFolder + "rec.irf", 100 * 65536);
            using (IxnoZaRenderer renderer = new IxnoZaRenderer())
            {
                renderer.DoConvertIRFMP4(sFolder, "rec.irf");
                // The conversion has already finished, so Stop finds no work and the progress
                // stays at the full byte count.
                renderer.Stop();
                Assert.Equal(100 * 65536, renderer.ReadCurrentProgress());

                renderer.StopHD();
                // The test expects StopHD to drop the renderer. With no renderer state, progress
                // reads 0.
                Assert.Equal(0, renderer.ReadCurrentProgress());

                Task play = Task.Run(() => renderer.DoRenderIRF(SixteenWindows(), sFolder + "rec.irf"));
                while (0 == renderer.ReadCurrentProgress())
                {
                    System.Threading.Thread.Sleep(10);
                }
                renderer.StopIRF();

                Assert.True(play.Wait(1000));
                // StopIRF waits for the playback to return before it drops the renderer, so the
                // task ends promptly and progress again reads 0.
                Assert.Equal(0, renderer.ReadCurrentProgress());
            }
        }

        [Fact]
        public void RenderWindow_ClearRefillsFromTheFirstSlotAndRefusesOverflow()
        {
            using (IxnoZaCSharpRenderWindow windows = new IxnoZaCSharpRenderWindow(2))
            {
                windows.AddWindow(new IntPtr(1), 10, 20);
                windows.AddWindow(new IntPtr(2), 30, 40);
                // A list made for two windows rejects a third.
                Assert.Throws<IndexOutOfRangeException>(() => windows.AddWindow(new IntPtr(3), 50, 60));

                windows.Clear();
                windows.AddWindow(new IntPtr(4), 70, 80);

                Assert.Equal(1, windows.getSize());
                // Clear restarts the count without wiping the slots: the new window overwrites
                // slot 0, and slot 1 keeps its old handle and size.
                Assert.Equal(new[] { new IntPtr(4), new IntPtr(2) }, windows.getWindow());
                Assert.Equal(new[] { 70, 30 }, windows.getWidth());
                Assert.Equal(new[] { 80, 40 }, windows.getHeight());
            }
            // The parameterless list holds exactly one window.
            using (IxnoZaCSharpRenderWindow single = new IxnoZaCSharpRenderWindow())
            {
                single.AddWindow(new IntPtr(5), 90, 100);

                Assert.Equal(new[] { new IntPtr(5) }, single.getWindow());
                Assert.Throws<IndexOutOfRangeException>(() => single.AddWindow(new IntPtr(6), 90, 100));
            }
        }
    }
}
