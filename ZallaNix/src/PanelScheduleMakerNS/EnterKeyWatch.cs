using System;
using System.Runtime.InteropServices;

namespace ZallaNix.PanelScheduleMakerNS
{
    /// <summary>
    /// While alive, ENTER pressed on this thread is swallowed and sent on as ESC, so a Revit pick
    /// that ENTER would not end is cancelled as ESC cancels it.
    /// </summary>
    internal sealed class EnterKeyWatch : IDisposable
    {
        private const int WH_KEYBOARD = 2, VK_RETURN = 0x0D;
        private const byte VK_ESCAPE = 0x1B;
        private const uint KEYEVENTF_KEYUP = 2;
        private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
        private readonly HookProc proc;   // held so the delegate outlives the hook
        private IntPtr hook;

        public EnterKeyWatch()
        {
            proc = OnKey;
            hook = SetWindowsHookEx(WH_KEYBOARD, proc, IntPtr.Zero, GetCurrentThreadId());
        }

        private IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0 && (int)wParam == VK_RETURN)
            {
                // Bit 31 of lParam is set on key release; ESC is sent once, on the press.
                if (((long)lParam & 0x80000000) == 0)
                {
                    keybd_event(VK_ESCAPE, 0, 0, UIntPtr.Zero);
                    keybd_event(VK_ESCAPE, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                }
                return (IntPtr)1;
            }
            return CallNextHookEx(hook, code, wParam, lParam);
        }

        public void Dispose()
        {
            if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }

        [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    }
}
