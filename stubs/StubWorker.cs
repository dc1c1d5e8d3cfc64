// Stand-in support (not part of the SDK): the data folder, the store look-up, and the one worker
// thread with its queue and log that each stand-in class keeps.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace BELROREL.Stubs
{
    internal static class Store
    {
        /// <summary>The setting IMAGELOADERS_DATA, else "&lt;base directory&gt;data".</summary>
        public static string DataFolder
        {
            get
            {
                string data = Environment.GetEnvironmentVariable("IMAGELOADERS_DATA");
                return string.IsNullOrEmpty(data) ? AppDomain.CurrentDomain.BaseDirectory + "data" : data;
            }
        }

        public static string Root(params string[] parts) => Path.Combine(new[] { DataFolder }.Concat(parts).ToArray());

        /// <summary>
        /// Files of a store laid out Patient/Study/Series/SOP.dcm under the folder (image: the file)
        /// named by the id at the level's depth.
        /// </summary>
        public static string[] Find(string root, string level, string id)
        {
            int depth = Array.IndexOf(new[] { "PATIENT", "STUDY", "SERIES", "IMAGE" }, level) + 1;
            if (!Directory.Exists(root)) return new string[0];
            IEnumerable<string> parents = new[] { root };
            for (int i = 1; i < depth; i++) parents = parents.SelectMany(Directory.GetDirectories);
            if (level == "IMAGE")
                return parents.Select(d => Path.Combine(d, id + ".dcm")).Where(File.Exists).ToArray();
            return parents.Select(d => Path.Combine(d, id)).Where(Directory.Exists)
                .SelectMany(d => Directory.GetFiles(d, "*.dcm", SearchOption.AllDirectories))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }
    }

    internal sealed class StubWorker
    {
        private readonly object _lock = new object();
        private readonly object _logLock = new object();
        private readonly Queue<Action> _queue = new Queue<Action>();
        private Thread _thread;
        private bool _running;
        private string _logFile;

        public void Prepare()
        {
            lock (_lock)
            {
                if (_thread != null) return;
                _running = true;
                _thread = new Thread(Run) { IsBackground = true };
                _thread.Start();
            }
        }

        public void Quit()
        {
            Thread thread;
            lock (_lock)
            {
                thread = _thread;
                _thread = null;
                _running = false;
                Monitor.PulseAll(_lock);
            }
            thread?.Join();
        }

        public void Enqueue(Action request)
        {
            lock (_lock)
            {
                _queue.Enqueue(request);
                Monitor.PulseAll(_lock);
            }
        }

        public void ReleaseQueue()
        {
            lock (_lock) _queue.Clear();
        }

        /// <summary>'\' in the path is taken as this machine's directory separator.</summary>
        public void SetLogFileName(string path) => _logFile = path.Replace('\\', Path.DirectorySeparatorChar);

        public void Write(string line)
        {
            Trace.WriteLine(line);
            lock (_logLock)
            {
                if (_logFile != null) File.AppendAllText(_logFile, line + Environment.NewLine);
            }
        }

        private void Run()
        {
            while (true)
            {
                Action request;
                lock (_lock)
                {
                    while (_running && _queue.Count == 0) Monitor.Wait(_lock);
                    if (!_running) return;
                    request = _queue.Dequeue();
                }
                try { request(); }
                catch (Exception ex) { Write("Error " + ex.Message); }
            }
        }
    }
}
