using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The stand-ins keep static state per class and one data folder setting: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BELROREL.DICOMSDK.ImageLoaders.Tests
{
    /// <summary>A fresh data folder (IMAGELOADERS_DATA), the stores laid out in it, the loads' log lines.</summary>
    public static class TestData
    {
        /// <summary>Also empties the log files, which outlive a test run.</summary>
        public static string NewDataFolder()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
            if (Directory.Exists(log)) Array.ForEach(Directory.GetFiles(log), File.Delete);
            string data = Path.Combine(Path.GetTempPath(), "imageloaders-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("IMAGELOADERS_DATA", data);
            return data;
        }

        /// <summary>
        /// Patient P1: study S1 (series S1.1: I1, I2; series S1.2: I3), study S2 (series S2.1: I4);
        /// patient P2: study S3 (series S3.1: I5). Returns the file of each image, I1 first.
        /// </summary>
        public static string[] MakeStore(string store)
        {
            string[] images = { "P1/S1/S1.1/I1", "P1/S1/S1.1/I2", "P1/S1/S1.2/I3", "P1/S2/S2.1/I4", "P2/S3/S3.1/I5" };
            return images.Select(image =>
            {
                string file = Path.Combine(Environment.GetEnvironmentVariable("IMAGELOADERS_DATA"), store, image + ".dcm");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, image);
                return file;
            }).ToArray();
        }

        /// <summary>The id that the next load will take from CommonTools (reading it counts one).</summary>
        public static int NextTransactionID() => CommonTools.TransactionID + 1;

        public static string[] LogLines(string logName)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", logName);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        /// <summary>Waits until a log line satisfies the condition; returns all the log's lines.</summary>
        public static string[] WaitForLog(string logName, Func<string, bool> condition, int seconds = 20)
        {
            for (int waited = 0; waited < seconds * 10; waited++)
            {
                string[] lines = LogLines(logName);
                if (lines.Any(condition)) return lines;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no such line in " + logName);
        }

        /// <summary>
        /// Loads an id that no store holds and waits for its not-found line: the worker takes the
        /// requests in order, so every earlier load is done by then. Returns the log's lines.
        /// </summary>
        public static string[] Settle(string logName, Action<string> loadStudy)
        {
            string unknown = "unknown-" + Guid.NewGuid().ToString("N");
            loadStudy(unknown);
            return WaitForLog(logName, line => line.EndsWith(" not found STUDY " + unknown));
        }

        /// <summary>The lines that one transaction wrote.</summary>
        public static string[] For(this string[] lines, int tid) => lines.Where(line => line.Contains(" tid=" + tid + " ")).ToArray();
    }
}
