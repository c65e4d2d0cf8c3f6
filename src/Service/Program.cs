/*
 * Entry point: an optional first command-line argument replaces the default gateway version that
 * Service logs, then one Service instance is handed to ServiceBase.Run, which blocks while the
 * service runs.
 */
using System.ServiceProcess;
using KWGService;

namespace Service
{
    public class Program
    {
        public static string gatewayVersion = "5.7.0";
        static void Main(string[] args)
        {
            if (args.Length != 0)
            {
                gatewayVersion = args[0];
            }
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
