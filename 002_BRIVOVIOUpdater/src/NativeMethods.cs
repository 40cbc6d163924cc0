using System;
using System.Runtime.InteropServices;

namespace BRIVOVIO.Updater
{
    /// <summary>
    /// Windows API 互操作方法
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// 获取控制台窗口句柄
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetConsoleWindow();

        /// <summary>
        /// 显示/隐藏窗口
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// 附加到控制台
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AttachConsole(uint dwProcessId);

        /// <summary>
        /// 释放控制台
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        public static extern bool FreeConsole();

        /// <summary>
        /// 分配控制台
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool AllocConsole();

        // 窗口显示常量
        public const int SW_HIDE = 0;
        /// <summary>
        /// Values for ShowWindow's nCmdShow. SW_HIDE hides the window. SW_SHOW activates it and
        /// shows it at its current size and position.
        /// </summary>
        public const int SW_SHOW = 5;
    }
}
