namespace BELROREL.DICOMSDK.ImageLoaders.BUSFetch
{
    /// <summary>
    /// Wraps one bus pre-fetch client; the address and port are kept until ConnectTo is called.
    /// </summary>
    public class BUSFetcher
    {
        public string IPAddress;
        public string Port;

        BELROREL.Prefetch.FetchFromBUS _busFetcher;

        /// <summary>
        /// Uses the bus client's default command port, not a port taken from the node.
        /// </summary>
        public BUSFetcher(ZeroConfig.FlyViewerNode node)
            : this(node.IPAddress, BELROREL.ServiceBus.Controller.BUSClient.GetDefCommandPort())
        {
            // An access password is set whenever AccessCode is on or a password is present, so
            // AccessCode with no password sets an empty or null one.
            if (node.AccessCode || !string.IsNullOrEmpty(node.AccessPassword))
            {
                this._busFetcher.SetAccessCode(node.AccessPassword);
            }
        }

        /// <summary>
        /// Chains to the private constructor first, so the inner client exists before the address
        /// is stored.
        /// </summary>
        public BUSFetcher(string ipAddress, string port)
            : this()
        {
            IPAddress = ipAddress;
            Port = port;
        }

        private BUSFetcher()
        {
            _busFetcher = new BELROREL.Prefetch.FetchFromBUS();
        }

        /// <summary>
        /// The finalizer also disposes the inner client, so an explicit Dispose followed by
        /// collection disposes it twice.
        /// </summary>
        ~BUSFetcher()
        {
            _busFetcher.Dispose();
        }


        /// <summary>
        /// 设置中止预提取队列中的所有任务。
        /// </summary>
        public void ReleaseQueue()
        {
            // Static call: it stops the shared pre-fetch queue for every fetcher, not only this
            // instance.
            BELROREL.Prefetch.FetchFromBUS.ReleaseQueue();
        }

        /// <summary>
        /// 用指定的地址和端口，连接到BUS。
        /// </summary>
        public void ConnectTo()
        {
            // Must run before any Load call, because the constructors only store the address and
            // port.
            this._busFetcher.ConnectTo(IPAddress, Port);
        }
        /// <summary>
        /// 根据 SOP Instance UID 来预提取PACS数据（插队）。
        /// </summary>
        /// <param name="busid">BUS中，PACS服务的ID。</param>
        /// <param name="appID">BUS中，EXE的ID。</param>
        /// <param name="sopInstanceUID">Image 唯一标识</param>
        public void LoadByImage(string busid, string appID, string sopInstanceUID)
        {
            this._busFetcher.FetchImage(busid, appID, sopInstanceUID);
        }
        /// <summary>
        /// 根据 Patient ID 来预提取PACS数据（插队）。
        /// </summary>
        /// <param name="busid">BUS中，PACS服务的ID。</param>
        /// <param name="appID">BUS中，EXE的ID。</param>
        /// <param name="patientID">Patient 唯一标识</param>
        public void LoadByPatient(string busid, string appID, string patientID)
        {
            this._busFetcher.FetchPatient(busid, appID, patientID);
        }
        /// <summary>
        /// 根据 Series Instance UID 来预提取PACS数据（插队）。
        /// </summary>
        /// <param name="busid">BUS中，PACS服务的ID。</param>
        /// <param name="appID">BUS中，EXE的ID。</param>
        /// <param name="seriesInstanceUID">Series 唯一标识</param>
        public void LoadBySeries(string busid, string appID, string seriesInstanceUID)
        {
            this._busFetcher.FetchSeries(busid, appID, seriesInstanceUID);
        }
        /// <summary>
        /// 根据 Study Instance UID 来预提取PACS数据（插队）。
        /// </summary>
        /// <param name="busid">BUS中，PACS服务的ID。</param>
        /// <param name="appID">BUS中，EXE的ID。</param>
        /// <param name="studyInstanceUID">Study 唯一标识</param>
        public void LoadByStudy(string busid, string appID, string studyInstanceUID)
        {
            this._busFetcher.FetchStudy(busid, appID, studyInstanceUID);
        }

        public void Dispose()
        {
            if (_busFetcher != null)
            {
                this._busFetcher.Dispose();
            }
        }
    }
}
