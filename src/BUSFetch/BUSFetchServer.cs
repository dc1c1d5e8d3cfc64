/*
 * Starts and stops the bus prefetch component and points its log at a file under the application
 * base directory. Prepare and Quit share one static flag, so once any instance has prepared,
 * further Prepare calls return early until some instance calls Quit. Each step is traced with a
 * timestamp.
 */
using System;

namespace BELROREL.DICOMSDK.ImageLoaders.BUSFetch
{
    public class BUSFetchServer : IServer
    {
        public void Prepare()
        {
            if (_isPrepare) return;

            TraceOut("Start BELROREL.Prefetch.FetchFromBUS.Prepare()");
            BELROREL.Prefetch.FetchFromBUS.Prepare();
            TraceOut("End BELROREL.Prefetch.FetchFromBUS.Prepare()");
            // Set only after the component's Prepare returns; if that call throws, the flag stays
            // false and the next Prepare tries again.
            _isPrepare = true;
        }

        #region 内部服务（预加载元件）

        /// <summary>
        /// 启动后，建议调用这个方法，将日志打在程序目录下的log目录中。
        /// </summary>
        public void SetLogFileName()
        {
            String logroot = String.Format(@"{0}log", AppDomain.CurrentDomain.BaseDirectory);
            CommonTools.CreatePath(logroot);
            // Yields a file named BUSFetchServer.Log in the log folder, which the line above
            // creates when it is missing.
            SetLogFileName(String.Format(@"{0}\{1}", logroot, @"BUSFetchServer.Log"));
        }

        /// <summary>
        /// 设置接收预回调函数的log文件路径（需要确保文件路径真实有效）。
        /// </summary>
        /// <param name="logFileName"></param>
        private void SetLogFileName(String logFileName)
        {
            TraceOut("BELROREL.Prefetch.FetchFromBUS.SetLogFileName(" + logFileName +")");
            BELROREL.Prefetch.FetchFromBUS.SetLogFileName(logFileName);
        }

        private static bool _isPrepare;
        public void Quit()
        {
            if (!_isPrepare) return;

            TraceOut("Start BELROREL.Prefetch.FetchFromBUS.Quit()");
            BELROREL.Prefetch.FetchFromBUS.Quit();
            TraceOut("End BELROREL.Prefetch.FetchFromBUS.Quit()");

            _isPrepare = false;
        }



        private static void TraceOut(String message)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0} BUSFetchServer {1}"
                , DateTime.Now.ToString("yyyyMMdd HH:mm:ss.ffff"), message));
        }


        #endregion
        

        

    }
}
