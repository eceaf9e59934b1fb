/*
 * Drives the emulator core frame by frame in native memory, checking the start-up picture, typing,
 * port reads and writes, screen layout with flash, and tape loading. Each test instance gets
 * zeroed ULA, screen and joystick memory from the constructor, and Run, Type and Program advance
 * whole frames.
 */
using System.Runtime.InteropServices;
using Emulation;
using Xunit;

// runs the core as emulatorMain does, without the wpf control
public unsafe class Tests
{
    public Tests()
    {
        ula = (ULA*)NativeMemory.AllocZeroed((nuint)sizeof(ULA));
        ula->screen = (uint*)NativeMemory.AllocZeroed(320 * 240 * 4);
        ula->stride = 320 * 4;
        Emulator.Create(ula, kem);
    }

    [Fact]
    public void StartUpScreen()
    {
        Run(100);
        Assert.Equal(0xFFCDCDCD, ula->screen[0]);
        Assert.Contains(0xFF000000, Pixels(208 * 320, 8 * 320));
    }

    [Fact]
    public void KeysReachTheEditLine()
    {
        Run(100);
        Type((6, 2), (2, 2), (5, 4));
        int line = ula->memory[0x5C59] | ula->memory[0x5C5A] << 8;
        Assert.Equal("key\r"u8.ToArray(), new Span<byte>(ula->memory + line, 4).ToArray());
    }

    [Fact]
    public void PortsReachTheCpu()
    {
        Emulator.KempstonStatus(kem, (byte)(KempstonFlags.Up | KempstonFlags.Fire));
        // (8, 0) and (0, 5) are out of range and ignored.
        foreach (var key in new (uint, uint)[] { (0, 0), (0, 1), (7, 0), (7, 4), (8, 0), (0, 5) })
        {
            Emulator.KeyPress(ula, key.Item1, key.Item2, true);
        }
        // in from fefe, 7efe and 1f into 9000 on, a write to the rom, then an im 2 interrupt
        Program(0x3E, 0xFE, 0xDB, 0xFE, 0x32, 0x00, 0x90, 0x3E, 0x7E, 0xDB, 0xFE, 0x32, 0x01, 0x90,
            0xDB, 0x1F, 0x32, 0x02, 0x90, 0x32, 0x00, 0x00, 0xED, 0x5E, 0xFB, 0x18, 0xFE);
        // Row 0 alone reads 0xFC, rows 0 and 7 read 0xEC, Up | Fire reads 0x18, and 0xF3 still at
        // address 0 shows the ROM write was dropped.
        Assert.Equal(new byte[] { 0xFC, 0xEC, 0x18 }, new Span<byte>(ula->memory + 0x9000, 3).ToArray());
        Assert.Equal(0xFF000000, ula->screen[0]);
        Assert.Equal(0xF3, ula->memory[0]);
    }

    [Fact]
    public void ScreenLayout()
    {
        // line 83, column 5: ink red, paper blue, bright, flash
        ula->memory[0x4B45] = 0x80;
        ula->memory[0x5945] = 0xCA;
        Program(0x18, 0xFE);
        Assert.Equal(new uint[] { 0xFFFF0000, 0xFF0000FF }, Pixels(107 * 320 + 72, 2));
        // Program's frame left frameCount at 1; 15 more reach 16, turning flash on and swapping
        // ink and paper.
        Run(15);
        Assert.Equal(new uint[] { 0xFF0000FF, 0xFFFF0000 }, Pixels(107 * 320 + 72, 2));
    }

    [Fact]
    public void LoadFromTape()
    {
        Run(100);
        // By the example's key table these are L, O, A, D, then P twice with RightShift held.
        Type((6, 1), (5, 1), (1, 0), (1, 2));
        Emulator.KeyPress(ula, 7, 1, true);
        Type((5, 0), (5, 0));
        Emulator.KeyPress(ula, 7, 1, false);

        // a block of the wrong flag, then the header of "test", 13 bytes run from line 10, and 10 BORDER 2
        var tape = new Queue<byte[]>(new[] { Block(0xFF, new byte[17]), Block(0, "\0test      \r\0\n\0\r\0"u8.ToArray()),
            Block(0xFF, new byte[] { 0, 10, 9, 0, 0xE7, 0x32, 0x0E, 0, 0, 2, 0, 0, 0x0D }) });
        var asked = new List<int>();
        loader = length =>
        {
            asked.Add(length);
            return tape.Count > 0 ? tape.Dequeue() : null;
        };
        Type((6, 0));
        Run(50);
        // The wrong flag fails the first 17-byte request, so the header is asked for again, then
        // the 13-byte program; border 2 is red.
        Assert.Equal(new[] { 17, 17, 13 }, asked);
        Assert.Equal(0xFFCD0000, ula->screen[0]);
    }

    private static byte[] Block(byte flag, byte[] data)
    {
        // Flag, data, then the XOR of the flag and every data byte.
        return data.Prepend(flag).Append(data.Aggregate(flag, (a, b) => (byte)(a ^ b))).ToArray();
    }

    private void Program(params byte[] code)
    {
        code.CopyTo(new Span<byte>(ula->memory + 0x8000, code.Length));
        Emulator.z80ex_set_reg(ula->cpu, Emulator.Reg.PC, 0x8000);
        // One whole frame; both test programs end in a jump to itself to idle out the rest of it.
        Run(1);
    }

    private uint[] Pixels(int start, int count) => new Span<uint>(ula->screen + start, count).ToArray();

    private void Type(params (uint row, uint col)[] keys)
    {
        foreach (var key in keys)
        {
            Emulator.KeyPress(ula, key.row, key.col, true);
            Run(5);
            Emulator.KeyPress(ula, key.row, key.col, false);
            Run(5);
        }
    }

    private void Run(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Emulator.Frame(ula, loader);
        }
    }

    private readonly ULA* ula;
    /// <summary>
    /// Null until LoadFromTape sets it, so other tests run the ROM's own tape code.
    /// </summary>
    private LoaderHandler loader;
    private readonly Kempston* kem = (Kempston*)NativeMemory.AllocZeroed(1);
}
