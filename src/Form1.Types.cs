using Microsoft.VisualBasic.Logging;
using System.CodeDom;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Sequential layout of eight 16-bit fields (16 bytes) must stay in this order to match the
        /// native SYSTEMTIME structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }

        private enum WindowsVersion
        {
            Windows10,
            Windows11,
            /// <summary>
            /// Unknown is the value for any system not identified as Windows 10 or 11.
            /// </summary>
            Unknown
        }

        /// <summary>
        /// Levels are declared from least to most severe, so the numeric order follows severity.
        /// </summary>
        public enum LogLevel
        {
            Debug,
            Info,
            Warning,
            Error,
            Critical
        }
    }
}
