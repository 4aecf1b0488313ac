/*
 * COM-visible interface with the members AppServerComClient adds beyond IAppServer; its fixed Guid
 * keeps the COM interface identity stable.
 */
using System;
using System.Runtime.InteropServices;

namespace AppServerComBridge
{
    [ComVisible(true)]
    [Guid("0E697322-CE83-4C5F-AB3E-B330577F46CA")]
    public interface IAppServerComClient
    {
        /// <summary>
        /// Must be called before any other member, because it creates the channel they use.
        /// </summary>
        void Set_Appserver(String pStHost, String pStPuerto);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(Object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(Object pDataIN);
        void AsignaEmpresa(Object pDataIN);
        int EjecutarSQL(Object pDataIN, out object pDataOUT, out string pStError);
    }
}
