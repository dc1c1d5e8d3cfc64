// Stand-in for the SDK's viewer loading part (BELROREL.LoadFileToViewer): each source keeps one
// worker thread that takes load requests off a queue, finds the files and "loads" each into the
// viewer by writing a Notify line, or writes the not-found Dialog line the viewer would show.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BELROREL.Stubs;

namespace BELROREL.LoadFileToViewer
{
    /// <summary>State is static per source class T.</summary>
    public abstract class ViewerLoader<T>
    {
        internal static readonly StubWorker Worker = new StubWorker();
        private static readonly HashSet<int> Cancelled = new HashSet<int>();
        private static uint _notifyHwnd, _windowHwnd;

        public static void Prepare() => Worker.Prepare();
        public static void Quit() => Worker.Quit();
        public static void SetLogFileName(string logFileName) => Worker.SetLogFileName(logFileName);
        public static void ReleaseQueue() => Worker.ReleaseQueue();
        public static void BindNotifyHWND(uint hwnd) => _notifyHwnd = hwnd;
        public static void BindWindowHWND(uint hwnd) => _windowHwnd = hwnd;
        public static void ClearBind() => _notifyHwnd = _windowHwnd = 0;

        public static void CancelLoad(int transactionID)
        {
            lock (Cancelled) Cancelled.Add(transactionID);
        }

        private static bool IsCancelled(int tid)
        {
            lock (Cancelled) return Cancelled.Contains(tid);
        }

        /// <summary>Queues a request; find runs on the worker and gives the files to load.</summary>
        internal static void Queue(int tid, string level, string id, Func<string[]> find)
        {
            Worker.Enqueue(() =>
            {
                if (IsCancelled(tid)) return;
                string[] files = find();
                if (files.Length == 0)
                    Worker.Write($"Dialog hwnd={_windowHwnd} tid={tid} not found {level} {id}");
                foreach (string file in files.TakeWhile(f => !IsCancelled(tid)))
                    Worker.Write($"Notify hwnd={_notifyHwnd} tid={tid} {file}");
            });
        }
    }

    /// <summary>Loads from the store &lt;data&gt;/&lt;name of T less "LoadFrom"&gt;.</summary>
    public abstract class StoreLoader<T> : ViewerLoader<T>
    {
        private static void Load(int tid, string level, string id) =>
            Queue(tid, level, id, () => Store.Find(Store.Root(typeof(T).Name.Substring("LoadFrom".Length)), level, id));

        public static void LoadByPatient(int transactionID, string patientID) => Load(transactionID, "PATIENT", patientID);
        public static void LoadByStudy(int transactionID, string studyInstanceUID) => Load(transactionID, "STUDY", studyInstanceUID);
        public static void LoadBySeries(int transactionID, string seriesInstanceUID) => Load(transactionID, "SERIES", seriesInstanceUID);
        public static void LoadByImage(int transactionID, string sopInstanceUID) => Load(transactionID, "IMAGE", sopInstanceUID);
    }

    /// <summary>The local mini-archive: store &lt;data&gt;/LocalPPACS.</summary>
    public class LoadFromLocalPPACS : StoreLoader<LoadFromLocalPPACS> { }

    /// <summary>The archive: store &lt;data&gt;/FlyArchive.</summary>
    public class LoadFromFlyArchive : StoreLoader<LoadFromFlyArchive> { }

    /// <summary>A PACS over DICOM: each load is a C-GET by dcmtk's getscu into &lt;data&gt;/DICOM/&lt;tid&gt;.</summary>
    public class LoadFromDicom : ViewerLoader<LoadFromDicom>, IDisposable
    {
        private string _ip = "", _port = "", _callingAE = "", _calledAE = "";

        public void ConnectTo(string ip, string port, string callingAE, string calledAE)
        {
            _ip = ip; _port = port; _callingAE = callingAE; _calledAE = calledAE;
        }

        public void LoadByPatient(int transactionID, string patientID) => Load(transactionID, "PATIENT", "PatientID", patientID);
        public void LoadByStudy(int transactionID, string studyInstanceUID) => Load(transactionID, "STUDY", "StudyInstanceUID", studyInstanceUID);
        public void LoadBySeries(int transactionID, string seriesInstanceUID) => Load(transactionID, "SERIES", "SeriesInstanceUID", seriesInstanceUID);
        public void LoadByImage(int transactionID, string sopInstanceUID) => Load(transactionID, "IMAGE", "SOPInstanceUID", sopInstanceUID);

        private void Load(int tid, string level, string key, string id)
        {
            string args = string.Join(" ", new[] { "-aet", _callingAE, "-aec", _calledAE, _ip, _port,
                level == "PATIENT" ? "-P" : "-S", "-k", "QueryRetrieveLevel=" + level, "-k", key + "=" + id }
                .Select(a => "\"" + a + "\""));
            Queue(tid, level, id, () => Get(args, Store.Root("DICOM", tid.ToString())));
        }

        private static string[] Get(string args, string folder)
        {
            Directory.CreateDirectory(folder);
            var start = new ProcessStartInfo("getscu", args + " -od \"" + folder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process getscu = Process.Start(start))
            {
                var output = getscu.StandardOutput.ReadToEndAsync();
                string errors = getscu.StandardError.ReadToEnd();
                getscu.WaitForExit();
                Trace.WriteLine("getscu " + args + " exit " + getscu.ExitCode + " " + output.Result + errors);
            }
            return Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        public void Dispose() { }
    }

    /// <summary>A service on the message bus: store &lt;data&gt;/ServiceBUS/&lt;busid&gt;.</summary>
    public class LoadFromBUS : ViewerLoader<LoadFromBUS>, IDisposable
    {
        private string _ip, _port;
        private bool _accessCode, _lossless, _lossy;
        private int _ratio;

        public void ConnectTo(string ip, string port)
        {
            _ip = ip; _port = port;
        }

        public void SetAccessCode(string password) => _accessCode = true;
        public void SetLosslessCompress(bool on) => _lossless = on;

        public void SetLossyCompress(bool on, int ratio)
        {
            _lossy = on; _ratio = ratio;
        }

        public void LoadByPatient(int transactionID, string busid, string appID, string patientID) => Load(transactionID, busid, appID, "PATIENT", patientID);
        public void LoadByStudy(int transactionID, string busid, string appID, string studyInstanceUID) => Load(transactionID, busid, appID, "STUDY", studyInstanceUID);
        public void LoadBySeries(int transactionID, string busid, string appID, string seriesInstanceUID) => Load(transactionID, busid, appID, "SERIES", seriesInstanceUID);
        public void LoadByImage(int transactionID, string busid, string appID, string sopInstanceUID) => Load(transactionID, busid, appID, "IMAGE", sopInstanceUID);

        private void Load(int tid, string busid, string appID, string level, string id)
        {
            string request = $"Request tid={tid} {_ip}:{_port} busid={busid} app={appID} {level} {id} " +
                $"access={_accessCode} lossless={_lossless} lossy={_lossy} ratio={_ratio}";
            Queue(tid, level, id, () =>
            {
                Worker.Write(request);
                return Store.Find(Store.Root("ServiceBUS", busid), level, id);
            });
        }

        public void Dispose() { }
    }
}
