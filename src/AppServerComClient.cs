/*
 * Exposes a WCF application service to COM callers: each public method forwards its call to the
 * channel in com and turns WCF failures into COMException. Set_Appserver must run first, since com
 * stays null until it does, and ProgramLogin keeps its input so that InicializaServer can rebuild
 * the channel and log in again. AS_ApplyUpdates, AS_GetRecords, AS_DataRequest,
 * AS_GetProviderNames, AS_GetParams, AS_RowRequest and EjecutarSQL reconnect and resend once after
 * a CommunicationException; AS_GetRecords and EjecutarSQL also do so after a TimeoutException.
 * DBNull arguments are replaced with empty strings or one-element arrays before sending. Dispose
 * closes or aborts the current channel.
 */
namespace AppServerComBridge
{
    using System;
    using System.ServiceModel;
    using System.Runtime.InteropServices;



    /// <summary>
    /// AutoDual gives COM clients a class interface with all public members, and the ProgId lets
    /// them create the object by name.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("FAA224A6-91D5-4DCB-80E3-7E018EB32F4C")]
    [ProgId("KNmRevPgBD.KNmRevPg")]
    public class AppServerComClient : IAppServerComClient, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Null until Set_Appserver runs; a call made before then throws NullReferenceException,
        /// which the general catch reports as a COMException starting with
        /// "System.NullReferenceException".
        /// </summary>
        private ServiceReference.IAppServerWcfService com = null;
        /// <summary>
        /// Spanish text asking the user to log in again after inactivity. It is appended to the
        /// exception type name for timeouts and some communication failures.
        /// </summary>
        String Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Set by every ProgramLogin call and replayed by InicializaServer; g_data_out and
        /// g_Txterror only receive that replayed login's outputs.
        /// </summary>
        object g_data_in = null;
        object g_data_out = null;
        string g_Txterror = null;
        /// <summary>
        /// Saved by Set_Appserver so that InicializaServer can open a channel to the same endpoint.
        /// </summary>
        string g_host = null;
        string g_puerto = null;

        /// <summary>
        /// COM creation through the ProgId needs a public parameterless constructor; the channel is
        /// not created until Set_Appserver.
        /// </summary>
        public AppServerComClient()
        {
        }


        /// <summary>
        /// Reconnects with the saved host and port and logs in again with the saved login data. A
        /// login result of 1 is raised as a COMException carrying the server's error text, so the
        /// retry in the caller never runs.
        /// </summary>
        private void InicializaServer()
        {
            // Building a new channel replaces com and aborts the old one, so the retry that follows
            // always uses a fresh channel.
            Set_Appserver(g_host, g_puerto);
            // ProgramLogin also returns 1 when the reconnect itself fails, so connection errors
            // raised during the login surface here as a COMException as well.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }


        /// <summary>
        /// Stores the host and port for later reconnects, then opens a channel through the wrapper.
        /// Calling it again replaces the channel, and the earlier one is aborted here.
        /// </summary>
        public void Set_Appserver(string pStHost, string pStPuerto)
        {
            // Host and port are stored before the channel is built, so they are kept even if
            // building it throws.
            g_host = pStHost;
            g_puerto = pStPuerto;

            // The old channel is aborted only after the new one exists; if the wrapper throws, com
            // still holds the old channel.
            ServiceReference.IAppServerWcfService lAnterior = com;
            com = new ValreviaDiscovery.ServiceWrapper<AppServerComBridge.ServiceReference.IAppServerWcfService>(pStHost, pStPuerto).Channel;
            if (lAnterior != null)
            {
                ((IClientChannel)lAnterior).Abort();
            }

          
        }
        //----------
        void OnChannelFaulted(object sender, EventArgs e)
        {
            
        }
        //----------
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException is a CommunicationException, so its catch has to come before the
            // CommunicationException one. The TimeoutException catch is separate because
            // TimeoutException is not a CommunicationException.
            try
            {
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value, so the COM caller receives a Null variant
                // instead of an Empty one.
                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (FaultException e)
            {
                // A server fault is passed on with its message only, without the type name prefix.
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // The retry runs inside the catch block, so a second failure is not caught by the
                // sibling catches and leaves the method as the original exception type.
                InicializaServer();

                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (TimeoutException e)
            {
                // The server may already have applied the delta, so it is not sent again.
                InicializaServer();

                // Type name and message are joined with no separator, giving
                // "System.TimeoutException" followed directly by the Spanish text.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        //----------
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
            {
                CommandText = "";
            }
            // DBNull Params becomes "" and is then wrapped below, so the service receives { "" }.
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] tParams;
            // For example, Params = 5 is sent as { 5 }.
            if (Params is object[])
            {
                tParams = (object[])Params;
            }
            else
            {
                tParams = new object[1];
                tParams[0] = Params;

            }
            try
            {
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref tParams, ref OwnerData);
                // Whatever the service writes back into tParams is not copied to the caller;
                // Params always comes back as an empty string on success.
                Params = "";
                return result;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref tParams, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                // A timeout is retried here after reconnecting, whereas AS_ApplyUpdates only
                // reconnects and reports it.
                InicializaServer();

                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref tParams, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        //----------
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] tData;
            // Any value other than DBNull must be an object[]; the cast is outside the try, so
            // another type raises InvalidCastException without conversion to COMException.
            if (!(Data is DBNull))
            {
                tData = (object[])Data;
            }
            else
            {
                // DBNull Data is sent as the one-element array { "" }.
                tData = new object[1];
                tData[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, tData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                return com.AS_DataRequest(ProviderName, tData);
            }
            catch (TimeoutException e)
            {
                // A timeout is reported without reconnecting, so the next call still uses the same
                // channel.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        //----------
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // The reconnect replays the last ProgramLogin input before the single retry.
                InicializaServer();

                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

        }
        //----------
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // OwnerData is passed by ref again on the retry, so any value the failed attempt
                // left in it is what gets sent.
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        //----------
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                // Row is forwarded as received, without the DBNull replacement used by the other
                // methods.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        //----------
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // A communication failure is not retried here; only its message is passed to the
                // caller.
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        #region Metodos

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Saved before the cast and the call, so even a failed or refused login replaces
                // what InicializaServer will replay.
                g_data_in = p_data_in;

                // A value that is not an object[] throws InvalidCastException, which the last
                // catch reports with its message only.
                Object[] lDataIN = (Object[])p_data_in;

                int lResultado = com.ProgramLogin(lDataIN, out object[] lDataOUT, out p_txtError);
                p_data_out = lDataOUT;
                return lResultado;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // Connection failures do not throw. They return 1, as a refused login does, with the
                // exception text in p_txtError and p_data_out set to the integer 0, not to an array.
                p_data_out = 0;
                // Callers have to check the return value, since a lost connection or timeout gives
                // 1 and no exception.
                p_txtError = e.Message;
                return 1;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            Object[] lDataIN;
            // DBNull input is sent as { "" }, the same replacement AS_DataRequest uses.
            if (pDataIN is DBNull)
            {
                lDataIN = new Object[1];
                lDataIN[0] = "";
            }
            else
            {
                lDataIN = (Object[])pDataIN;
            }

            try
            {
                int lResultado = com.Generic(lDataIN, out object[] lDataOUT);
                pDataOUT = lDataOUT;
                return lResultado;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // Communication failures are reported with the inactivity text and no reconnect.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                // The server's DateTime is returned as the service sends it.
                return com.BuscarFechaServidor();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // From here down the type name and message are separated by two spaces, e.g.
                // "System.TimeoutException  " followed by the text.
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // DBNull here is not replaced; it fails the cast and comes back as a COMException
                // starting with "System.InvalidCastException  ".
                Object[] lDataIN = (Object[])pArrPrograma;
                com.BuscarPathProgramaArreglo(lDataIN, pStParams, pStTipUsua, pStCodUsua, out object[] lDataOUT);
                pDataOUT = lDataOUT;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // The cast is inside the try, so a wrong input type becomes a COMException instead
                // of escaping unconverted.
                Object[] lDataIN = (Object[])pDataIN;
                return com.GenerarRMT(lDataIN);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // The explicit return only ends the try block; it has no effect on the result.
                Object[] lDataIN = (Object[])pDataIN;
                com.AsignaEmpresa(lDataIN);
                return;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                Object[] lDataIN = (Object[])pDataIN;
                int lResultado = com.EjecutarSQL(lDataIN, out object[] lDataOUT, out pStError);
                pDataOUT = lDataOUT;
                return lResultado;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and runs the request once more; this also happens after a timeout.
                InicializaServer();

                // The array is cast again because the variable declared in the try block is not in
                // scope in the catch.
                Object[] lDataIN = (Object[])pDataIN;
                int lResultado = com.EjecutarSQL(lDataIN, out object[] lDataOUT, out pStError);
                pDataOUT = lDataOUT;
                return lResultado;
            }
            catch (TimeoutException)
            {
                InicializaServer();

                Object[] lDataIN = (Object[])pDataIN;
                int lResultado = com.EjecutarSQL(lDataIN, out object[] lDataOUT, out pStError);
                pDataOUT = lDataOUT;
                return lResultado;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        #endregion

        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                // A faulted WCF channel throws if closed, so it is aborted; any other state gets a
                // normal Close. Channels replaced earlier were already aborted in Set_Appserver.
                if (channel.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    channel.Close();
                }
            }
        }
    }
}
