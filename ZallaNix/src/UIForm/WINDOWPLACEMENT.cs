/*
 * Mirror the Win32 WINDOWPLACEMENT, POINT and RECT layouts field for field, in declared order, so
 * they can be passed to native calls.
 */
using System.Runtime.InteropServices;

namespace ZallaNix.UIForm
{
    /// <summary>The Win32 window placement that WPFUtil reads, writes and stores as XML.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT
    {
        /// <summary>
        /// Win32 expects length to hold the struct's size in bytes before the call.
        /// </summary>
        public int length;
        public int flags;
        public int showCmd;
        public POINT minPosition;
        public POINT maxPosition;
        public RECT normalPosition;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
