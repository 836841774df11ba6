/*
 * Exposes a session-based WCF service to COM clients as a Midas IAppServer plus extra operations,
 * forwarding each call over the single channel held in com and turning every service exception
 * into a COMException. Callers must call Set_Appserver first to build the channel, then
 * ProgramLogin, whose input is saved so the session can be rebuilt later. On a
 * CommunicationException or TimeoutException, some methods call InicializaServer, which opens a
 * new channel from the saved host and port and replays the saved login. AS_GetRecords,
 * AS_DataRequest, AS_GetProviderNames, AS_GetParams and AS_RowRequest then resend the request
 * once; AS_ApplyUpdates and EjecutarSQL only report the inactivity message. FaultException text is
 * passed on unchanged, while most other errors get the exception's full type name as a prefix.
 */
using System;
using KactusDiscovery;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Midas;
using KBpCertaBD.ServiceReference;

namespace KBpCertaBD
{
    /// <summary>
    /// COM interface that callers bind to; the fixed Guid keeps the interface identity stable for
    /// registered clients.
    /// </summary>
    [Guid("3FF39CBD-5581-407F-B93E-59A8BBFDF76C")]
    [ComVisible(true)]
    public interface IKBpCerta
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
    /// <summary>
    /// AutoDual also exposes the class's own members to COM with early and late binding, and the
    /// ProgId lets scripts create the object by name.
    /// </summary>
    [Guid("CA01B24F-082E-45D4-A621-7DC7A6F7B431")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KBpCertaBD.KBpCerta")]
    public class KBpCerta : IKBpCerta, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Current channel. It is null until Set_Appserver runs, and each later Set_Appserver call
        /// replaces it.
        /// </summary>
        IKBpCertaWCF com;
        /// <summary>
        /// g_data_in holds the last ProgramLogin input for replay; g_data_out only receives the
        /// output of the replayed login.
        /// </summary>
        object g_data_in,g_data_out;
        /// <summary>
        /// Error text from the replayed login, used as the COMException message when that login
        /// returns 1.
        /// </summary>
        string g_Txterror;
        /// <summary>
        /// Saved by Set_Appserver so InicializaServer can rebuild the channel without the caller
        /// passing them again.
        /// </summary>
        string g_host,g_port;
        /// <summary>
        /// Appended right after the exception type name, with no separator in the AS_ methods and
        /// Generic and after two spaces from BuscarFechaServidor on, e.g. "System.TimeoutException
        /// El tiempo...".
        /// </summary>
        string Message="El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Opens no channel, so Set_Appserver must run before any forwarding call; until then com
        /// is null and those calls fail through their generic Exception handler.
        /// </summary>
        public KBpCerta()
        {
        }
        /// <summary>
        /// Rebuilds the session after a lost connection, relying on values stored by earlier
        /// Set_Appserver and ProgramLogin calls.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host,g_port);
            // Only a return of 1 throws here. ProgramLogin returns 0 when its own connection
            // fails, so a re-login that cannot reach the server does not throw at this point.
            if (ProgramLogin(g_data_in,out g_data_out,out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            // Because com is replaced, every later call, including retries after InicializaServer,
            // goes to the newest channel.
            ServiceWrapper<IKBpCertaWCF> service = new ServiceWrapper<IKBpCertaWCF>(host, port);
            com = service.Channel;
        }

        #region IAppServer Members

        /// <summary>
        /// The FaultException handler must stay ahead of the CommunicationException one, because a
        /// fault derives from it. Placed after, a service-side error would trigger a reconnect.
        /// TimeoutException is not a CommunicationException, so those two can be in either order.
        /// A timeout or dropped connection rebuilds the session but does not send the delta again,
        /// because the server may already have applied it; the caller gets the inactivity message.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                 // A null result becomes DBNull.Value, so COM callers receive a Null variant
                 // rather than a null reference.
                 object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                 if (result == null)
                 {
                     return System.DBNull.Value;
                 }
                 return result;
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (TimeoutException ex)
            {
                // If the replayed login returns 1, InicializaServer's COMException leaves this
                // block in place of the inactivity message.
                InicializaServer();                
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The service is given an empty string rather than null for CommandText.
            if (CommandText == null)
            {
                CommandText = "";
            }
            // DBNull becomes "" and then goes through the wrapping below, so it is sent as {""}.
            if (Params is System.DBNull)
            {
                Params = "";
            }
            object[] objPar;
            // The service expects object[]: an array is passed as is, and any single value is
            // wrapped, e.g. Params = 5 is sent as {5}.
            if (Params is object[])
            {
                objPar = (object[])Params;
            }
            else
            {
										objPar = new object[1];
                        objPar[0] = Params;
            }
            try
            {
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objPar, ref OwnerData);
                // The caller's Params is reset to "" on success, so whatever the service writes
                // back into objPar is never returned.
                Params = "";
                return result;
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (TimeoutException)
            {
                InicializaServer();
                // Resent once on the rebuilt channel. This call is inside the catch block, so if
                // it fails, the exception leaves the method without passing through the handlers
                // below.
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objPar, ref OwnerData);
                Params = "";
                return result;
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objPar, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] objData;
            // Any value other than DBNull must already be an object[]. The cast sits outside the
            // try, so an InvalidCastException reaches the caller without being wrapped in a
            // COMException.
            if (!(Data is System.DBNull))
            {
                objData = (object[])Data;
            }
            else
            {
								objData = new object[1];
                objData[0] = "";
            }
            try
            {   
                return com.AS_DataRequest(ProviderName, objData);
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, objData);
            }
            catch (TimeoutException toe)
            {
                throw new COMException(toe.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Follows the same reconnect-and-resend-once pattern on CommunicationException as
        /// AS_DataRequest, AS_GetParams and AS_RowRequest.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException toe)
            {
                throw new COMException(toe.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException toe)
            {
                throw new COMException(toe.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch(CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException toe)
            {
                throw new COMException(toe.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Neither kind of connection failure rebuilds the session here, so the command is never
        /// sent twice.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
								// Only the exception's own message is passed on, with no type name
								// and no inactivity text.
								throw new COMException(ce.Message);
            }
            catch (TimeoutException toe)
            {
                throw new COMException(toe.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        #endregion

        #region IKBpCerta Members

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Saved before the cast and the call, so InicializaServer replays exactly what the
                // caller last passed.
                g_data_in = p_data_in;
                object[] objIN = (object[])p_data_in;
                object[] objOUT;
                int rc = com.ProgramLogin(objIN, out objOUT, out p_txtError);
                p_data_out = objOUT;
                return rc;
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // Connection failures are reported through the return value, not as exceptions: rc
                // is 0, p_data_out is a boxed 0 and p_txtError holds the exception message.
                p_data_out = 0;
                p_txtError = ce.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception e)
            {
                // Unlike most other handlers, this one drops the exception type name; an input
                // that is not an object[] ends up here as an InvalidCastException message.
                throw new COMException(e.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] objIN;
            // DBNull is sent as {""}. Any other value must be an object[], and because the cast
            // sits outside the try, a bad value is not wrapped in a COMException.
            if (pDataIN is System.DBNull)
            {
                objIN = new object[1];
              	objIN[0] = "";
            }
            else
            {
                objIN = (object[])pDataIN;
            }
            try
            {
                object[] objOUT;
                int rc = com.Generic(objIN, out objOUT);
                pDataOUT = objOUT;
                return rc;
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // No reconnect here: every failure becomes a COMException, and the session stays
                // broken until the caller logs in again.
                throw new COMException(ce.GetType().FullName + Message);
            }
            catch (TimeoutException toe)
            {
                throw new COMException(toe.GetType().FullName + Message);
            }            
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// This method and the four that follow share one pattern: cast the input to object[] where
        /// needed, forward it, and map failures to COMException without rebuilding the session.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException toe)
            {
                throw new COMException(toe.GetType().FullName  + "  " + Message);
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
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName +  "  "  + Message);
            }
            catch (TimeoutException toe)
            {
                throw new COMException(toe.GetType().FullName + "  "  + Message);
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
                // The cast is inside the try, so a non-array argument is reported as a
                // COMException beginning "System.InvalidCastException".
                object[] arrProg = (object[])pArrPrograma;
                object[] objOUT;
                com.BuscarPathProgramaArreglo(arrProg, pStParams, pStTipUsua, pStCodUsua, out objOUT);
                pDataOUT = objOUT;
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException toe)
            {
                throw new COMException(toe.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// The integer code comes straight from the service and is not checked here.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] objIN = (object[])pDataIN;
                return com.GenerarRMT(objIN);
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException toe)
            {
                throw new COMException(toe.GetType().FullName + "  " + Message);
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
                object[] objData = (object[])pDataIN;
                com.AsignaEmpresa(objData);
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName +  "  " + Message);
            }
            catch (TimeoutException toe)
            {                
                throw new COMException(toe.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] objData;
            int rc;
            try
            {
                // Unlike Generic, DBNull is not replaced with a placeholder; it fails this cast
                // and is reported through the last handler.
                objData = (object[])pDataIN;
                // objData is overwritten by the out value.
                rc = com.EjecutarSQL(objData, out objData, out pStError);
                pDataOUT = objData;
                return rc;
            }
            catch (System.ServiceModel.FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // The session is rebuilt, but the statement is not sent again: it may already
                // have run on the server before the connection was lost.
                InicializaServer();
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException toe)
            {
                // As with communication failures, the statement is not resent. If the replayed
                // login returns 1, that COMException replaces the inactivity message.
                InicializaServer();
                throw new COMException(toe.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only the current channel is closed.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                // A faulted channel is aborted, because Close on a channel in the Faulted state
                // throws. A healthy channel is closed normally. Both rely on the channel object
                // implementing IClientChannel.
                if(((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }
        }

        #endregion

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }
    }
}
