extern alias Servidor;

namespace AppServerComBridge.Tests
{
    using System;
    using System.Data;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// The stand-in, answering AS_ApplyUpdates two seconds after it has applied the delta.
    /// </summary>
    public class ServidorLento : AppServer.AppServerService, Servidor::AppServerComBridge.ServiceReference.IAppServerWcfService
    {
        /// <summary>
        /// Because ServidorLento lists the contract interface again, C# maps the interface to this
        /// hiding method rather than the base one, so WCF calls this version.
        /// </summary>
        public new object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // The delta is applied before the delay. The row is therefore already written when the
            // reply arrives late, and the timeout check near the end of the ApplyUpdates test
            // depends on that.
            object lResultado = base.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
            Thread.Sleep(2000);
            return lResultado;
        }
    }

    /// <summary>
    /// Each test hosts the stand-in application server on a free loopback port with a fresh
    /// database, and uses AppServerComClient as a COM client does: Set_Appserver, ProgramLogin,
    /// then the job.
    /// </summary>
    public class AppServerComClientTests : IDisposable
    {
        readonly string gArchivo = Path.GetTempFileName();
        readonly int gPuerto;
        ServiceHost gHost;
        readonly AppServerComClient gCliente = new AppServerComClient();
        object gOwner = null;

        public AppServerComClientTests()
        {
            // GetTempFileName creates an empty file. Deleting it makes Abrir find the file missing
            // and build the database from schema.sql.
            File.Delete(gArchivo);
            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // service host can bind that port.
            TcpListener lLibre = new TcpListener(IPAddress.Loopback, 0);
            lLibre.Start();
            gPuerto = ((IPEndPoint)lLibre.LocalEndpoint).Port;
            lLibre.Stop();
            gHost = AppServer.Program.Abrir(gPuerto, gArchivo);
            gCliente.Set_Appserver("localhost", gPuerto.ToString());
        }

        public void Dispose()
        {
            gHost.Close();
            File.Delete(gArchivo);
        }

        /// <summary>
        /// The user is always admin. The seeded password that succeeds is admin, as
        /// ProgramLogin_returns_the_user_or_the_servers_message shows; 0 means success and 1
        /// failure.
        /// </summary>
        int Login(string pStClave, out object pDatos, out string pStError)
        {
            return gCliente.ProgramLogin(new object[] { "admin", pStClave }, out pDatos, out pStError);
        }

        void Login()
        {
            Assert.Equal(0, Login("admin", out object lDatos, out string lStError));
        }

        /// <summary>
        /// Asserts success and returns the values of all result rows as one flat array. For
        /// example, two rows of one column give two elements.
        /// </summary>
        object[] Ejecutar(params object[] pDatos)
        {
            Assert.Equal(0, gCliente.EjecutarSQL(pDatos, out object lSalida, out string lStError));
            return (object[])lSalida;
        }

        /// <summary>
        /// Reads a data packet back into a table, taking the column layout from the schema written
        /// inside the XML.
        /// </summary>
        static DataTable Leer(object pPaquete)
        {
            DataTable lTabla = new DataTable();
            lTabla.ReadXml(new StringReader((string)pPaquete));
            return lTabla;
        }

        static string Paquete(DataTable pTabla)
        {
            StringWriter lEscritor = new StringWriter();
            pTabla.WriteXml(lEscritor, XmlWriteMode.WriteSchema);
            return lEscritor.ToString();
        }

        [Fact]
        public void A_call_before_Set_Appserver_is_a_COMException()
        {
            // A client that was never given a host fails with a COMException instead of a WCF
            // exception.
            Assert.Throws<COMException>(() => new AppServerComClient().BuscarFechaServidor());
        }

        [Fact]
        public void ProgramLogin_returns_the_user_or_the_servers_message()
        {
            Assert.Equal(0, Login("admin", out object lDatos, out string lStError));
            // Values come in the order USUARIO, NOMBRE, TIPO of the seeded admin user.
            Assert.Equal(new object[] { "admin", "Administrador", "ADM" }, (object[])lDatos);
            Assert.Equal(1, Login("otra", out lDatos, out lStError));
            Assert.Equal("Usuario o clave incorrectos", lStError);
        }

        [Fact]
        public void BuscarFechaServidor_returns_the_servers_date()
        {
            Login();
            Assert.InRange(gCliente.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void Generic_returns_the_row_count_and_first_row()
        {
            Login();
            Assert.Equal(1, gCliente.Generic(new object[] { "SELECT PATH FROM PROGRAMAS WHERE COD_PROG = ?", "VENTAS" }, out object lSalida));
            Assert.Equal(new object[] { "programas/ventas.exe" }, (object[])lSalida);
            // DBNull.Value in place of an array is expected to run nothing, give 0 and leave the
            // output empty.
            Assert.Equal(0, gCliente.Generic(DBNull.Value, out lSalida));
            Assert.Empty((object[])lSalida);
        }

        [Fact]
        public void EjecutarSQL_returns_values_or_the_databases_error()
        {
            Login();
            Ejecutar("INSERT INTO PROGRAMAS VALUES (?, ?)", "STOCK", "programas/stock.exe");
            Assert.Equal(new object[] { "STOCK", "programas/stock.exe" }, Ejecutar("SELECT * FROM PROGRAMAS WHERE COD_PROG = ?", "STOCK"));
            Assert.Equal(1, gCliente.EjecutarSQL(new object[] { "SELECT * FROM NADA" }, out object lSalida, out string lStError));
            // The message comes from SQLite unchanged.
            Assert.Contains("no such table", lStError);
        }

        [Fact]
        public void ActualizarSalidas_records_the_logged_user()
        {
            Login();
            gCliente.ActualizarSalidas("VENTAS");
            // The user written is the one logged in on this client's session, not one passed to
            // the call.
            Assert.Equal(new object[] { "admin", "VENTAS" }, Ejecutar("SELECT USUARIO, COD_PROG FROM SALIDAS"));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_gives_paths_of_known_programs()
        {
            Login();
            gCliente.BuscarPathProgramaArreglo(new object[] { "VENTAS", "NINGUNO" }, "-x", "ADM", "admin", out object lSalida);
            // A known program gives its path, a space and the parameters. An unknown one gives an
            // empty string in its place.
            Assert.Equal(new object[] { "programas/ventas.exe -x", "" }, (object[])lSalida);
        }

        [Fact]
        public void GenerarRMT_numbers_rows_with_company_and_user()
        {
            Login();
            gCliente.AsignaEmpresa(new object[] { "EMP1" });
            int lNro = gCliente.GenerarRMT(new object[] { "a", 1 });
            // Numbers are consecutive. The stored data is the input joined with ';', so { "a", 1 }
            // becomes "a;1".
            Assert.Equal(lNro + 1, gCliente.GenerarRMT(new object[] { "b" }));
            Assert.Equal(new object[] { "EMP1", "admin", "a;1" }, Ejecutar("SELECT EMPRESA, USUARIO, DATOS FROM RMT WHERE NRO = ?", lNro));
        }

        [Fact]
        public void AS_GetProviderNames_lists_the_tables()
        {
            Login();
            // Names are sorted and joined with ';' in one string.
            Assert.Equal("PROGRAMAS;RMT;SALIDAS;USUARIOS", gCliente.AS_GetProviderNames());
        }

        [Fact]
        public void AS_GetRecords_runs_the_command_or_reads_the_provider()
        {
            Login();
            object lParams = new object[] { "COMPRAS" };
            // With a command text the provider name is empty and the parameters are bound to its
            // ?. Count -1 keeps every row.
            DataTable lTabla = Leer(gCliente.AS_GetRecords("", -1, out int lCantidad, 0, "SELECT PATH FROM PROGRAMAS WHERE COD_PROG = ?", ref lParams, ref gOwner));
            Assert.Equal(1, lCantidad);
            Assert.Equal("programas/compras.exe", lTabla.Rows[0]["PATH"]);
            lParams = DBNull.Value;
            // A null command text with DBNull parameters reads the whole provider table, which
            // holds the two seeded programs. Count 1 then trims the result to its first row.
            Assert.Equal(2, Leer(gCliente.AS_GetRecords("PROGRAMAS", -1, out lCantidad, 0, null, ref lParams, ref gOwner)).Rows.Count);
            Assert.Equal(2, lCantidad);
            Assert.Equal(1, Leer(gCliente.AS_GetRecords("PROGRAMAS", 1, out lCantidad, 0, null, ref lParams, ref gOwner)).Rows.Count);
            Assert.Equal(1, lCantidad);
        }

        [Fact]
        public void AS_ApplyUpdates_writes_rows_and_counts_failures()
        {
            Login();
            DataTable lDelta = new DataTable("PROGRAMAS");
            lDelta.Columns.Add("COD_PROG");
            lDelta.Columns.Add("PATH");
            lDelta.Rows.Add("VENTAS", "nuevo/ventas.exe");
            lDelta.Rows.Add("STOCK", "programas/stock.exe");
            // Success is expected as DBNull.Value, with no error count.
            Assert.Equal(DBNull.Value, gCliente.AS_ApplyUpdates("PROGRAMAS", Paquete(lDelta), -1, out int lErrores, ref gOwner));
            Assert.Equal(0, lErrores);
            // VENTAS already existed and is replaced, while STOCK is added. Leaving out the seeded
            // compras row isolates these two.
            Assert.Equal(new object[] { "STOCK", "VENTAS" }, Ejecutar("SELECT COD_PROG FROM PROGRAMAS WHERE PATH <> 'programas/compras.exe' ORDER BY 1"));
            Assert.Equal(new object[] { "nuevo/ventas.exe" }, Ejecutar("SELECT PATH FROM PROGRAMAS WHERE COD_PROG = 'VENTAS'"));
            lDelta.Rows.Clear();
            lDelta.Rows.Add(null, "x");
            lDelta.Rows.Add("OTRO", "x");
            // The row with a null key fails NOT NULL and is counted. MaxErrors -1 sets no limit,
            // so the OTRO row after it is still written.
            Assert.Contains("NOT NULL", (string)gCliente.AS_ApplyUpdates("PROGRAMAS", Paquete(lDelta), -1, out lErrores, ref gOwner));
            Assert.Equal(1, lErrores);
            Assert.Equal(new object[] { "OTRO" }, Ejecutar("SELECT COD_PROG FROM PROGRAMAS WHERE PATH = 'x'"));

            // A delta that the server applies but answers after the client's timeout is not sent again.
            gHost.Close();
            // The slow server takes the same port. Set_Appserver and Login are repeated so the
            // client opens a session on the new host.
            gHost = new ServiceHost(typeof(ServidorLento));
            gHost.AddServiceEndpoint(typeof(Servidor::AppServerComBridge.ServiceReference.IAppServerWcfService), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + gPuerto + "/");
            gHost.Open();
            gCliente.Set_Appserver("localhost", gPuerto.ToString());
            Login();
            ((IContextChannel)typeof(AppServerComClient).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gCliente)).OperationTimeout = TimeSpan.FromSeconds(1);
            DataTable lSalida = new DataTable("SALIDAS");
            lSalida.Columns.Add("USUARIO");
            lSalida.Rows.Add("admin");
            // The WCF timeout surfaces as a COMException. The count of 1 is the single row the
            // slow server applied, so the call was not repeated.
            Assert.Throws<COMException>(() => gCliente.AS_ApplyUpdates("SALIDAS", Paquete(lSalida), -1, out lErrores, ref gOwner));
            Assert.Equal(new object[] { 1L }, Ejecutar("SELECT COUNT(*) FROM SALIDAS"));
        }

        [Fact]
        public void AS_GetParams_lists_the_columns()
        {
            Login();
            // Column names come in table order, joined with ';'.
            Assert.Equal("COD_PROG;PATH", gCliente.AS_GetParams("PROGRAMAS", ref gOwner));
        }

        [Fact]
        public void AS_RowRequest_returns_the_row_with_that_key()
        {
            Login();
            // The row is matched on the provider's first column, here COD_PROG.
            DataTable lTabla = Leer(gCliente.AS_RowRequest("PROGRAMAS", "COMPRAS", 0, ref gOwner));
            Assert.Equal("programas/compras.exe", lTabla.Rows[0]["PATH"]);
            Assert.Equal(1, lTabla.Rows.Count);
        }

        [Fact]
        public void AS_DataRequest_returns_the_first_value()
        {
            Login();
            Assert.Equal("programas/ventas.exe", gCliente.AS_DataRequest("", new object[] { "SELECT PATH FROM PROGRAMAS WHERE COD_PROG = ?", "VENTAS" }));
            // DBNull.Value instead of an array is expected to give null.
            Assert.Null(gCliente.AS_DataRequest("", DBNull.Value));
        }

        [Fact]
        public void AS_Execute_returns_rows_changed_or_the_databases_error()
        {
            Login();
            object lParams = "x";
            gCliente.AS_Execute("PROGRAMAS", "UPDATE PROGRAMAS SET PATH = ?", ref lParams, ref gOwner);
            // Both programs are updated, and OwnerData carries the count back. Convert.ToInt64
            // makes the check independent of the numeric type that comes back.
            Assert.Equal(2L, Convert.ToInt64(gOwner));
            // A database error raised by the server reaches the client as a COMException carrying
            // the SQLite message.
            COMException lError = Assert.Throws<COMException>(() => gCliente.AS_Execute("", "DELETE FROM NADA", ref lParams, ref gOwner));
            Assert.Contains("no such table", lError.Message);
        }

        [Fact]
        public void EjecutarSQL_reconnects_and_logs_in_again_after_the_server_restarts()
        {
            Login();
            gHost.Close();
            gHost = AppServer.Program.Abrir(gPuerto, gArchivo);
            // The first call after the restart goes to a new server instance and must still
            // succeed.
            Assert.Equal(new object[] { 2L }, Ejecutar("SELECT COUNT(*) FROM PROGRAMAS"));
            gCliente.ActualizarSalidas("COMPRAS");
            // The user is held per session on the server, so admin being recorded shows the client
            // logged in again on the new session.
            Assert.Equal(new object[] { "admin" }, Ejecutar("SELECT USUARIO FROM SALIDAS"));
        }

        [Fact]
        public void A_call_after_Dispose_is_a_COMException()
        {
            Login();
            gCliente.Dispose();
            // Once disposed, the client fails with a COMException rather than reconnecting.
            Assert.Throws<COMException>(() => gCliente.BuscarFechaServidor());
        }
    }
}
