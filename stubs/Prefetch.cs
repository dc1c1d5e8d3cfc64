// Stand-in for the SDK's bus pre-fetch client (BELROREL.Prefetch): one worker thread copies the
// matching files of a bus service's store <data>/ServiceBUS/<busid> into the local mini-archive
// <data>/LocalPPACS, same layout.
using System;
using System.IO;
using BELROREL.Stubs;

namespace BELROREL.Prefetch
{
    public class FetchFromBUS : IDisposable
    {
        private static readonly StubWorker Worker = new StubWorker();

        public static void Prepare() => Worker.Prepare();
        public static void Quit() => Worker.Quit();
        public static void SetLogFileName(string logFileName) => Worker.SetLogFileName(logFileName);
        public static void ReleaseQueue() => Worker.ReleaseQueue();

        /// <summary>The bus here is a folder: there is nothing to connect to or to log in to.</summary>
        public void ConnectTo(string ip, string port) { }
        public void SetAccessCode(string password) { }

        public void FetchPatient(string busid, string appID, string patientID) => Fetch(busid, "PATIENT", patientID);
        public void FetchStudy(string busid, string appID, string studyInstanceUID) => Fetch(busid, "STUDY", studyInstanceUID);
        public void FetchSeries(string busid, string appID, string seriesInstanceUID) => Fetch(busid, "SERIES", seriesInstanceUID);
        public void FetchImage(string busid, string appID, string sopInstanceUID) => Fetch(busid, "IMAGE", sopInstanceUID);

        private static void Fetch(string busid, string level, string id)
        {
            Worker.Enqueue(() =>
            {
                string from = Store.Root("ServiceBUS", busid);
                foreach (string file in Store.Find(from, level, id))
                {
                    string to = Store.Root("LocalPPACS", file.Substring(from.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(file, to, true);
                    Worker.Write($"Fetched {level} {id} {to}");
                }
            });
        }

        public void Dispose() { }
    }
}
