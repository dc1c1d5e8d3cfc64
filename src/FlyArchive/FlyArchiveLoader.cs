/*
 * Sends archive load requests for a patient, study, series or image straight to the static archive
 * loading component, with no per-instance client or address. Each request takes the next number
 * from the shared transaction counter and remembers it, so CancelLoad can release the component's
 * queue and cancel that request. Window bindings are likewise held by the component, not by this
 * instance.
 */
using System;

namespace BELROREL.DICOMSDK.ImageLoaders.FlyArchive
{
    public class FlyArchiveLoader: IImageLoaderControler
    {
        /// <summary>
        /// 0 means there is no request to cancel; each load sets it and CancelLoad clears it.
        /// </summary>
        private int _lastTransactionID;

        public FlyArchiveLoader()
        {
            BusID = "FlyViewerServer";
        }

        public string BusID { get; set; }

        /// <summary>
        /// 指定的Hwnd将接收Prefetch File时的事件通知消息。
        /// </summary>
        /// <param name="hwnd">Window的Hwnd(非WPF窗口需要用Control.Handle)。</param>
        public void BindNotifyHWND(uint hwnd)
        {
            // Static call: the handle is kept by the component, not by this loader.
            BELROREL.LoadFileToViewer.LoadFromFlyArchive.BindNotifyHWND(hwnd);
            TraceOut("LoadFromFlyArchive.BindNotifyHWND(hwnd:" + hwnd + ")");
        }

        /// <summary>
        /// 指定 窗口的Hwnd, 当加载一个传输文件时，如果文件不存在，则弹出一个对话窗，该窗口是用这里补指定的Hwnd带入。
        /// </summary>
        /// <param name="hwnd">Window的Hwnd(非WPF窗口需要用Control.Handle)。</param>
        public void BindWindowHWND(uint hwnd)
        {
            BELROREL.LoadFileToViewer.LoadFromFlyArchive.BindWindowHWND(hwnd);
            TraceOut("LoadFromFlyArchive.BindWindowHWND(hwnd:" + hwnd + ")");
        }

        public void CancelLoad()
        {
            // The ID is cleared after cancelling, so a repeated call does nothing.
            if (this._lastTransactionID > 0)
            {
                // Runs before CancelLoad, as in the other loaders; only the last ID is cancelled
                // by number.
                BELROREL.LoadFileToViewer.LoadFromFlyArchive.ReleaseQueue();
                TraceOut("LoadFromFlyArchive.ReleaseQueue();");
                BELROREL.LoadFileToViewer.LoadFromFlyArchive.CancelLoad(this._lastTransactionID);
                TraceOut("LoadFromFlyArchive.CancelLoad(TransactionID:" + this._lastTransactionID + ");");
                this._lastTransactionID = 0;
            }
        }

        public void ClearBind()
        {
            BELROREL.LoadFileToViewer.LoadFromFlyArchive.ClearBind();
            TraceOut("LoadFromFlyArchive.ClearBind();");
        }

        /// <summary>
        /// There is nothing to connect: every load goes through static methods that take no
        /// address.
        /// </summary>
        public void ConnectTo() { }

        public void LoadByImage(string appID, string sopInstanceUID)
        {
            LoadByImage(BusID, appID, sopInstanceUID);
        }

        private void LoadByImage(string busid, string appID, string sopInstanceUID)
        {
            // The ID is drawn as an argument before the call, so it is kept even if the load
            // throws.
            BELROREL.LoadFileToViewer.LoadFromFlyArchive.LoadByImage(this.GetLastTransactionID(), sopInstanceUID);
            TraceOut("LoadFromFlyArchive.LoadByImage(TransactionID:" + this._lastTransactionID + ", sopInstanceUID:" + sopInstanceUID + ");");
        }

        public void LoadByPatient(string appID, string patientID)
        {
            LoadByPatient(BusID, appID, patientID);
        }

        private void LoadByPatient(string busid, string appID, string patientID)
        {
            // Each load overwrites the remembered ID; for example, after a patient load numbered 3
            // and a series load numbered 4, CancelLoad cancels 4.
            BELROREL.LoadFileToViewer.LoadFromFlyArchive.LoadByPatient(this.GetLastTransactionID(), patientID);
            TraceOut("LoadFromFlyArchive.LoadByPatient(TransactionID:" + this._lastTransactionID + ", patientID:" + patientID + ");");
        }

        public void LoadBySeries(string appID, string seriesInstanceUID)
        {
            LoadBySeries(BusID, appID, seriesInstanceUID);
        }

        private void LoadBySeries(string busid, string appID, string seriesInstanceUID)
        {
            BELROREL.LoadFileToViewer.LoadFromFlyArchive.LoadBySeries(this.GetLastTransactionID(), seriesInstanceUID);
            TraceOut("LoadFromFlyArchive.LoadBySeries(TransactionID:" + this._lastTransactionID + ", seriesInstanceUID:" + seriesInstanceUID + ");");
        }

        public void LoadByStudy(string appID, string studyInstanceUID)
        {
            LoadByStudy(BusID, appID, studyInstanceUID);
        }

        private void LoadByStudy(string busid, string appID, string studyInstanceUID)
        {
            BELROREL.LoadFileToViewer.LoadFromFlyArchive.LoadByStudy(this.GetLastTransactionID(), studyInstanceUID);
            TraceOut("LoadFromFlyArchive.LoadByStudy(TransactionID:" + this._lastTransactionID + ", studyInstanceUID:" + studyInstanceUID + ");");
        }

        private int GetLastTransactionID()
        {
            // Numbers come from the counter shared with the other loaders, so one loader's values
            // can skip.
            this._lastTransactionID = CommonTools.TransactionID;
            return this._lastTransactionID;
        }

        public void Dispose()
        { }

        private static void TraceOut(string message)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0} FlyArchiveLoader {1}"
                , DateTime.Now.ToString("yyyyMMdd HH:mm:ss.ffff"), message));
        }
    }
}
