/*
 * Issues DICOM retrieval requests for a patient, study, series or image through the LoadFromDicom
 * component, using a stored address, port and AE title pair. ConnectTo only records these
 * settings; each load creates, connects and disposes its own client and tags the request with a
 * number from the shared transaction counter. The last such number is kept so CancelLoad can
 * release the component's queue and cancel that request. Window bindings and cancellation go
 * through static calls, so they act on the component as a whole, not on this instance's client.
 */
using System;

namespace BELROREL.DICOMSDK.ImageLoaders.DICOM
{
    public class DICOMLoader : IImageLoaderControler
    {
        /// <summary>
        /// Number of the most recent request; 0 means none was issued or it was already cancelled.
        /// </summary>
        private int _lastTransactionID;

        /// <summary>
        /// These start empty; the default constructor leaves them so until ConnectTo or the other
        /// constructor sets them.
        /// </summary>
        private String _ipAddress = "";
        private String _port = "";
        private String _callingAE = "";
        private String _calledAE = "";

        public DICOMLoader()
        {
            TraceOut("Create DICOMLoader");
            BusID = "PPACS";
        }

        public DICOMLoader(String ipAddress, String port, String callingAE, String calledAE)
            : this()
        {
            _ipAddress = ipAddress;
            _port = port;
            _callingAE = callingAE;
            _calledAE = calledAE;

            TraceOut("Create DICOMLoader, IPAddress:" + ipAddress + ";Port:" + _port + ";CallingAE:" + callingAE + ";CalledAE:" + calledAE);
        }

        public String BusID { get; set; }

        /// <summary>
        /// 指定的Hwnd将接收Prefetch File时的事件通知消息。
        /// </summary>
        /// <param name="hwnd">Window的Hwnd(非WPF窗口需要用Control.Handle)。</param>
        public void BindNotifyHWND(uint hwnd)
        {
            // The binding is held by the static component, not by this instance.
            BELROREL.LoadFileToViewer.LoadFromDicom.BindNotifyHWND(hwnd);
            TraceOut("LoadFromDicom.BindNotifyHWND(hwnd:" + hwnd + ")");
        }

        /// <summary>
        /// 指定 窗口的Hwnd, 当加载一个传输文件时，如果文件不存在，则弹出一个对话窗，该窗口是用这里补指定的Hwnd带入。
        /// </summary>
        /// <param name="hwnd">Window的Hwnd(非WPF窗口需要用Control.Handle)。</param>
        public void BindWindowHWND(uint hwnd)
        {
            BELROREL.LoadFileToViewer.LoadFromDicom.BindWindowHWND(hwnd);
            TraceOut("LoadFromDicom.BindWindowHWND(hwnd:" + hwnd + ");");
        }

        public void CancelLoad()
        {
            // As in the local loader, the ID is reset here, so Dispose after CancelLoad does
            // nothing more.
            if (this._lastTransactionID > 0)
            {
                BELROREL.LoadFileToViewer.LoadFromDicom.ReleaseQueue();
                TraceOut("LoadFromDicom.ReleaseQueue();");

                BELROREL.LoadFileToViewer.LoadFromDicom.CancelLoad(this._lastTransactionID);
                TraceOut("LoadFromDicom.CancelLoad(TransactionID:" + this._lastTransactionID + ");");
                this._lastTransactionID = 0;
            }
        }

        public void ClearBind()
        {
            // Clears the bindings of the static component, which also removes ones made through
            // another DICOMLoader.
            BELROREL.LoadFileToViewer.LoadFromDicom.ClearBind();
            TraceOut("LoadFromDicom.ClearBind()");
        }

        public void ConnectTo()
        {
            // Passes the stored values back to the other overload, so this changes nothing; the
            // settings reach the network only in each load.
            ConnectTo(this._ipAddress, this._port, this._callingAE, this._calledAE);
        }

        public void ConnectTo(String ipAddress, String port, String callingAE, String calledAE)
        {
            // No connection is opened here; the next load reads these fields.
            _ipAddress = ipAddress;
            _port = port;
            _callingAE = callingAE;
            _calledAE = calledAE;
        }

        public void LoadByImage(string appID, string sopInstanceUID)
        {
            LoadByImage(BusID, appID, sopInstanceUID);
        }

        private void LoadByImage(string busid, string appID, string sopInstanceUID)
        {
            // A new client per request means a change from ConnectTo takes effect on the next
            // load. It is disposed once the request is issued, or when issuing it throws;
            // cancelling relies on the static CancelLoad with the transaction ID, not on it.
            using (BELROREL.LoadFileToViewer.LoadFromDicom dicomLoader = new BELROREL.LoadFileToViewer.LoadFromDicom())
            {
                dicomLoader.ConnectTo(this._ipAddress, this._port, this._callingAE, this._calledAE);
                TraceOut("ConnectTo(IPAddress:" + _ipAddress + ",Port:" + _port + ",CallingAE:" + _callingAE + ",CalledAE:" + _calledAE + ");");
                // GetLastTransactionID runs before the call, so the ID is stored even if the load
                // throws, and CancelLoad can still target it.
                dicomLoader.LoadByImage(this.GetLastTransactionID(), sopInstanceUID);
            }
            // Logged after the client is disposed, so this line is skipped when the request
            // throws.
            TraceOut("LoadByImage(TransactionID:" + this._lastTransactionID + ", sopInstanceUID:" + sopInstanceUID + ");");
        }

        public void LoadByPatient(string appID, string patientID)
        {
            LoadByPatient(BusID, appID, patientID);
        }

        private void LoadByPatient(string busid, string appID, string patientID)
        {
            using (BELROREL.LoadFileToViewer.LoadFromDicom dicomLoader = new BELROREL.LoadFileToViewer.LoadFromDicom())
            {
                dicomLoader.ConnectTo(this._ipAddress, this._port, this._callingAE, this._calledAE);
                TraceOut("ConnectTo(IPAddress:" + _ipAddress + ",Port:" + _port + ",CallingAE:" + _callingAE + ",CalledAE:" + _calledAE + ");");
                // Same per-request client as LoadByImage; the ID drawn here replaces the previous
                // one, so only this request can be cancelled by ID.
                dicomLoader.LoadByPatient(this.GetLastTransactionID(), patientID);
            }
            TraceOut("LoadByPatient(TransactionID:" + this._lastTransactionID + ", patientID:" + patientID + ");");
        }

        public void LoadBySeries(string appID, string seriesInstanceUID)
        {
            LoadBySeries(BusID, appID, seriesInstanceUID);
        }

        private void LoadBySeries(string busid, string appID, string seriesInstanceUID)
        {
            using (BELROREL.LoadFileToViewer.LoadFromDicom dicomLoader = new BELROREL.LoadFileToViewer.LoadFromDicom())
            {
                dicomLoader.ConnectTo(this._ipAddress, this._port, this._callingAE, this._calledAE);
                TraceOut("ConnectTo(IPAddress:" + _ipAddress + ",Port:" + _port + ",CallingAE:" + _callingAE + ",CalledAE:" + _calledAE + ");");
                // Any earlier request from this loader is now reachable only through the
                // ReleaseQueue call in CancelLoad.
                dicomLoader.LoadBySeries(this.GetLastTransactionID(), seriesInstanceUID);
            }
            TraceOut("LoadBySeries(TransactionID:" + this._lastTransactionID + ", seriesInstanceUID:" + seriesInstanceUID + ");");
        }

        public void LoadByStudy(string appID, string studyInstanceUID)
        {
            LoadByStudy(BusID, appID, studyInstanceUID);
        }

        private void LoadByStudy(string busid, string appID, string studyInstanceUID)
        {
            using (BELROREL.LoadFileToViewer.LoadFromDicom dicomLoader = new BELROREL.LoadFileToViewer.LoadFromDicom())
            {
                dicomLoader.ConnectTo(this._ipAddress, this._port, this._callingAE, this._calledAE);
                TraceOut("ConnectTo(IPAddress:" + _ipAddress + ",Port:" + _port + ",CallingAE:" + _callingAE + ",CalledAE:" + _calledAE + ");");
                dicomLoader.LoadByStudy(this.GetLastTransactionID(), studyInstanceUID);
            }
            TraceOut("LoadByStudy(TransactionID:" + this._lastTransactionID + ", studyInstanceUID:" + studyInstanceUID + ");");
        }

        private int GetLastTransactionID()
        {
            // Reads the shared counter, so one loader's IDs are not consecutive when other loaders
            // issue requests in between: if another loader took 5, this gets 6.
            this._lastTransactionID = CommonTools.TransactionID;
            return this._lastTransactionID;
        }

        public void Dispose()
        {
            // Cancel first, then unbind; a second Dispose finds the ID at 0 and only clears the
            // bindings again.
            this.CancelLoad();
            this.ClearBind();
            TraceOut("Dispose()");
        }

        private static void TraceOut(string message)
        {
            // Prefixes the timestamp and class name so the lines of the several loaders can be
            // told apart in one trace.
            System.Diagnostics.Trace.WriteLine(string.Format("{0} DICOMLoader {1}"
                , DateTime.Now.ToString("yyyyMMdd HH:mm:ss.ffff"), message));
        }
    }
}
