/*
 * Exposes a remote application server to COM clients: each remote operation of the facade
 * interface and of the Midas app-server interface is forwarded to a WCF channel, and WCF errors
 * are turned into COMException. Set_Appserver must run first, because it builds the channel from
 * its two arguments and keeps them. ProgramLogin keeps its input so that a later reconnect can
 * replay it. On a CommunicationException, the record, data request, provider name, params and row
 * request calls rebuild the channel and log in again through InicializaServer, then repeat the
 * call once; AS_GetRecords does the same on a timeout. Dispose closes or aborts the current
 * channel.
 */
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;
using System;
using KNmFnempBD.ServiceReference;

namespace KNmFnempBD
{
    [ComVisible(true)]
    [Guid("67D756ED-4A1B-4B99-894F-D328E3369E30")]
    public interface IAppServerFacade
    {
        /// <summary>
        /// Must be called before any other member, since it creates the channel every remote call
        /// goes through.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);

        /// <summary>
        /// The int result is the login outcome; InicializaServer treats only the value 1 as a
        /// failed login.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out Object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(Object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// The class is registered under this ProgId and GUID so COM clients can create it, and
    /// AutoDual exposes its public methods as the class interface, so adding or reordering public
    /// members changes what clients see.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("191A7EA2-AEDB-4F67-9013-B57C26CB10D8")]
    [ProgId("KNmFnempBD.KNmFnemp")]
    public class KNmFnemp : IAppServerFacade, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// This is replaced on every Set_Appserver call, including each reconnect, and the replaced
        /// channel is aborted.
        /// </summary>
        private IKNmFnempWCF com;
        /// <summary>
        /// Appended to the exception type name when a communication error or timeout is raised:
        /// directly, with no separator, in the AS_ methods and Generic, and after two spaces in the
        /// other facade methods. For example, "System.TimeoutException" is followed immediately by
        /// this text.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Last login input, stored by ProgramLogin and replayed by InicializaServer when it
        /// reconnects.
        /// </summary>
        private Object g_data_in;
        /// <summary>
        /// g_data_out and g_Txterror only receive the outputs of the re-login in InicializaServer,
        /// and g_Txterror becomes the COMException message when that login returns 1.
        /// </summary>
        private Object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// g_valueA and g_valueB keep the Set_Appserver arguments so that a reconnect rebuilds the
        /// channel with the same values.
        /// </summary>
        private string g_valueA;
        private string g_valueB;

        /// <summary>
        /// COM activation needs a public parameterless constructor; no channel exists until
        /// Set_Appserver is called.
        /// </summary>
        public KNmFnemp()
        {

        }

        /// <summary>
        /// Rebuilds the channel, then logs in again over it, which is why the order matters: the
        /// login must use the new channel. It relies on Set_Appserver and ProgramLogin having run
        /// before. Only a result of 1 throws; any other result, including the 0 that ProgramLogin
        /// returns on a transport failure, lets the caller repeat its request.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_valueA, g_valueB);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        public void Set_Appserver(string valueA, string valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;
            // Every call to this method creates a new channel and aborts the one it replaces.
            IKNmFnempWCF replaced = com;
            // The new channel is built before the old one is touched, so if construction throws,
            // com still holds the previous channel while g_valueA and g_valueB already hold the
            // new values.
            com = new ServiceWrapper<IKNmFnempWCF>(valueA, valueB).Channel;
            if (replaced != null)
            {
                ((IClientChannel)replaced).Abort();
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
            
        }


        /// <summary>
        /// The remote result is returned, with null changed to DBNull.Value. Communication errors
        /// and timeouts are raised without a retry, as the server may already have applied the
        /// updates.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object loObjeto;

            try
            {
                loObjeto = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (loObjeto == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return loObjeto;
                }
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + Message);
            }
            catch (TimeoutException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + Message);
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + loExccepcion.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // Inputs are normalized before the call: a null command becomes an empty string, and a
            // DBNull Params becomes an empty string that is then wrapped below.
            if (CommandText == null)
            {
                CommandText = "";
            }
            if (Params is DBNull)
            {
                Params = "";
            }

            object[] Parametros;
            // An array is passed as it is, and any other value becomes a one-element array. For
            // example, DBNull becomes "" and then [""], and a single value 5 becomes [5].
            if (Params is Object[] && !(Params is DBNull))
            {
                Parametros = (object[])Params;
            }
            else
            {
                Parametros = new object[1];
                Parametros[0] = Params;
            }

            object loObjeto;
            try
            {
                loObjeto = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                // After a successful call the caller's Params is set to an empty string, so the
                // array the remote side may write back into Parametros never reaches the caller.
                Params = "";
                return loObjeto;
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException)
            {
                // The reconnect and the repeated call sit outside the try, so anything they throw
                // reaches the caller as thrown, without this method's COMException formatting.
                InicializaServer();
                loObjeto = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                Params = "";
                return loObjeto;
            }
            catch (TimeoutException)
            {
                // This method also repeats the call after a timeout; the other retrying methods
                // raise timeouts at once.
                InicializaServer();
                loObjeto = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                Params = "";
                return loObjeto;
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + loExccepcion.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] Objeto;
            // A non-DBNull Data must be an object array. The cast runs before the try, so an
            // InvalidCastException reaches the caller unwrapped. DBNull becomes [""].
            if (!(Data is DBNull))
            {
                Objeto = (object[])Data;
            }
            else
            {
                Objeto = new object[1];
                Objeto[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, Objeto);
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException)
            {
                // Reconnects and logs in again, then repeats the request once, outside the try.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, Objeto);
            }
            catch (TimeoutException loExccepcion)
            {
                // Unlike AS_GetRecords, a timeout here is raised without reconnecting.
                throw new COMException(loExccepcion.GetType().FullName + Message);
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + loExccepcion.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException)
            {
                // Same reconnect-and-repeat pattern as the other read calls; a second failure
                // propagates unwrapped.
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + Message);
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + loExccepcion.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException)
            {
                // The caller's OwnerData is passed by ref again, so the repeated call sees
                // whatever the first attempt wrote into it.
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + Message);
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + loExccepcion.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException)
            {
                // Reconnects and repeats the row request once; errors from this second attempt are
                // not converted.
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + Message);
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + loExccepcion.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                // Params and OwnerData are passed by ref straight through, so the values the
                // remote call writes back reach the caller.
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException loExccepcion)
            {
                // Raised with only the exception's own message, without the type name or the
                // inactivity text, and without a reconnect.
                throw new COMException(loExccepcion.Message);
            }
            catch (TimeoutException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + Message);
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + loExccepcion.Message);
            }
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast and the remote call, so the input is kept even when the
                // login fails, and InicializaServer replays it.
                g_data_in = p_data_in;

                Object[] Objeto = (Object[])p_data_in;
                Object[] Salida;
                int tv_Resp = com.ProgramLogin(Objeto, out Salida, out p_txtError);
                p_data_out = Salida;
                return tv_Resp;
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException loExccepcion)
            {
                // Transport failures don't throw here: the result is 0, p_data_out becomes a boxed
                // 0, and p_txtError carries the exception message, which lets InicializaServer's
                // reconnect carry on.
                p_data_out = 0;
                p_txtError = loExccepcion.Message;
                return 0;
            }
            catch (TimeoutException loExccepcion)
            {
                p_data_out = 0;
                p_txtError = loExccepcion.Message;
                return 0;
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] objParamenters;
            // DBNull becomes [""]; any other input must be an object array, and since this cast is
            // outside the try, an InvalidCastException reaches the caller unwrapped.
            if (pDataIN is DBNull)
            {
                objParamenters = new object[1];
                objParamenters[0] = "";
            }
            else
            {
                objParamenters = (Object[])pDataIN;
            }
            try
            {
                object[] Salida;
                int tv_Resp = com.Generic(objParamenters, out Salida);
                pDataOUT = Salida;
                return tv_Resp;
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + Message);
            }
            catch (TimeoutException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + Message);
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + loExccepcion.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                // In this method and the facade methods after it, the type name and the message
                // are separated by two spaces.
                return com.BuscarFechaServidor();
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + Message);
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + loExccepcion.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + Message);
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + loExccepcion.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast sits inside the try, so a non-array argument surfaces as a COMException
                // whose text begins with "System.InvalidCastException" and two spaces.
                Object[] objParamenters = (Object[])pArrPrograma;
                Object[] Salida;
                com.BuscarPathProgramaArreglo(objParamenters, pStParams, pStTipUsua, pStCodUsua, out Salida);
                pDataOUT = Salida;
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + Message);
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + loExccepcion.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // The cast is inside the try, so a non-array input is raised as a COMException
                // carrying the cast error's type name and message.
                Object[] objParamenters = (Object[])pDataIN;
                return com.GenerarRMT(objParamenters);
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + Message);
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + loExccepcion.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // As in GenerarRMT, a wrong input type is converted to a COMException instead of
                // escaping as an InvalidCastException.
                Object[] objParamenters = (Object[])pDataIN;
                com.AsignaEmpresa(objParamenters);
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + Message);
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + loExccepcion.Message);
            }
        }

        /// <summary>
        /// The input must be an object array. Communication errors and timeouts are raised without
        /// a retry, as the server may already have run the statement.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            Object[] objParamenters;
            Object[] Salida;
            int tv_Resp;
            try
            {
                // A failed cast is caught by the general handler and raised as a COMException
                // carrying the InvalidCastException type name.
                objParamenters = (Object[])pDataIN;
                tv_Resp = com.EjecutarSQL(objParamenters, out Salida, out pStError);
                pDataOUT = Salida;
                return tv_Resp;
            }
            catch (FaultException loExccepcion)
            {
                throw new COMException(loExccepcion.Message);
            }

            catch (CommunicationException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + Message);
            }
            catch (Exception loExccepcion)
            {
                throw new COMException(loExccepcion.GetType().FullName + "  " + loExccepcion.Message);
            }
        }

        public void Dispose()
        {
            if (com != null)
            {
                // Close on a faulted WCF channel throws, so a faulted channel is aborted; any
                // other state gets a normal Close.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }
    }
}
