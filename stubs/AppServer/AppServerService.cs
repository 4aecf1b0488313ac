// Stand-in for the application server, which can't be had here: it serves the IKNmRevPgWCF
// contract from an SQLite database. Result sets go out as data packets, the XML that
// DataTable.WriteXml writes, and lists as names joined with ';', since Mono's WCF carries no
// array in an object slot.
namespace AppServer
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Transactions;
    using AppServerComBridge.ServiceReference;
    using Mono.Data.Sqlite;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServerService : IAppServerWcfService
    {
        /// <summary>
        /// The database file that every session works on, set by Program.Abrir.
        /// </summary>
        public static string gArchivo;

        /// <summary>
        /// Kept by ProgramLogin and AsignaEmpresa for the rest of the session.
        /// </summary>
        string gUsuario;
        string gEmpresa;

        /// <summary>
        /// Runs pStSql with pValores bound to its ? in order, and hands the command to pAccion.
        /// Mono's ServiceHost.Open leaves an ambient transaction on its thread, which a connection
        /// would join (or, once the host is closed, fail on), so none is used here.
        /// </summary>
        static T Usar<T>(string pStSql, IEnumerable<object> pValores, Func<SqliteCommand, T> pAccion)
        {
            using (new TransactionScope(TransactionScopeOption.Suppress))
            using (SqliteConnection lConexion = new SqliteConnection("Data Source=" + gArchivo))
            using (SqliteCommand lComando = new SqliteCommand(pStSql, lConexion))
            {
                lConexion.Open();
                foreach (object lValor in pValores)
                {
                    lComando.Parameters.Add(new SqliteParameter { Value = lValor });
                }
                return pAccion(lComando);
            }
        }

        public static int Ejecutar(string pStSql, params object[] pValores)
        {
            return Usar(pStSql, pValores, lComando => lComando.ExecuteNonQuery());
        }

        static DataTable Consultar(string pStSql, IEnumerable<object> pValores)
        {
            return Usar(pStSql, pValores, lComando =>
            {
                DataTable lTabla = new DataTable("Datos");
                using (SqliteDataReader lLector = lComando.ExecuteReader())
                {
                    lTabla.Load(lLector);
                }
                return lTabla;
            });
        }

        /// <summary>
        /// The first value of the result, or null when there is none.
        /// </summary>
        static object Escalar(string pStSql, IEnumerable<object> pValores)
        {
            object lValor = Usar(pStSql, pValores, lComando => lComando.ExecuteScalar());
            return lValor is DBNull ? null : lValor;
        }

        static object[] Valores(DataRow pFila)
        {
            return pFila.ItemArray.Select(lValor => lValor is DBNull ? null : lValor).ToArray();
        }

        static string Paquete(DataTable pTabla)
        {
            StringWriter lEscritor = new StringWriter();
            pTabla.WriteXml(lEscritor, XmlWriteMode.WriteSchema);
            return lEscritor.ToString();
        }

        /// <summary>
        /// A table or column name quoted for SQL.
        /// </summary>
        static string Nombre(string pStNombre)
        {
            return "\"" + pStNombre.Replace("\"", "\"\"") + "\"";
        }

        static DataColumnCollection Columnas(string pStProveedor)
        {
            return Consultar("SELECT * FROM " + Nombre(pStProveedor) + " LIMIT 0", new object[0]).Columns;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            DataTable lTabla = new DataTable();
            lTabla.ReadXml(new StringReader((string)Delta));
            IEnumerable<DataColumn> lColumnas = lTabla.Columns.Cast<DataColumn>();
            string lStSql = "INSERT OR REPLACE INTO " + Nombre(ProviderName)
                + " (" + string.Join(", ", lColumnas.Select(lColumna => Nombre(lColumna.ColumnName)))
                + ") VALUES (" + string.Join(", ", lColumnas.Select(lColumna => "?")) + ")";
            List<string> lErrores = new List<string>();
            ErrorCount = 0;
            foreach (DataRow lFila in lTabla.Rows)
            {
                try
                {
                    Ejecutar(lStSql, lFila.ItemArray);
                }
                catch (SqliteException e)
                {
                    lErrores.Add(e.Message);
                    ErrorCount++;
                    if (MaxErrors >= 0 && ErrorCount > MaxErrors)
                    {
                        break;
                    }
                }
            }
            return ErrorCount == 0 ? null : string.Join("\n", lErrores);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            string lStSql = CommandText == "" ? "SELECT * FROM " + Nombre(ProviderName) : CommandText;
            DataTable lTabla = Consultar(lStSql, Params.Where(lValor => !"".Equals(lValor)));
            while (Count >= 0 && lTabla.Rows.Count > Count)
            {
                lTabla.Rows.RemoveAt(Count);
            }
            RecsOut = lTabla.Rows.Count;
            return Paquete(lTabla);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return "".Equals(Data[0]) ? null : Escalar((string)Data[0], Data.Skip(1));
        }

        public object AS_GetProviderNames()
        {
            DataTable lTabla = Consultar("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name", new object[0]);
            return string.Join(";", lTabla.Rows.Cast<DataRow>().Select(lFila => lFila[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return string.Join(";", Columnas(ProviderName).Cast<DataColumn>().Select(lColumna => lColumna.ColumnName));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            string lStSql = "SELECT * FROM " + Nombre(ProviderName) + " WHERE " + Nombre(Columnas(ProviderName)[0].ColumnName) + " = ?";
            return Paquete(Consultar(lStSql, new[] { Row }));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            OwnerData = Params == null || "".Equals(Params) ? Ejecutar(CommandText) : Ejecutar(CommandText, Params);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            DataTable lTabla = Consultar("SELECT USUARIO, NOMBRE, TIPO FROM USUARIOS WHERE USUARIO = ? AND CLAVE = ?", pDataIN.Take(2));
            if (lTabla.Rows.Count == 0)
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave incorrectos";
                return 1;
            }
            pDataOUT = Valores(lTabla.Rows[0]);
            pStError = "";
            gUsuario = (string)pDataOUT[0];
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = new object[0];
            if ("".Equals(pDataIN[0]))
            {
                return 0;
            }
            DataTable lTabla = Consultar((string)pDataIN[0], pDataIN.Skip(1));
            if (lTabla.Rows.Count > 0)
            {
                pDataOUT = Valores(lTabla.Rows[0]);
            }
            return lTabla.Rows.Count;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Ejecutar("INSERT INTO SALIDAS (USUARIO, COD_PROG, FECHA) VALUES (?, ?, ?)", gUsuario, pStCodProg, DateTime.Now);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(lPrograma =>
            {
                object lPath = Escalar("SELECT PATH FROM PROGRAMAS WHERE COD_PROG = ?", new[] { lPrograma });
                return lPath == null ? "" : lPath + " " + pStParams;
            }).ToArray<object>();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            object[] lValores = { gEmpresa, gUsuario, string.Join(";", pDataIN), DateTime.Now };
            return Convert.ToInt32(Escalar("INSERT INTO RMT (EMPRESA, USUARIO, DATOS, FECHA) VALUES (?, ?, ?, ?); SELECT last_insert_rowid()", lValores));
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            gEmpresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                DataTable lTabla = Consultar((string)pDataIN[0], pDataIN.Skip(1));
                pDataOUT = lTabla.Rows.Cast<DataRow>().SelectMany(Valores).ToArray();
                pStError = "";
                return 0;
            }
            catch (SqliteException e)
            {
                pDataOUT = new object[0];
                pStError = e.Message;
                return 1;
            }
        }
    }
}
