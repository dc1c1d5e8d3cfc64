/*
 * Declares an internal server contract for preparing, setting the log file name and quitting.
 */
namespace BELROREL.DICOMSDK.ImageLoaders
{
    interface IServer
    {
        void Prepare();
        void SetLogFileName();
        void Quit();
    }
}
