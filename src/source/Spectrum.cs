/*
 * Hosts a Spectrum emulator as a WPF Border whose background shows a 320x240 bitmap. Start creates
 * that bitmap once, hooks a per-frame render callback and launches a worker thread running
 * emulatorMain. Stop raises a quit flag, clears the hardware pointers and joins the thread. The
 * flag fields and the raw ULA and Kempston pointers are shared between the UI thread and the
 * worker, so input methods act only while those pointers are set.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Runtime.ExceptionServices;

namespace Emulation
{
    /// <summary>
    /// Bit flags that combine into one byte for Emulator.KempstonStatus; for example Up | Fire
    /// gives 8 + 16 = 24.
    /// </summary>
    [Flags]
    public enum KempstonFlags
    {
        Right = 1,
        Left = 2,
        Down = 4,
        Up = 8,
        Fire = 16,
    }

    /// <summary>
    /// Asked for a given number of bytes and returns them as an array.
    /// </summary>
    public delegate byte[] LoaderHandler(int bytesToLoad);

    public partial class Spectrum : Border, IDisposable
    {
        public unsafe Spectrum()
        {
            emulatorScreen = null;
            forceReset = 0;
            quitEmulation = 0;
            screenData = null;
            screenDataDirty = false;
            // A single delegate instance is kept so that Stop can remove the exact handler Start
            // added.
            m_RenderDelegate = new EventHandler(OnRenderTick);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Both paths call Stop; only the non-disposing path also drops the bitmap, so the next
            // Start builds a new one.
            if (disposing)
            {
                Stop();
                System.GC.SuppressFinalize(this);
            }
            else
            {
                Stop();
                emulatorScreen = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        public unsafe void Start()
        {
            // Does nothing while a worker thread exists, so repeated calls never start a second
            // thread.
            if (emulatorThread == null)
            {
                forceReset = 0;
                quitEmulation = 0;

                // register ourselves for the rendering event
                CompositionTarget.Rendering += m_RenderDelegate;

                // are we restarting?
                if (emulatorScreen == null)
                {
                    // create a writeable bitmap
                    emulatorScreen = new WriteableBitmap(320, 240, 72, 72, PixelFormats.Bgra32, null);

                    // get a pointer to the bitmap data
                    bytesPerScreenLine = emulatorScreen.BackBufferStride;
                    // The back buffer is written under Lock so WPF does not read it mid-fill.
                    // Every pixel gets the same fixed colour before the first frame arrives.
                    emulatorScreen.Lock();
                    screenData = (uint*)emulatorScreen.BackBuffer;
                    for (int i = 0; i < 320 * 240; i++)
                    {
                        screenData[i] = 0xffc0c0c0;
                    }
                    emulatorScreen.Unlock();

                    // use the bitmap as the background
                    Background = new ImageBrush(emulatorScreen);
                }

                // and start the thread
                emulatorThread = new Thread(new ThreadStart(emulatorMain));
                emulatorThread.Start();
            }
        }

        public void Reset()
        {
            // Only sets a flag that the emulation thread reads; nothing is reset here.
            forceReset = 1;
        }

        public unsafe void Stop()
        {
            quitEmulation = 1;
            // Clearing these makes PressKey, ReleaseKey and SetKempstonStatus do nothing once
            // stopping begins.
            pCurrentUla = null;
            pCurrentKempston = null;

            // join our emulation thread
            if (emulatorThread != null)
            {
                // Waits up to three seconds for the thread to see quitEmulation, then aborts it
                // and ignores any exception from Abort.
                if (!emulatorThread.Join(new TimeSpan(0, 0, 3)))
                {
                    // thread didn't join properly: just abort it
                    try
                    {
                        emulatorThread.Abort();
                    }
                    catch (System.Exception)
                    {
                    }
                }

                emulatorThread = null;
            }
            // deregister rendering delegate
            CompositionTarget.Rendering -= m_RenderDelegate;
        }

        public unsafe void PressKey(int keyRow, int keyCol)
        {
            // The field is copied to a local so a concurrent Stop that nulls it cannot change the
            // pointer between the check and the call.
            ULA* pUla = pCurrentUla;

            if (pUla != null)
            {
                Emulator.KeyPress(pUla, (uint)keyRow, (uint)keyCol, true);
            }
        }

        public unsafe void ReleaseKey(int keyRow, int keyCol)
        {
            ULA* pUla = pCurrentUla;

            if (pUla != null)
            {
                Emulator.KeyPress(pUla, (uint)keyRow, (uint)keyCol, false);
            }
        }

        public unsafe void SetKempstonStatus(KempstonFlags status)
        {
            Kempston* pKem = pCurrentKempston;

            if (pKem != null)
            {
                Emulator.KempstonStatus(pKem, (byte)status);
            }
        }

        /// <summary>
        /// Runs on the UI thread once per composition frame and republishes the whole bitmap only
        /// when the dirty flag is set.
        /// </summary>
        protected void OnRenderTick(object sender, EventArgs e)
        {
            if (screenDataDirty)
            {
                emulatorScreen.Lock();
                emulatorScreen.AddDirtyRect(new Int32Rect(0, 0, 320, 240));
                screenDataDirty = false;
                emulatorScreen.Unlock();
            }
        }


        private EventHandler m_RenderDelegate;
        private WriteableBitmap emulatorScreen;
        private unsafe uint* screenData;
        private Thread emulatorThread;

        public LoaderHandler OnLoad;
        // threading
        private bool screenDataDirty;
        private int bytesPerScreenLine;
        private int quitEmulation;
        private int forceReset;

        // emulator state
        private unsafe ULA* pCurrentUla;
        private unsafe Kempston* pCurrentKempston;
    }
}
