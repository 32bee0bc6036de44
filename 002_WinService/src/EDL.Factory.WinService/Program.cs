using System;
using System.Diagnostics;
using System.ServiceProcess;
using log4net;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace EDL.Factory.WinService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
#if DEBUG
            if (Type.GetType("Mono.Runtime") == null) Debugger.Launch();
#endif
            try
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new EDLFactoryWinService() };
                ServiceBase.Run(ServicesToRun);
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("EDLWinService").Error(ex);
            }
        }
    }
}
