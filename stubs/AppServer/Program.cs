// Stand-in for the application server, which can't be had here. "AppServer.exe PORT [DBFILE]"
// serves the IKNmRevPgWCF contract at net.tcp://localhost:PORT/ until it is killed.
namespace AppServer
{
    using System;
    using System.IO;
    using System.ServiceModel;
    using System.Threading;
    using AppServerComBridge.ServiceReference;

    public static class Program
    {
        public static void Main(string[] pArgs)
        {
            string lStArchivo = pArgs.Length > 1 ? pArgs[1] : "appserver.db";
            Abrir(int.Parse(pArgs[0]), lStArchivo);
            Console.WriteLine("AppServer listening on net.tcp://localhost:" + pArgs[0] + "/ with database " + lStArchivo);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Creates the database file from schema.sql when it is missing, then hosts the service at
        /// net.tcp://localhost:pPuerto/, one service instance a session.
        /// </summary>
        public static ServiceHost Abrir(int pPuerto, string pStArchivo)
        {
            AppServerService.gArchivo = pStArchivo;
            if (!File.Exists(pStArchivo))
            {
                using (StreamReader lLector = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("schema.sql")))
                {
                    AppServerService.Ejecutar(lLector.ReadToEnd());
                }
            }
            ServiceHost lHost = new ServiceHost(typeof(AppServerService));
            lHost.AddServiceEndpoint(typeof(IAppServerWcfService), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + pPuerto + "/");
            lHost.Open();
            return lHost;
        }
    }
}
