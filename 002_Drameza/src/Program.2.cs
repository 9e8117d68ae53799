using System.ServiceProcess;

namespace Drameza {
    static class Program {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main() {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new GalraTra() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
