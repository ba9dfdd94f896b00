/*
 * Reads live key state on Windows through user32 GetKeyState, splitting its return value into
 * pressed and toggled flags for a virtual-key code.
 */
using System;
using System.Runtime.InteropServices;

namespace Emulator.Utils
{
    public class Keyboard {
        [Flags]
        private enum KeyStates {
            None = 0,
            Down = 1,
            Toggled = 2
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern short GetKeyState(int keyCode);

        private static KeyStates GetKeyStateCheck(int key)
        {
            KeyStates state = KeyStates.None;

            short retVal = GetKeyState(key);

            // The high-order bit marks a key held down; the low bit marks a toggle key such as
            // Caps Lock being on.
            if ((retVal & 0x8000) == 0x8000)
                state |= KeyStates.Down;

            if ((retVal & 1) == 1)
                state |= KeyStates.Toggled;

            return state;
        }

        public static bool IsKeyDown(int key) => KeyStates.Down == (GetKeyStateCheck(key) & KeyStates.Down);
        public static bool IsKeyToggled(int key) => KeyStates.Toggled == (GetKeyStateCheck(key) & KeyStates.Toggled);
    }
}
