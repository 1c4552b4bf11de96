using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace CyviNo.Log
{
    /// <summary>
    /// Indented text log. Every line is kept in LogBuffer and handed to the LogEvent handlers, in
    /// order and once: straight away, or by the log thread while one runs. All members may be
    /// called from several threads at once.
    /// </summary>
    public class TextLog2
    {
        #region Enumerations

        public enum LogLevels
        {
            INFO,
            DEBUG,
            WARNING,
            ERROR
        }

        #endregion

        #region Events

        /// <summary>
        /// Removing a handler first hands it the lines still waiting, so a handler removed right
        /// after the last write still gets every line.
        /// </summary>
        public event ITextLogEventHandler LogEvent
        {
            add
            {
                lock (threadLock)
                {
                    logEvent += value;
                }
            }
            remove
            {
                PassOnLines();
                lock (threadLock)
                {
                    logEvent -= value;
                }
            }
        }

        #endregion

        #region Fields

        private readonly object threadLock = new object();
        private readonly object passOnLock = new object();
        private ITextLogEventHandler logEvent;
        private int indent;
        private int storedIndent;
        private Thread logThread;
        private bool logThreadStopping;
        private readonly Queue<string> pending = new Queue<string>();

        #endregion

        #region Properties

        public string LogTitle { get; set; }
        public BlockingCollection<string> LogBuffer { get; private set; }

        #endregion

        #region Constructor

        public TextLog2()
        {
            LogBuffer = new BlockingCollection<string>();
        }

        #endregion

        #region Public

        // Write
        public void Write()
        {
            Write(string.Empty);
        }
        public void Write(string message)
        {
            Write(LogLevels.INFO, message);
        }
        public void Write(Exception exception)
        {
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                Write(LogLevels.ERROR, e.Message);
            }
        }
        public void Write(LogLevels level, string message)
        {
            bool threaded;
            lock (threadLock)
            {
                string line = string.Format("{0}{1}{2}{3}",
                    string.IsNullOrEmpty(LogTitle) ? string.Empty : "[" + LogTitle + "] ",
                    new string('\t', indent),
                    level == LogLevels.INFO ? string.Empty : level.ToString() + ": ",
                    message);
                LogBuffer.Add(line);
                pending.Enqueue(line);
                threaded = logThread != null;
            }
            if (!threaded)
            {
                PassOnLines();
            }
        }

        // Sections
        public void WriteSectionHeader(string title)
        {
            Write(title);
            IncreaseIndent();
        }
        public void WriteSectionEnd()
        {
            DecreaseIndent();
        }
        public void WriteSectionEnd(string message)
        {
            Write(message);
            DecreaseIndent();
        }

        // Indent
        public void IncreaseIndent()
        {
            lock (threadLock)
            {
                indent++;
            }
        }
        public void DecreaseIndent()
        {
            lock (threadLock)
            {
                indent = System.Math.Max(0, indent - 1);
            }
        }
        public void StoreIndent()
        {
            lock (threadLock)
            {
                storedIndent = indent;
            }
        }
        public void RestoreIndent()
        {
            lock (threadLock)
            {
                indent = storedIndent;
            }
        }

        // Log thread
        /// <summary>
        /// From now on the lines written are handed to LogEvent by a background thread, so that
        /// writers never wait for the handlers.
        /// </summary>
        public void StartLogThread()
        {
            lock (threadLock)
            {
                if (logThread != null)
                {
                    return;
                }
                logThreadStopping = false;
                logThread = new Thread(RunLogThread) { IsBackground = true, Name = "TextLog2" };
                logThread.Start();
            }
        }
        /// <summary>
        /// Hands on the lines still waiting, then stops the log thread.
        /// </summary>
        public void StopLogThread()
        {
            Thread thread;
            lock (threadLock)
            {
                thread = logThread;
                logThreadStopping = true;
            }
            thread?.Join();
        }

        #endregion

        #region Private

        private void RunLogThread()
        {
            bool stopping = false;
            while (!stopping)
            {
                Thread.Sleep(50);
                lock (threadLock)
                {
                    stopping = logThreadStopping;
                }
                PassOnLines();
            }
            lock (threadLock)
            {
                logThread = null;
            }
            PassOnLines();
        }

        /// <summary>
        /// Hands the lines written since the last pass to the LogEvent handlers.
        /// </summary>
        private void PassOnLines()
        {
            lock (passOnLock)
            {
                List<string> lines;
                ITextLogEventHandler handlers;
                lock (threadLock)
                {
                    lines = new List<string>(pending);
                    pending.Clear();
                    handlers = logEvent;
                }
                foreach (string line in lines)
                {
                    handlers?.Invoke(line);
                }
            }
        }

        #endregion
    }
}
