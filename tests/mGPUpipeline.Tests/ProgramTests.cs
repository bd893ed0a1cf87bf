/*
 * Runs the built mGPUpipeline.exe under mono as a user would. xdotool waits for its main window
 * and clicks the control whose name starts with "Hesaplamaya ". Three seconds later an X client
 * message asks the window to close. The process must then exit within 30 seconds with code 0, and
 * it is killed in finally if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace mGPUpipeline.Tests
{
    // the built program as a user starts it, on the tests' X display
    public class ProgramTests
    {
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(String isim);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr ekran, String isim, bool varsa);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr ekran, IntPtr pencere, bool yay, IntPtr maske, long[] olay);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr ekran);

        private static String xdotool(String argumanlar)
        {
            Process p = Process.Start(new ProcessStartInfo("xdotool", argumanlar) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read to the end before WaitForExit, so that a full pipe cannot block the
            // child while the parent waits.
            String cikti = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return cikti;
        }

        // what a window manager sends when the user closes the window: WM_PROTOCOLS / WM_DELETE_WINDOW
        private static void kapat(long pencere)
        {
            IntPtr ekran = XOpenDisplay(null);
            // The slots are, in order: type, serial (left 0), send_event, display, window,
            // message_type, format, and then data.l, whose first value carries the request atom.
            long[] olay = new long[24]; // XClientMessageEvent in an XEvent, on a 64-bit X client
            olay[0] = 33; // ClientMessage
            olay[2] = 1;
            olay[3] = ekran.ToInt64();
            olay[4] = pencere;
            olay[5] = XInternAtom(ekran, "WM_PROTOCOLS", false).ToInt64();
            olay[6] = 32;
            olay[7] = XInternAtom(ekran, "WM_DELETE_WINDOW", false).ToInt64();
            // An empty event mask sends the event to the client that created the window, here the
            // program under test.
            XSendEvent(ekran, new IntPtr(pencere), false, IntPtr.Zero, olay);
            XCloseDisplay(ekran);
        }

        [Fact]
        public void pencereAcilirVeKapatmaSurenHesaplamadaProgramiBitirir()
        {
            String exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mGPUpipeline.exe");
            Process program = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false });
            try
            {
                long pencere = long.Parse(xdotool("search --sync --onlyvisible --name \"^Multi GPU Pipeline v0.01$\""));
                xdotool("search --sync --onlyvisible --name \"^Hesaplamaya \" mousemove --window %1 10 10 click 1");
                // Gives the calculation started by the click time to be running when the close
                // request arrives.
                Thread.Sleep(3000);
                kapat(pencere);
                Assert.True(program.WaitForExit(30000), "program did not end");
                Assert.Equal(0, program.ExitCode);
            }
            finally
            {
                if (!program.HasExited)
                    program.Kill();
            }
        }
    }
}
