/*
 * Tells whether a key is held right now by testing the high bit of Win32 GetAsyncKeyState; the
 * constants are the Alt and Ctrl codes.
 */
using System.Runtime.InteropServices;

namespace CncPath
{
    public static class MeshSculptKeyState
    {
        public const int VK_MENU = 0x12;
        public const int VK_CONTROL = 0x11;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int virtualKey);

        public static bool IsDown(int key)
        {
            return (GetAsyncKeyState(key) & 0x8000) != 0;
        }
    }
}
