/*
 * Manages startup and shutdown of the bus loading component and its log file. A static flag shared
 * by all instances keeps Prepare from starting it twice and Quit from stopping it when it was not
 * started. The log goes to a fixed file in a log folder under the application base directory,
 * which is created first if missing.
 */
using System;

namespace BELROREL.DICOMSDK.ImageLoaders.ServiceBUS
{
    public class BUSLoadServer : IServer
    {
        #region 内部服务（预加载元件）

        private static bool _isPrepare;
        public void Prepare()
        {
            if (_isPrepare) return;

            TraceOut("Start BELROREL.LoadFileToViewer.LoadFromBUS.Prepare()");
            BELROREL.LoadFileToViewer.LoadFromBUS.Prepare();
            TraceOut("End BELROREL.LoadFileToViewer.LoadFromBUS.Prepare()");
            // Only set after a successful Prepare.
            _isPrepare = true;
        }

        /// <summary>
        /// 启动后，建议调用这个方法，将日志打在程序目录下的log目录中。
        /// </summary>
        public void SetLogFileName()
        {
            String logroot = String.Format(@"{0}log", AppDomain.CurrentDomain.BaseDirectory);
            CommonTools.CreatePath(logroot);
            SetLogFileName(String.Format(@"{0}\{1}", logroot, @"Load.BUS.Log"));
        }

        /// <summary>
        /// 设置接收预回调函数的log文件路径（需要确保文件路径真实有效）。
        /// </summary>
        /// <param name="logFileName"></param>
        private void SetLogFileName(String logFileName)
        {
            // Here the trace line is written before the component call, so it appears even if
            // SetLogFileName throws.
            TraceOut("BELROREL.LoadFileToViewer.LoadFromBUS.SetLogFileName(" + logFileName + ")");
            BELROREL.LoadFileToViewer.LoadFromBUS.SetLogFileName(logFileName);
        }

        public void Quit()
        {
            if (!_isPrepare) return;

            TraceOut("Start BELROREL.LoadFileToViewer.LoadFromBUS.Quit()");
            BELROREL.LoadFileToViewer.LoadFromBUS.Quit();
            TraceOut("End BELROREL.LoadFileToViewer.LoadFromBUS.Quit()");

            // Lets Prepare run again later.
            _isPrepare = false;
        }

        private static void TraceOut(String message)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0} BUSLoadServer {1}"
                , DateTime.Now.ToString("yyyyMMdd HH:mm:ss.ffff"), message));
        }

        #endregion
    }
}
