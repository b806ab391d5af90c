using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace RenneRia.Tests
{
    /// <summary>
    /// A pseudo-terminal pair standing in for a panel's USB serial line: the handler opens SlavePath
    /// as its COM port, the test writes and reads the panel's side through the master.
    /// </summary>
    public sealed class PseudoTerminal
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr ttyname(int fd);

        /// <summary>Every pair stays referenced, so no finalizer closes one and frees its name.</summary>
        private static readonly System.Collections.Generic.List<PseudoTerminal> All = new System.Collections.Generic.List<PseudoTerminal>();

        private readonly FileStream _master;
        private readonly SafeFileHandle _slave;
        private readonly StringBuilder _received = new StringBuilder();

        public string SlavePath { get; }

        public PseudoTerminal()
        {
            if (openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new IOException("openpty failed: " + Marshal.GetLastWin32Error());
            SlavePath = Marshal.PtrToStringAnsi(ttyname(slave));
            // The slave stays open for the pair's life, so the master never reads end-of-file
            // while the handler reopens its port.
            _slave = new SafeFileHandle((IntPtr)slave, true);
            _master = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);
            new Thread(ReadLoop) { IsBackground = true }.Start();
            lock (All) All.Add(this);
        }

        /// <summary>Writes one line as the panel writes it, newline-ended.</summary>
        public void WriteLine(string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
            _master.Write(bytes, 0, bytes.Length);
            _master.Flush();
        }

        /// <summary>Everything the handler has written to the panel so far.</summary>
        public string Received
        {
            get { lock (_received) return _received.ToString(); }
        }

        /// <summary>Forgets what was received so far.</summary>
        public void Clear()
        {
            lock (_received) _received.Clear();
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                while ((n = _master.Read(buffer, 0, buffer.Length)) > 0)
                    lock (_received) _received.Append(Encoding.ASCII.GetString(buffer, 0, n));
            }
            catch (IOException) { }
        }

        /// <summary>Polls until the condition holds, or fails the caller after a few seconds.</summary>
        public static bool WaitUntil(Func<bool> condition, int milliseconds = 3000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
