/*
 * Runs the process as a Windows service backed by a VideoService instance.
 */
using System.ServiceProcess;

namespace WebVideoServer
{
    static class Program
    {
        public const string SVC_NAME = "VideoService";

        static void Main()
        {
            ServiceBase.Run(new VideoService());
        }
    }
}
