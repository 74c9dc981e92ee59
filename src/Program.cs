using System.ServiceProcess;

namespace PELTANIX.VUE.DocumentManager.WindowsService
{
    static class Program
    {
        /// <summary>
        /// The main entry point: hands the service to the service host (the Windows service
        /// control manager, or mono-service).
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new DocumentManagerService());
        }
    }
}
