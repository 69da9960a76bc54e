using System;
using System.Configuration;
using System.IO;
using System.ServiceModel;
using System.Threading;

namespace WelviLor
{
    // Hosts FENNONIAContentService at the endpoint that App.config gives, and runs until the process is stopped.
    static class Program
    {
        static void Main()
        {
            // The log target and the log file path (beside the program unless rooted) come from App.config.
            ErrorHandler.LoggingMode = (ErrorLoggingModes)Enum.Parse( typeof( ErrorLoggingModes ),
                ConfigurationManager.AppSettings["loggingMode"] );
            ErrorHandler.LogFilePath = Path.Combine( AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationManager.AppSettings["logFilePath"] );

            using( ServiceHost host = new ServiceHost( typeof( FENNONIAContentService ) ) )
            {
                host.Open();
                foreach( var endpoint in host.Description.Endpoints )
                    Console.WriteLine( "Listening at " + endpoint.Address );

                Thread.Sleep( Timeout.Infinite );
            }
        }
    }
}
