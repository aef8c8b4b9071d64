using System;
using System.Runtime.InteropServices;

namespace KNmIcbhcBD
{
    /// <summary>
    /// Interfaz de la libreria KNmIcbhc
    /// </summary>
    [ComVisible(true), Guid("95F7F1A7-45F9-4C84-B75B-E5230790A74C")]
    public interface IAppServerClient
    {
        /// <summary>
        /// Setea el ip y el puerto del server
        /// </summary>
        /// <param name="ip">IP del servidor</param>
        /// <param name="puerto">Puerto del servidor</param>
        void Set_Appserver(string ip, string puerto);

        /// <summary>
        /// Login de programas
        /// </summary>
        /// <param name="p_data_in"></param>
        /// <param name="p_data_out"></param>
        /// <param name="p_txtError"></param>
        /// <returns></returns>
        Int32 ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        /// <summary>
        /// Función para consumir distintos servicios
        /// </summary>
        /// <param name="pDataIN">Array a la entrada
        /// [0] = String_Código de servicio que se desea consumir
        /// [1] = ByRef_Array de datos de entrada
        /// [2] = ByRef_String con cualquier mensaje de error
        /// </param>
        /// <param name="pDataOUT">Array a la salida de acuerdo a lo configurado en Pdata_in</param>
        /// <returns>0= Servicio consumido correctamente; 1= Error en el servicio</returns>
        Int32 Generic(object pDataIN, out object pDataOUT);

        /// <summary>
        /// Busca la fecha de sistema en la BD
        /// </summary>
        /// <returns>Retorna la fecha de sistema en formato DateTime</returns>
        DateTime BuscarFechaServidor();

        /// <summary>
        /// Actualiza la fecha de ingreso de un programa, se usa para indicar que el programa está
        /// abierto, posteriormente al cerrar se debe volver a actualizar con DBNull
        /// </summary>
        /// <param name="pStCodProg">Código del programa</param>
        void ActualizarSalidas(string pStCodProg);

        /// <summary>
        /// Busca el path de un programa
        /// </summary>
        /// <param name="pArrPrograma">ByVal_Arreglo con códigos de programas</param>
        /// <param name="pStParams">ByVal_Parametros para abrir el programa llamado</param>
        /// <param name="pStTipUsua">ByVal_Tipo de usuario que se extrae de la tabla NM_USUARI</param>
        /// <param name="pStCodUsua">ByVal_Código de usuario que se extrae de la tabla NM_USUARI</param>
        /// <param name="pDataOUT">ByRef_Salida: arreglo 
        /// [0]=ArrFinal_Arreglo con direcciones de los programas
        ///  ------> [0][x] Dirección del programa específico
        ///  ------> [1][x] Parámetros del programa específico
        /// [1]=ArrFiles_Arreglo con direcciones de los programas sin [0][0]
        /// [2]=ArrParams_Arreglo con parámetros de los programas sin [0][1] y con [1][x]</param>
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        /// <summary>
        /// Generación de mensajes
        /// </summary>
        /// <param name="pDataIN">Array a la entrada
        /// [0] = Tipo de mensaje 0=Correo, 1=SMS
        /// [1] = Arreglo con la informacion del mensaje
        ///       [0] = 0=Correo, 1=SMS
        ///       [1] = Código de la empresa
        ///       [2] = Código del tipo de mensaje
        ///       [3] = Remitente
        ///       [4] = Arreglo de destinos
        ///       [5] = Asunto
        ///       [6] = Mensaje
        /// </param>
        Int32 GenerarRMT(object pDataIN);

        /// <summary>
        /// Asigna el arreglo de datos de empresa al servidor de aplicaciones para que después pueda
        /// trabajar con la empresa posicionada, para el caso de conexión remota
        /// </summary>
        /// <param name="pDataIN">Array con los datos de la empresa
        /// [0]=Driver (por lo general SQLOLEDB.1)
        /// [1]=Nombre del servidor
        /// [2]=Base de datos
        /// [3]=Usuario que inicia sesión, por lo general kactus
        /// [4]=Clave de kactus
        /// </param>
        void AsignaEmpresa(object pDataIN);

        /// <summary>
        /// No tumba la conexión cuando se lanza un error
        /// </summary>
        /// <param name="pDataIN">Arreglo con las siguientes posiciones:
        ///     [0] = String de la transacción a ejecutar.
        ///     [1] = Indica el número de rows a retornar en el stream.
        ///     [2] = Indica el número de parametros para parametrizar el proceso a ejecutar.
        ///     [x] = Parametros utilizados como llaves en el proceso. (1 to n)
        /// </param>
        /// <param name="pDataOUT">ByRef_Salida:
        ///     [0]=Rows afectados si el proceso a lanzar corresponde a un SP
        ///       [x,0] = Resultado del SELECT si se ejecutó la sentencia [0] Nombre de columna[1] Valores
        /// </param>
        /// <param name="pStError">ByRef_Si se generó algún error</param>
        /// <returns>0=Correcto, 1=Incorrecto</returns>
        Int32 EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

    }

    /// <summary>
    /// Clase con los métodos para el uso de la librería KNmIcbhc.dll
    /// </summary>
    [ComVisible(true), ClassInterfaceAttribute(ClassInterfaceType.AutoDual), Guid("C48E7705-82E8-4186-95AD-57725AF8E5D0"), ProgId("KNmIcbhcBD.KNmIcbhc")]
    public class KNmIcbhc :
        IAppServerClient, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Text used when a communication failure or timeout is not retried. It asks the user to
        /// sign in again.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Stays null until Set_Appserver runs. Before that, each call fails with a
        /// NullReferenceException, which the general catch turns into a COMException.
        /// </summary>
        private ServiceReference.IKNmIcbhcWCF com = null;
        /// <summary>
        /// Input of the most recent ProgramLogin, kept so InicializaServer can replay it after a
        /// reconnect.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;
        private string g_ip;
        private string g_puerto;

        public KNmIcbhc() { }

        /// <summary>
        /// Rebuilds the channel from the stored ip and port, then replays the last ProgramLogin
        /// input. The contract requires a session, so a new channel has to log in again before it
        /// can serve calls. Set_Appserver and ProgramLogin must have run first. If the replayed
        /// login returns 1, the server's error text is raised as a COMException.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_ip, g_puerto);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        public void Set_Appserver(string ip, string puerto)
        {
            g_ip = ip;
            g_puerto = puerto;

            // Every call builds a new channel. A reconnect therefore always goes through here and
            // starts a new session.
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKNmIcbhcWCF>(ip, puerto).Channel;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                // A null result becomes DBNull.Value, so the COM caller receives a Null variant
                // rather than an Empty one.
                return com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData) ?? DBNull.Value;
            }
            catch (System.ServiceModel.FaultException e)
            {
                // FaultException derives from CommunicationException, so this catch must stay
                // ahead of the next one. Otherwise a server-side fault would trigger a reconnect
                // and a repeated update.
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Reconnects and retries once. An exception thrown inside this catch block is not
                // handled by the catches below it, so a failed reconnect or retry reaches the
                // caller unconverted. ErrorCount and OwnerData come from the retried call.
                InicializaServer();
                return com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData) ?? DBNull.Value;
            }
            catch (System.TimeoutException)
            {
                InicializaServer();
                return com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData) ?? DBNull.Value;
            }
            catch (Exception ex)
            {
                // The exception type name is prepended with no separator, for example
                // "System.InvalidCastException" immediately followed by the message text.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
                CommandText = "";

            // DBNull params are sent as a one-element array holding an empty string. For example,
            // DBNull becomes { "" }, and a single value 5 becomes { 5 }.
            if (Params is DBNull)
                Params = "";

            object[] pParams;
            if (Params is object[] && !(Params is DBNull))
            {
                pParams = (object[])Params;
            }
            else
            {
                // The service contract only accepts object[], so a scalar value is wrapped in a
                // single-element array.
                pParams = new object[1];
                pParams[0] = Params;
            }
            
            try
            {
                var r = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParams, ref OwnerData);
                // The pParams array returned by the service is never copied back to the caller.
                Params = "";  //Enviar cadena vacía al Admin Data al cual se le envio alguna vez un IDISPATCH como los params
                return r;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                var r = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParams, ref OwnerData);
                Params = ""; 
                return r;
            }
            catch (System.TimeoutException)
            {
                InicializaServer();
                var r = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParams, ref OwnerData);
                Params = ""; 
                return r;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] pDatIN;
            // This cast sits outside the try, so non-array, non-DBNull data raises an
            // InvalidCastException directly instead of a COMException.
            if (!(Data is DBNull))
            {
                pDatIN = (object[])Data;
            }
            else
            {
                pDatIN = new object[1];
                pDatIN[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, pDatIN);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, pDatIN);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// No reconnect is attempted here. Every failure, including communication errors, is
        /// converted to a COMException.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Stores the input before calling the service, even when the login then fails, so
        /// InicializaServer can replay exactly this login later.
        /// </summary>
        public Int32 ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] pDataIN = (object[])p_data_in;
                object[] pDataOUT;
                Int32 r = com.ProgramLogin(pDataIN, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;
                return r;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // Communication failures and timeouts return 1 with the message instead of
                // throwing. That lets InicializaServer turn a failed replay into a COMException
                // carrying this text. p_data_out is set to 0 in that case.
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (System.TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (Exception ex)
            {
                // A non-array p_data_in fails its cast inside the try and ends up here. Unlike the
                // other methods, the exception type name is not included.
                throw new COMException(ex.Message);
            }
        }

        public Int32 Generic(object pDataIN, out object pDataOUT)
        {
            object[] pDatIN;
            // DBNull input is sent as { "" }. Any other value must be an object[]: the cast runs
            // before the try, so a wrong type is not converted to a COMException.
            if (pDataIN is DBNull)
            {
                pDatIN = new object[1];
                pDatIN[0] = "";
            }
            else
            {
                pDatIN = (object[])pDataIN;
            }

            try
            {
                object[] pDatOUT;
                Int32 r = com.Generic(pDatIN, out pDatOUT);
                pDataOUT = pDatOUT;
                return r;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // These methods do not reconnect. The type name and the message are separated by
                // two spaces.
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // A non-array pArrPrograma fails its cast inside the try and becomes a
                // COMException through the general catch.
                object[] pProv = (object[])pArrPrograma;
                object[] pDatOUT;
                com.BuscarPathProgramaArreglo(pProv, pStParams, pStTipUsua, pStCodUsua, out pDatOUT);
                pDataOUT = pDatOUT;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public Int32 GenerarRMT(object pDataIN)
        {
            try
            {
                // The input must be an object[]. A different type fails its cast and comes back as
                // a COMException with the cast error text.
                object[] pDatIN = (object[])pDataIN;
                return com.GenerarRMT(pDatIN);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // The company data must arrive as an object[]. It is passed to the service
                // unchanged, with no reconnect on failure.
                object[] pDatIN = (object[])pDataIN;
                com.AsignaEmpresa(pDatIN);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public Int32 EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                // The input must be an object[]. A wrong type is reported through the general
                // catch rather than triggering a retry.
                object[] pDatIN = (object[])pDataIN;
                object[] pDatOUT;
                Int32 rta = com.EjecutarSQL(pDatIN, out pDatOUT, out pStError);
                pDataOUT = pDatOUT;
                return rta;
            }
            catch (System.ServiceModel.FaultException e)
            { throw new COMException(e.Message); }
            catch (System.ServiceModel.CommunicationException)
            {
                // Reconnects and retries once. The input is cast again because the locals from the
                // try block are out of scope here. A failure inside this block propagates
                // unconverted.
                InicializaServer();
                object[] pDatIN = (object[])pDataIN;
                object[] pDatOUT;
                Int32 rta = com.EjecutarSQL(pDatIN, out pDatOUT, out pStError);
                pDataOUT = pDatOUT;
                return rta;
            }
            catch (System.TimeoutException)
            {
                // Timeouts get the same single reconnect-and-retry as communication failures.
                InicializaServer();
                object[] pDatIN = (object[])pDataIN;
                object[] pDatOUT;
                Int32 r = com.EjecutarSQL(pDatIN, out pDatOUT, out pStError);
                pDataOUT = pDatOUT;
                return r;
            }
            catch (Exception e)
            { throw new COMException(e.GetType().FullName + "  " + e.Message); }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Close on a faulted channel throws, so a faulted channel is aborted instead. Any other
        /// state gets a graceful Close. Nothing happens if Set_Appserver was never called.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((System.ServiceModel.IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                {
                    ((System.ServiceModel.IClientChannel)com).Abort();
                    return;
                }

                ((System.ServiceModel.IClientChannel)com).Close();
            }
        }
    }
}
