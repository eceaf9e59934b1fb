/*
 * Runs the emulation loop with the ULA and joystick state held on this method's stack, publishing
 * pointers to them while frames run. Between frames it applies a requested reset, and it paces to
 * 50 frames a second until told to quit, then clears the pointers and destroys the CPU.
 */
using System.Diagnostics;
using System.Threading;

namespace Emulation
{
    public partial class Spectrum
    {
        private unsafe void emulatorMain()
        {
            ULA ula = new ULA();
            Kempston kempston = new Kempston();
            Emulator.Create(&ula, &kempston);
            // Frame draws into screen, so it must be set before the first frame.
            ula.screen = screenData;
            ula.stride = bytesPerScreenLine;
            pCurrentUla = &ula;
            pCurrentKempston = &kempston;

            Stopwatch clock = Stopwatch.StartNew();
            while (quitEmulation == 0)
            {
                if (forceReset != 0)
                {
                    Emulator.z80ex_reset(ula.cpu);
                    forceReset = 0;
                }
                Emulator.Frame(&ula, OnLoad);
                screenDataDirty = true;

                // 50 frames a second
                long wait = ula.frameCount * 20L - clock.ElapsedMilliseconds;
                // Frame 10 is due at 200 ms; when behind, there is no sleep and frames run back to
                // back until caught up.
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }
            }
            pCurrentUla = null;
            pCurrentKempston = null;
            Emulator.z80ex_destroy(ula.cpu);
        }
    }
}
