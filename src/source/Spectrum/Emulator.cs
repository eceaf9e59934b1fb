/*
 * Runs a ZX Spectrum core on the native z80ex CPU library, with the ULA struct holding memory,
 * keyboard matrix, border, frame count and the output buffer, passed as user data to every CPU
 * callback. Create loads the embedded ROM and builds the CPU, then each Frame runs one frame of
 * instructions, raises the interrupt and draws a 320×240 picture of border around the 256×192
 * paper. KeyPress and KempstonStatus change what the port callbacks read, and Frame swaps the
 * ROM's tape routine for a managed loader when one is given.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using static System.Runtime.InteropServices.CallingConvention;

namespace Emulation
{
    internal struct Kempston
    {
        public byte status;
    }

    internal unsafe struct ULA
    {
        /// <summary>
        /// Indexed directly by 16-bit addresses, so every address the CPU produces is in range.
        /// </summary>
        public fixed byte memory[65536];
        /// <summary>
        /// One byte per half-row with bits 0–4 set while a key is held, the inverse of what the
        /// port returns.
        /// </summary>
        public fixed byte keys[8];
        public int border, frameCount;
        public uint* screen;
        public int stride;
        public IntPtr cpu;
        public Kempston* kempston;
    }

    internal static unsafe class Emulator
    {
        public static void KeyPress(ULA* ula, uint keyRow, uint keyCol, bool pressed)
        {
            if (keyRow < 8 && keyCol < 5)
            {
                int bit = 1 << (int)keyCol;
                // Clears the key's bit, then sets it again only when pressed; rows from 8 up or
                // columns from 5 up change nothing.
                ula->keys[keyRow] = (byte)(ula->keys[keyRow] & ~bit | (pressed ? bit : 0));
            }
        }

        public static void KempstonStatus(Kempston* kem, byte status)
        {
            kem->status = status;
        }

        // loads the rom and creates the cpu
        public static void Create(ULA* ula, Kempston* kem)
        {
            // The stream is fixed at 16,384 bytes, so the ROM lands in 0x0000–0x3FFF, the range
            // MemWrite refuses to change.
            var rom = new UnmanagedMemoryStream(ula->memory, 0, 16384, FileAccess.Write);
            typeof(Emulator).Assembly.GetManifestResourceStream("rom").CopyTo(rom);
            ula->kempston = kem;
            var p = (IntPtr)ula;
            ula->cpu = z80ex_create(memRead, p, memWrite, p, portRead, p, portWrite, p, intRead, p);
        }

        // one frame: 69,888 t-states, the interrupt, then the picture
        public static void Frame(ULA* ula, LoaderHandler loader)
        {
            for (int t = 0; t < 69888; )
            {
                // When the loader handles the call no t-states are counted and the loop carries on
                // from the return address; a null block falls back to stepping the ROM's own code.
                if (loader == null || z80ex_get_reg(ula->cpu, Reg.PC) != 0x0556 || !Load(ula, loader))
                {
                    t += z80ex_step(ula->cpu);
                }
            }
            z80ex_int(ula->cpu);
            // Bit 4 of the count flips every 16 frames, so flashing cells swap ink and paper on a
            // 32-frame cycle.
            bool flash = (++ula->frameCount & 16) != 0;

            for (int y = 0; y < 240; y++)
            {
                uint* line = (uint*)((byte*)ula->screen + y * ula->stride);
                for (int x = 0, py = y - 24; x < 320; x++)
                {
                    // The paper starts 32 pixels in and 24 lines down; the unsigned casts reject
                    // negative px and py in the same compare.
                    int px = x - 32, colour = ula->border;
                    if ((uint)px < 256 && (uint)py < 192)
                    {
                        int attr = ula->memory[0x5800 + (py >> 3) * 32 + (px >> 3)];
                        int bits = ula->memory[0x4000 | (py & 0xC0) << 5 | (py & 7) << 8 | (py & 0x38) << 2 | px >> 3];
                        bool ink = (bits & 0x80 >> (px & 7)) != 0 ^ (flash && attr >= 0x80);
                        // Ink is attribute bits 0–2, paper bits 3–5, and bright (bit 6) becomes
                        // colour bit 3; colour 7 then gives 0xCD per channel, 0xFFCDCDCD, and
                        // bright red 10 gives 0xFFFF0000.
                        colour = (ink ? attr : attr >> 3) & 7 | (attr & 0x40) >> 3;
                    }
                    // bits: blue, red, green, bright
                    line[x] = 0xFF000000 | (colour >= 8 ? 0xFFu : 0xCDu) * (uint)((colour & 2) << 15 | (colour & 4) << 6 | colour & 1);
                }
            }
        }

        // the rom's ld-bytes: a = flag, carry = load, ix = address, de = length
        private static bool Load(ULA* ula, LoaderHandler loader)
        {
            IntPtr cpu = ula->cpu;
            int length = z80ex_get_reg(cpu, Reg.DE), af = z80ex_get_reg(cpu, Reg.AF), ix = z80ex_get_reg(cpu, Reg.IX);
            // The block carries a flag byte before the data and one byte after it, so a usable
            // block holds at least length + 2 bytes.
            byte[] block = loader(length);
            if (block == null)
            {
                return false;
            }
            // A wrong flag or short block is still used up, and failure is reported by clearing
            // carry.
            bool ok = block.Length >= length + 2 && block[0] == af >> 8;
            for (int i = 0; ok && i < length; i++)
            {
                ushort addr = (ushort)(ix + i);
                // Carry clear means verify: bytes are compared with memory and the first mismatch
                // ends the loop.
                if ((af & 1) == 0)
                {
                    ok = ula->memory[addr] == block[i + 1];
                }
                else
                {
                    MemWrite(cpu, addr, block[i + 1], ula);
                }
            }
            z80ex_set_reg(cpu, Reg.AF, (ushort)(ok ? af | 1 : af & ~1));

            // return to the caller
            int sp = z80ex_get_reg(cpu, Reg.SP);
            // Pops the return address as a RET would, wrapping the high byte's address at 0xFFFF.
            z80ex_set_reg(cpu, Reg.PC, (ushort)(ula->memory[sp] | ula->memory[(sp + 1) & 0xFFFF] << 8));
            z80ex_set_reg(cpu, Reg.SP, (ushort)(sp + 2));
            return true;
        }

        private static void MemWrite(IntPtr cpu, ushort addr, byte value, ULA* ula)
        {
            if (addr >= 0x4000)
            {
                // Writes below 0x4000 are dropped, keeping the ROM as loaded.
                ula->memory[addr] = value;
            }
        }

        private static byte PortRead(IntPtr cpu, ushort port, ULA* ula)
        {
            if ((port & 1) == 0)
            {
                int keys = 0;
                for (int row = 0; row < 8; row++)
                {
                    // Each high address line A8–A15 that is low selects one half-row and their
                    // pressed bits are ORed, so port 0x7EFE reads rows 0 and 7 together.
                    keys |= (port & 0x100 << row) == 0 ? ula->keys[row] : 0;
                }
                return (byte)~keys;
            }
            // Odd ports with low byte 0x1F return the joystick status; other odd ports read 0xFF.
            return (port & 0xFF) == 0x1F ? ula->kempston->status : (byte)0xFF;
        }

        private static void PortWrite(IntPtr cpu, ushort port, byte value, ULA* ula)
        {
            if ((port & 1) == 0)
            {
                ula->border = value & 7;
            }
        }

        internal enum Reg { AF, DE = 2, IX = 8, PC = 10, SP }

        [UnmanagedFunctionPointer(Cdecl)]
        private delegate byte MemReadHandler(IntPtr cpu, ushort addr, int m1, ULA* ula);

        [UnmanagedFunctionPointer(Cdecl)]
        private delegate byte PortReadHandler(IntPtr cpu, ushort port, ULA* ula);

        [UnmanagedFunctionPointer(Cdecl)]
        private delegate byte IntReadHandler(IntPtr cpu, ULA* ula);

        [UnmanagedFunctionPointer(Cdecl)]
        private delegate void WriteHandler(IntPtr cpu, ushort addr, byte value, ULA* ula);

        [DllImport("z80ex", CallingConvention = Cdecl)]
        private static extern IntPtr z80ex_create(MemReadHandler mread, IntPtr mdata, WriteHandler mwrite, IntPtr mwdata,
            PortReadHandler pread, IntPtr pdata, WriteHandler pwrite, IntPtr pwdata, IntReadHandler intread, IntPtr idata);

        [DllImport("z80ex", CallingConvention = Cdecl)]
        internal static extern void z80ex_destroy(IntPtr cpu);

        [DllImport("z80ex", CallingConvention = Cdecl)]
        private static extern int z80ex_step(IntPtr cpu);

        [DllImport("z80ex", CallingConvention = Cdecl)]
        private static extern int z80ex_int(IntPtr cpu);

        [DllImport("z80ex", CallingConvention = Cdecl)]
        internal static extern void z80ex_reset(IntPtr cpu);

        [DllImport("z80ex", CallingConvention = Cdecl)]
        internal static extern ushort z80ex_get_reg(IntPtr cpu, Reg reg);

        [DllImport("z80ex", CallingConvention = Cdecl)]
        internal static extern void z80ex_set_reg(IntPtr cpu, Reg reg, ushort value);

        // kept alive for the cpu's callbacks
        private static readonly MemReadHandler memRead = (cpu, addr, m1, ula) => ula->memory[addr];
        private static readonly PortReadHandler portRead = PortRead;
        private static readonly IntReadHandler intRead = (cpu, ula) => 0xFF; // the idle bus
        private static readonly WriteHandler memWrite = MemWrite, portWrite = PortWrite;
    }
}
