// Plays the COM client's part, since there is no COM here: a COM client creates the class by its
// ProgId KNmRevPgBD.KNmRevPg and makes the same calls.
// Example.exe HOST PORT USER PASSWORD [SQL]
namespace Example
{
    using System;
    using AppServerComBridge;

    public static class Program
    {
        public static int Main(string[] pArgs)
        {
            AppServerComClient lCliente = new AppServerComClient();
            lCliente.Set_Appserver(pArgs[0], pArgs[1]);
            if (lCliente.ProgramLogin(new object[] { pArgs[2], pArgs[3] }, out object lDatos, out string lStError) == 1)
            {
                Console.WriteLine("Login failed: " + lStError);
                return 1;
            }
            Console.WriteLine("Logged in: " + string.Join(", ", (object[])lDatos));
            Console.WriteLine("Server date: " + lCliente.BuscarFechaServidor());
            Console.WriteLine("Providers: " + lCliente.AS_GetProviderNames());
            if (pArgs.Length > 4)
            {
                if (lCliente.EjecutarSQL(new object[] { pArgs[4] }, out object lSalida, out lStError) == 0)
                {
                    Console.WriteLine("Result: " + string.Join(", ", (object[])lSalida));
                }
                else
                {
                    Console.WriteLine("SQL error: " + lStError);
                }
            }
            lCliente.Dispose();
            return 0;
        }
    }
}
