/*
 * Forwards load requests for a patient, study, series or image to the static local store loading
 * component, whose calls take no address, so ConnectTo is empty. Every request is tagged with the
 * next number from the shared transaction counter, and that number is remembered for CancelLoad.
 * Dispose cancels the remembered request and clears the window bindings, which belong to the
 * component rather than to this instance.
 */
using System;

namespace BELROREL.DICOMSDK.ImageLoaders.LocalPPACS
{
    public class LocalPPACSLoader : IImageLoaderControler
    {
        /// <summary>
        /// Last issued transaction ID; 0 after construction or after CancelLoad.
        /// </summary>
        private int _lastTransactionID;

        public LocalPPACSLoader()
        {
            BusID = "PPACS";
        }

        public string BusID { get; set; }

        /// <summary>
        /// 指定的Hwnd将接收Prefetch File时的事件通知消息。
        /// </summary>
        /// <param name="hwnd">Window的Hwnd(非WPF窗口需要用Control.Handle)。</param>
        public void BindNotifyHWND(uint hwnd)
        {
            // The handle is stored by the static component rather than tied to this loader.
            BELROREL.LoadFileToViewer.LoadFromLocalPPACS.BindNotifyHWND(hwnd);
            TraceOut("LoadFromLocalPPACS.BindNotifyHWND(hwnd:" + hwnd + ")");
        }

        /// <summary>
        /// 指定 窗口的Hwnd, 当加载一个传输文件时，如果文件不存在，则弹出一个对话窗，该窗口是用这里补指定的Hwnd带入。
        /// </summary>
        /// <param name="hwnd">Window的Hwnd(非WPF窗口需要用Control.Handle)。</param>
        public void BindWindowHWND(uint hwnd)
        {
            BELROREL.LoadFileToViewer.LoadFromLocalPPACS.BindWindowHWND(hwnd);
            TraceOut("LoadFromLocalPPACS.BindWindowHWND(hwnd:" + hwnd + ");");
        }

        public void CancelLoad()
        {
            // The guard skips the calls when no load was made or the last one was cancelled; the
            // reset below keeps a second call, such as the one from Dispose, from cancelling
            // again.
            if (this._lastTransactionID > 0)
            {
                BELROREL.LoadFileToViewer.LoadFromLocalPPACS.ReleaseQueue();
                TraceOut("LoadFromLocalPPACS.ReleaseQueue();");
                BELROREL.LoadFileToViewer.LoadFromLocalPPACS.CancelLoad(this._lastTransactionID);
                TraceOut("LoadFromLocalPPACS.CancelLoad(TransactionID:" + this._lastTransactionID + ");");
                this._lastTransactionID = 0;
            }
        }

        public void ClearBind()
        {
            BELROREL.LoadFileToViewer.LoadFromLocalPPACS.ClearBind();
            TraceOut("LoadFromLocalPPACS.ClearBind()");
        }

        /// <summary>
        /// Left empty because the static load calls take no address or port.
        /// </summary>
        public void ConnectTo()
        {
        }

        public void LoadByImage(string appID, string sopInstanceUID)
        {
            LoadByImage(BusID, appID, sopInstanceUID);
        }

        private void LoadByImage(string busid, string appID, string sopInstanceUID)
        {
            // The new ID is stored before the component call, so a throwing load can still be
            // cancelled by ID.
            BELROREL.LoadFileToViewer.LoadFromLocalPPACS.LoadByImage(this.GetLastTransactionID(), sopInstanceUID);
            TraceOut("LoadFromLocalPPACS.LoadByImage(TransactionID:" + this._lastTransactionID + ", sopInstanceUID:" + sopInstanceUID + ");");
        }

        public void LoadByPatient(string appID, string patientID)
        {
            LoadByPatient(BusID, appID, patientID);
        }

        private void LoadByPatient(string busid, string appID, string patientID)
        {
            // Overwrites any earlier ID; with loads numbered 7 and then 8, CancelLoad cancels only
            // 8 by number.
            BELROREL.LoadFileToViewer.LoadFromLocalPPACS.LoadByPatient(this.GetLastTransactionID(), patientID);
            TraceOut("LoadFromLocalPPACS.LoadByPatient(TransactionID:" + this._lastTransactionID + ", patientID:" + patientID + ");");
        }

        public void LoadBySeries(string appID, string seriesInstanceUID)
        {
            LoadBySeries(BusID, appID, seriesInstanceUID);
        }

        private void LoadBySeries(string busid, string appID, string seriesInstanceUID)
        {
            BELROREL.LoadFileToViewer.LoadFromLocalPPACS.LoadBySeries(this.GetLastTransactionID(), seriesInstanceUID);
            TraceOut("LoadFromLocalPPACS.LoadBySeries(TransactionID:" + this._lastTransactionID + ", seriesInstanceUID:" + seriesInstanceUID + ");");
        }

        public void LoadByStudy(string appID, string studyInstanceUID)
        {
            LoadByStudy(BusID, appID, studyInstanceUID);
        }

        private void LoadByStudy(string busid, string appID, string studyInstanceUID)
        {
            BELROREL.LoadFileToViewer.LoadFromLocalPPACS.LoadByStudy(this.GetLastTransactionID(), studyInstanceUID);
            TraceOut("LoadFromLocalPPACS.LoadByStudy(TransactionID:" + this._lastTransactionID + ", studyInstanceUID:" + studyInstanceUID + ");");
        }

        private int GetLastTransactionID()
        {
            // Reads the process-wide counter, so this loader's IDs skip numbers taken by the
            // DICOM, archive and bus loaders.
            this._lastTransactionID = CommonTools.TransactionID;
            return this._lastTransactionID;
        }

        public void Dispose()
        {
            // Cancel before unbinding; calling Dispose twice cancels once but clears the bindings
            // twice.
            this.CancelLoad();
            this.ClearBind();
            TraceOut("Dispose()");
        }

        private static void TraceOut(string message)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0} LocalPPACSLoader {1}"
                , DateTime.Now.ToString("yyyyMMdd HH:mm:ss.ffff"), message));
        }
    }
}
