using System.ServiceProcess;

namespace SecondScreenService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // ServiceBase.Run blocks until the service stops, so the Service Control Manager must
            // start this process.
            ServiceBase[] services = { new SecondScreenService() };
            ServiceBase.Run(services);
        }
    }
}
