// Stand-in for the GregsStack.InputSimulatorStandard package, which no registry here serves:
// types text and presses keys in the program that has focus through user32 SendInput.
// Only the members the program uses.
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using GregsStack.InputSimulatorStandard.Native;

namespace GregsStack.InputSimulatorStandard.Native
{
    public enum VirtualKeyCode : ushort
    {
        TAB = 0x09,
        RETURN = 0x0D,
    }
}

namespace GregsStack.InputSimulatorStandard
{
    [SupportedOSPlatform("windows")]
    public class InputSimulator
    {
        public KeyboardSimulator Keyboard { get; } = new KeyboardSimulator();
    }

    [SupportedOSPlatform("windows")]
    public class KeyboardSimulator
    {
        private const uint INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;

        /// <summary>Types each character as a Unicode key down and up.</summary>
        public KeyboardSimulator TextEntry(string text)
        {
            var inputs = new List<INPUT>();
            foreach (char c in text)
            {
                inputs.Add(Key(0, c, KEYEVENTF_UNICODE));
                inputs.Add(Key(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
            }
            return Send(inputs.ToArray());
        }

        /// <summary>Presses the virtual key down and releases it.</summary>
        public KeyboardSimulator KeyPress(VirtualKeyCode key) =>
            Send(new[] { Key((ushort)key, 0, 0), Key((ushort)key, 0, KEYEVENTF_KEYUP) });

        private static INPUT Key(ushort vk, ushort scan, uint flags) =>
            new INPUT { type = INPUT_KEYBOARD, u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } } };

        // Input blocked by Windows (UIPI, a locked desktop) is dropped quietly, not thrown.
        private KeyboardSimulator Send(INPUT[] inputs)
        {
            if (inputs.Length > 0)
            {
                SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
            }
            return this;
        }

        [DllImport("user32.dll")]
        private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

#pragma warning disable CS0649 // fields only give the native layout
        // INPUT is a DWORD type followed by a union whose largest member is MOUSEINPUT; the
        // union's pointer-sized field aligns it to 8 on 64-bit (size 40) and 4 on 32-bit (28).
        private struct INPUT
        {
            public uint type;
            public InputUnion u;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion
        {
            [FieldOffset(0)] public MOUSEINPUT mi;
            [FieldOffset(0)] public KEYBDINPUT ki;
        }

        private struct MOUSEINPUT
        {
            public int dx, dy;
            public uint mouseData, dwFlags, time;
            public IntPtr dwExtraInfo;
        }

        private struct KEYBDINPUT
        {
            public ushort wVk, wScan;
            public uint dwFlags, time;
            public IntPtr dwExtraInfo;
        }
#pragma warning restore CS0649
    }
}
