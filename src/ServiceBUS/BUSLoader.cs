/*
 * Loads patient, study, series or image data over the service bus through one owned LoadFromBUS
 * client. The node constructor configures the access code, transfer compression, bus ID and
 * application ID from the node's settings; ConnectTo then gives the client the stored address and
 * port. Each load draws the next shared transaction number, keeps it for CancelLoad, and replaces
 * the caller's application ID with ApplicationID when that is set. Window bindings and
 * cancellation are static calls on the component, not on this client.
 */
using System;

namespace BELROREL.DICOMSDK.ImageLoaders.ServiceBUS
{
    public class BUSLoader : IImageLoaderControler
    {
        public string IPAddress;
        public string Port;

        BELROREL.LoadFileToViewer.LoadFromBUS _busLoader;
        private int _lastTransactionID;
        /// <summary>
        /// When non-empty, overrides the appID passed to every load.
        /// </summary>
        public string ApplicationID = "";
        public BUSLoader(ZeroConfig.FlyViewerNode node)
            : this(node.IPAddress, BELROREL.ServiceBus.Controller.BUSClient.GetDefCommandPort())
        {
            #region 传输验证
            // Applied when the node either asks for an access code or has a password; the password
            // is passed as stored, even when empty.
            if (node.AccessCode || !string.IsNullOrEmpty(node.AccessPassword))
            {
                this._busLoader.SetAccessCode(node.AccessPassword);
            }
            #endregion

            #region 传输压缩
            // Chooses one of three setups: no compression, lossless only, or lossy only; unknown
            // types fall to the first.
            switch (node.CompressType)
            {
                case BELROREL.DICOMSDK.ZeroConfig.CompressType.LEL:
                default:
                    this._busLoader.SetLosslessCompress(false);
                    this._busLoader.SetLossyCompress(false, 0);
                    break;
                case BELROREL.DICOMSDK.ZeroConfig.CompressType.CR:
                    this._busLoader.SetLosslessCompress(true);
                    this._busLoader.SetLossyCompress(false, 0);
                    break;
                case BELROREL.DICOMSDK.ZeroConfig.CompressType.JPEG:
                    this._busLoader.SetLosslessCompress(false);
                    //IJG 2000 只有10个等级
                    //实际用的值是数值，不是等级号
                    int ratio = node.CompressRatio <= 0 ? 1 : (node.CompressRatio > 10 ? 10 : node.CompressRatio);
                    // The ratio is clamped to 1..10 before indexing, for example 0 becomes 1, 15
                    // becomes 10 and 4 stays 4, so PosToRatio needs at least 11 entries.
                    this._busLoader.SetLossyCompress(true, BELROREL.DICOMSDK.ZeroConfig.FlyViewerNode.PosToRatio[ratio]);
                    break;
            }
            #endregion

            #region BusID
            // This replaces the default set by the (ip, port) constructor, falling back to a fixed
            // name when the node gives none.
            if (!String.IsNullOrEmpty(node.BUSID))
            {
                this.BusID = node.BUSID;
            }
            else
            {
                this.BusID = "FlyViewerServer";
            }
            #endregion

            #region AppID
            if (!String.IsNullOrEmpty(node.ApplicationID))
            {
                this.ApplicationID = node.ApplicationID;
            }
            #endregion
        }

        public BUSLoader(string ipAddress, string port)
            : this()
        {
            // Only stored; ConnectTo reads these fields, so changing them before that call changes
            // the target.
            IPAddress = ipAddress;
            Port = port;
            // Default for direct use; the node constructor overwrites it after this body runs.
            BusID = "__BUSServer";
        }

        private BUSLoader()
        {
            // Every constructor ends up here first, so the client exists before any node settings
            // are applied.
            _busLoader = new BELROREL.LoadFileToViewer.LoadFromBUS();
        }

        ~BUSLoader()
        {
            _busLoader.Dispose();
        }

        public string BusID { get; set; }

        /// <summary>
        /// 指定的Hwnd将接收Prefetch File时的事件通知消息。
        /// </summary>
        /// <param name="hwnd">Window的Hwnd(非WPF窗口需要用Control.Handle)。</param>
        public void BindNotifyHWND(uint hwnd)
        {
            BELROREL.LoadFileToViewer.LoadFromBUS.BindNotifyHWND(hwnd);
        }

        /// <summary>
        /// 指定 窗口的Hwnd, 当加载一个传输文件时，如果文件不存在，则弹出一个对话窗，该窗口是用这里补指定的Hwnd带入。
        /// </summary>
        /// <param name="hwnd">Window的Hwnd(非WPF窗口需要用Control.Handle)。</param>
        public void BindWindowHWND(uint hwnd)
        {
            BELROREL.LoadFileToViewer.LoadFromBUS.BindWindowHWND(hwnd);
        }

        public void CancelLoad()
        {
            if (this._lastTransactionID > 0)
            {
                // The shared queue is released first; the ID is then cleared, so a repeat call
                // does nothing.
                BELROREL.LoadFileToViewer.LoadFromBUS.ReleaseQueue();
                BELROREL.LoadFileToViewer.LoadFromBUS.CancelLoad(this._lastTransactionID);
                this._lastTransactionID = 0;
            }
        }

        public void ClearBind()
        {
            BELROREL.LoadFileToViewer.LoadFromBUS.ClearBind();
        }

        public void ConnectTo()
        {
            // Unlike the DICOM loader, the owned client receives the address here, and later loads
            // reuse that client.
            _busLoader.ConnectTo(IPAddress, Port);
        }

        public void LoadByImage(string appID, string sopInstanceUID)
        {
            LoadByImage(BusID, appID, sopInstanceUID);
        }

        private void LoadByImage(string busid, string appID, string sopInstanceUID)
        {
            // An empty ApplicationID keeps the caller's appID; with ApplicationID set, the
            // caller's value is ignored.
            if (!string.IsNullOrEmpty(this.ApplicationID))
            {
                appID = this.ApplicationID;
            }
            // The ID is stored before the client call, so CancelLoad can target it even if this
            // throws.
            _busLoader.LoadByImage(this.GetLastTransactionID(), busid, appID, sopInstanceUID);
        }

        public void LoadByPatient(string appID, string patientID)
        {
            LoadByPatient(BusID, appID, patientID);
        }

        private void LoadByPatient(string busid, string appID, string patientID)
        {
            if (!string.IsNullOrEmpty(this.ApplicationID))
            {
                appID = this.ApplicationID;
            }
            _busLoader.LoadByPatient(this.GetLastTransactionID(), busid, appID, patientID);
        }

        public void LoadBySeries(string appID, string seriesInstanceUID)
        {
            LoadBySeries(BusID, appID, seriesInstanceUID);
        }

        private void LoadBySeries(string busid, string appID, string seriesInstanceUID)
        {
            if (!string.IsNullOrEmpty(this.ApplicationID))
            {
                appID = this.ApplicationID;
            }
            _busLoader.LoadBySeries(this.GetLastTransactionID(), busid, appID, seriesInstanceUID);
        }

        public void LoadByStudy(string appID, string studyInstanceUID)
        {
            LoadByStudy(BusID, appID, studyInstanceUID);
        }

        private void LoadByStudy(string busid, string appID, string studyInstanceUID)
        {
            if (!string.IsNullOrEmpty(this.ApplicationID))
            {
                appID = this.ApplicationID;
            }
            _busLoader.LoadByStudy(this.GetLastTransactionID(), busid, appID, studyInstanceUID);
        }
        private int GetLastTransactionID()
        {
            this._lastTransactionID = CommonTools.TransactionID;
            return this._lastTransactionID;
        }

        public void Dispose()
        {
            if (this._busLoader != null)
            {
                this._busLoader.Dispose();
            }
        }
    }
}
