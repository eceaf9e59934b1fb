/*
 * Shows a Spectrum control in a WPF window, maps PC keys onto the Spectrum keyboard's half-rows
 * and Kempston joystick bits, and hands the blocks of a .tap file named on the command line to the
 * emulator's loader. One handler serves both key down and key up, and the loader closure keeps its
 * read position between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Emulation;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var spectrum = new Spectrum();
        var window = new Window { Content = spectrum, Width = 660, Height = 520 };

        // PressKey's half-rows of five keys, then the five KempstonFlags
        var keys = new Dictionary<Key, int>();
        foreach (string name in ("LeftShift Z X C V A S D F G Q W E R T D1 D2 D3 D4 D5 D0 D9 D8 D7 D6 P O I U Y " +
            "Enter L K J H Space RightShift M N B Right Left Down Up LeftCtrl").Split(' '))
        {
            // A key's value is its place in the list, so Enter at 30 becomes half-row 6, column 0,
            // and Up at 43 becomes Kempston bit 3.
            keys[(Key)Enum.Parse(typeof(Key), name)] = keys.Count;
        }
        KempstonFlags status = 0;
        KeyEventHandler onKey = (s, e) =>
        {
            // An unmapped key leaves key at 0, so it can only reach the F5 test.
            if (keys.TryGetValue(e.Key, out int key) && key < 40)
            {
                (e.IsDown ? (Action<int, int>)spectrum.PressKey : spectrum.ReleaseKey)(key / 5, key % 5);
            }
            else if (key >= 40)
            {
                var flag = (KempstonFlags)(1 << key - 40);
                spectrum.SetKempstonStatus(status = e.IsDown ? status | flag : status & ~flag);
            }
            else if (e.Key == Key.F5 && e.IsDown)
            {
                spectrum.Reset();
            }
        };
        window.KeyDown += onKey;
        window.KeyUp += onKey;

        // a .tap file: blocks, each behind its two-byte length
        byte[] tap = args.Length > 0 ? File.ReadAllBytes(args[0]) : new byte[0];
        int pos = 0;
        // The requested length is not used: each call returns the next block in file order, and
        // null once fewer than two bytes remain.
        spectrum.OnLoad = length =>
        {
            if (pos + 2 > tap.Length)
            {
                return null;
            }
            var block = new byte[tap[pos] | tap[pos + 1] << 8];
            Array.Copy(tap, pos + 2, block, 0, block.Length);
            pos += 2 + block.Length;
            return block;
        };
        window.Closed += (s, e) => spectrum.Dispose();
        spectrum.Start();
        new Application().Run(window);
    }
}
