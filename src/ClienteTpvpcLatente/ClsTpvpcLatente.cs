/*
 * Wraps a native payment library through P/Invoke and keeps the configuration that is sent to it.
 * The constructor registers a private callback with the library, and that callback forwards each
 * integer event id to whatever handler the caller has stored in m_fnEvento. The operation imports
 * take plain strings and, where a reply is expected, a caller-supplied StringBuilder together with
 * its size. montaXmlPetConfig turns the configuration properties into one XML string, using either
 * user credentials or merchant data, plus optional timeout and device sections.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;

namespace ClienteTpvpcLatente
{
    public class ClsTpvpcLatente
    {
        //Constantes para indicar el tipo de Eventos
        public const string MODO_TRANSPARENTE = "0";        //Para no personalizar la interface PinPad-1000
        /// <summary>
        /// MODO_TRANSPARENTE and MODO_INTERFAZ_USUARIO are string values in the same form as the
        /// cModo argument of fnDllIniTpvpcLatenteExt and the Modo property that montaXmlPetConfig
        /// writes into the modo element.
        /// </summary>
        public const string MODO_INTERFAZ_USUARIO = "1";    //Para personalizar la interface PinPad-1000

        /// <summary>
        /// Event ids arrive as the integer argument of RecibeEventoTpvpc and are passed on
        /// unchanged to m_fnEvento, so a handler compares its idEvento against these values.
        /// </summary>
        public const int EVN_ESPTARJETA = 1;
        public const int EVN_ACTUALIZACLAVES = 2;
        public const int EVN_FINTRANSACCION = 3;        
        public const int EVN_LECTURAOK = 4;        
        public const int EVN_ERRORTRANSACCION = 5;        
        public const int EVN_HAYDDCC = 6;        
        public const int EVN_HAYOPCPAGO = 7;

        //Tamaño del buffer de respuesta para la Operación
        public const int TAM_BUFFER_RESP = 4096;        // MAX_SIZE0_TPVPC
        /// <summary>
        /// The larger size is meant for query-style replies. A caller creates the StringBuilder
        /// with at least this capacity and passes the same number as iTamMaxResp, so the size it
        /// reports matches the buffer it actually supplied.
        /// </summary>
        public const int TAM_BUFFER_RESP_CONSULTAS = 20480;   // MAX_SIZE3_TPVPC
                                                              //------------------------------------------------------------------------------
                                                              // Métodos importados para incluir en este wrapper
                                                              //------------------------------------------------------------------------------

        //Métodos para PL-TPVPC
        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllIniTpvpcLatente(string cComercio, string cTerminal, string cClaveFirma,
                                   string cConfPuerto, string cVersion);

        /// <summary>
        /// Takes user, password and mode, the same three values that the Usuario, ClaveUsuario and
        /// Modo properties hold for the accesoUsuario branch of montaXmlPetConfig.
        /// </summary>
        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllIniTpvpcLatenteExt(string cUsuario, string cClave, string cModo);

        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllParaTpvpcLatente();

        /// <summary>
        /// Strings are marshaled with the DllImport default ANSI character set. The StringBuilder
        /// is passed as a writable character buffer whose capacity should be at least iTamMaxResp.
        /// </summary>
        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllOperPinPad(string cImporte, string cFactura, string cTipoOper, StringBuilder cXMLResp, int iTamMaxResp);

        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllOperPinPadDCC(string cImporte, string cFactura, string cTipoOper, string cCodDivisa, StringBuilder cXMLResp, int iTamMaxResp);

        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllOperManual(string cImporte, string cFactura, string cTipoOper, StringBuilder cXMLResp, int iTamMaxResp);

        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllOperManualExt(string cTarjeta, string cCaducidad, string cCVC2, string cImporte,
                                                                       string cFactura, string cTipoOper, StringBuilder cXMLResp, int iTamMaxResp);
        //Función invocación asíncrona
        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllOperPinPadExt(string cImporte, string cFactura, string cTipoOper);

        //Función para registrar el evento de captura de DLL LIB-TPVPC-XXXX
        [DllImport(@"dllTpvpcLatente.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int fnDLLFuncionEvento(MulticastDelegate callback);

        /// <summary>
        /// Declares a separate way to read a reply into a caller buffer, without starting an
        /// operation. It uses the same StringBuilder and size pattern as the operation imports.
        /// </summary>
        [DllImport(@"dllTpvpcLatente.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int fnDllGetResultOper(StringBuilder cXMLResp, int iTamMaxResp);

        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllOperComContable(string cNumPedido, string cRTSOriginal, string cImporte, string cFactura,
                                    string cTipoOper, StringBuilder cXMLResp, int iTamMaxResp);
        
        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllOperAnulPreaut(string cNumPedido, string cRTSOriginal, string cFactura,
                                    StringBuilder cXMLResp, int iTamMaxResp);
        
        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllOperReempPreaut(string cNumPedido, string cRTSOriginal, string cImporte,
                                    string cFactura, StringBuilder cXMLResp, int iTamMaxResp);
        
        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllOperDevSinOrig(string cTarjeta, string cCaducidad, string cImporte, 
                                    string cFactura, StringBuilder cXMLResp, int iTamMaxResp);

        /// <summary>
        /// Takes no arguments and returns only the native integer result.
        /// </summary>
        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllCancelaOperPinPad();

        /// <summary>
        /// All filters, including dates, page number and result, go across as strings. For this
        /// call the buffer is normally sized with TAM_BUFFER_RESP_CONSULTAS.
        /// </summary>
        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllOperConsulta(string cNumPedido, string cRTS, string cFactura,
                                                   string cFechaIni, string cFechaFin, string cTipo, 
                                                   string cResultado, string cNumPagina, StringBuilder cXMLResp, int iTamMaxResp);
        [DllImport(@"dllTpvpcLatente.dll")]
        public static extern int fnDllOperTotales(string cFecha, string cDesgloseVM, string cDesgloseMarcas, 
                                                  StringBuilder cXMLResp, int iTamMaxResp);


        //------------------------------------------------------------------------------
        // Variables miembro
        //------------------------------------------------------------------------------
        private string m_strComercio = "";      //Código de comercio
        private string m_strTerminal = "";      //Código de terminal
        private string m_strClaveFirma = "";    //Clave de firma
        private string m_strConfPuerto = "";    //Configuración del puerto del dispositivo
        private string m_strVersion = "";       //Versión del dispositivo
        
        /// <summary>
        /// The user fields are only used by montaXmlPetConfig. When Usuario is non-empty they take
        /// precedence over the merchant fields.
        /// </summary>
        private string m_strUsuario = "";
        private string m_strClaveUsr = "";
        private string m_strModo = "";
        private string m_strTimeOut = "";
        private string m_strTimeOutIni = "";

        /// <summary>
        /// This is a public field, not an event. Only one handler is held at a time, and assigning
        /// a new one replaces the old one.
        /// </summary>
        public CapturaEventoDelegado m_fnEvento = null;       //Función para capturar los eventos de la DLL
        
        //Para poder definir el evento de captura de la clase en C#.
        private EventosLibTPVPCLatente m_oEventosTpvpc = null;

        /// <summary>
        /// Constructor de la clase. Registra en la DLL la función de captura de eventos
        /// </summary>
        public ClsTpvpcLatente()
        {
            // The delegate is kept in a field so that the garbage collector cannot reclaim it
            // while the native library still holds the function pointer created from it.
            m_oEventosTpvpc = new EventosLibTPVPCLatente(RecibeEventoTpvpc);
            // Every new instance registers its own callback. The int returned by the registration
            // is discarded.
            fnDLLFuncionEvento(m_oEventosTpvpc);
        }
          
        //Delegado para definir formato de función de evento de la DLL LIB-TPVPC-XXXX
        private delegate void EventosLibTPVPCLatente(int idEvento);

        //Función intermedia para recibir los eventos
        private void RecibeEventoTpvpc(int idEvento)
        {
            try
            {
                // Events that arrive before a handler is assigned are dropped.
                if (m_fnEvento != null)
                {
                    // Any exception thrown by the handler is swallowed by the empty catch, so it
                    // never unwinds back into the native code that raised the event.
                    m_fnEvento(idEvento);
                }
            }
            catch
            {
            }
        }

        //Montar XML para la configuración del TPV y Dispositivo PinPad
        public string montaXmlPetConfig()
        {
            // Builds the XML by plain string concatenation. Every value is passed through
            // SecurityElement.Escape, so for example "a&b" is written as a&amp;b and "<" as &lt;.
            string strDatos = "";

            strDatos = "<TPVPC_LATENTE>";
            strDatos += "<datosConf>";

            // Credentials win over merchant data. With Usuario "u" and Comercio "c" set, only
            // accesoUsuario is written. If both are empty the method throws before returning
            // anything, and a null Usuario makes this Length check throw.
            if (m_strUsuario.Length > 0)     //Ha de existir como mínimo los datos de usuario o comercio
            {
                strDatos += "<accesoUsuario>";
                strDatos += "<usuario>";
                strDatos += SecurityElement.Escape(this.m_strUsuario);
                strDatos += "</usuario>";
                strDatos += "<clave>";
                strDatos += SecurityElement.Escape(this.m_strClaveUsr);
                strDatos += "</clave>";
                strDatos += "</accesoUsuario>";
            }
            else if (m_strComercio.Length > 0)
            {
                strDatos += "<datosComercio>";
                strDatos += "<comercio>";
                strDatos += SecurityElement.Escape(this.m_strComercio);
                strDatos += "</comercio>";
                strDatos += "<terminal>";
                strDatos += SecurityElement.Escape(this.m_strTerminal);
                strDatos += "</terminal>";
                strDatos += "<clave>";
                strDatos += SecurityElement.Escape(this.m_strClaveFirma);
                strDatos += "</clave>";
                strDatos += "</datosComercio>";
            }
            else
            {
                throw new Exception("Datos de configuración no validos, se debe especificar Usuario o Comercio");
            }

            // The modo element is always emitted. An unset Modo produces <modo></modo>.
            strDatos += "<modo>";
            strDatos += SecurityElement.Escape(this.m_strModo);
            strDatos += "</modo>";

            // The timeout element is left out when TimeOut is empty. A null TimeOut throws here.
            if(m_strTimeOut.Length > 0)
            {                 
                strDatos += "<timeout>";
                strDatos += SecurityElement.Escape(this.m_strTimeOut);
                strDatos += "</timeout>";
            }

            // Without a port the whole device section is skipped, including Version and
            // TimeOutIni. A value in TimeOutIni set with no port therefore never reaches the XML.
            if(m_strConfPuerto.Length > 0)  //Ha de existir si se quieren controlar las operaciones en/desde un dispositivo
            {
                strDatos += "<confDispositivo>";
                strDatos += "<puerto>";
                strDatos += SecurityElement.Escape(this.m_strConfPuerto);
                strDatos += "</puerto>";
                strDatos += "<version>";
                strDatos += SecurityElement.Escape(this.m_strVersion);
                strDatos += "</version>";                                

                // Version is written whenever a port is set, even if it is empty. timeoutIni is
                // added only when it has a value.
                if (m_strTimeOutIni.Length > 0)
                {
                    strDatos += "<timeoutIni>";
                    strDatos += SecurityElement.Escape(this.m_strTimeOutIni);
                    strDatos += "</timeoutIni>";
                }
                strDatos += "</confDispositivo>";
            }
            
            strDatos += "</datosConf>";
            strDatos += "</TPVPC_LATENTE>";

            return strDatos;
        }

        #region Propiedades

        /// <summary>
        /// All properties are plain pass-throughs with no validation. An empty string means "not
        /// set" for montaXmlPetConfig's checks, while null is not treated that way.
        /// </summary>
        public string Comercio
        {
            get { return m_strComercio; }
            set { m_strComercio = value; }
        }

        public string Terminal
        {
            get { return m_strTerminal; }
            set { m_strTerminal = value; }
        }

        public string ClaveFirma
        {
            get { return m_strClaveFirma; }
            set { m_strClaveFirma = value; }
        }

        public string ConfPuertoDisp
        {
            get { return m_strConfPuerto; }
            set { m_strConfPuerto = value; }
        }

        public string Version
        {
            get { return m_strVersion; }
            set { m_strVersion = value; }
        }

        /// <summary>
        /// A non-empty Usuario switches montaXmlPetConfig to the credential branch, and the
        /// Comercio, Terminal and ClaveFirma values are then ignored there.
        /// </summary>
        public string Usuario
        {
            get { return m_strUsuario; }
            set { m_strUsuario = value; }
        }

        public string ClaveUsuario
        {
            get { return m_strClaveUsr; }
            set { m_strClaveUsr = value; }
        }

        /// <summary>
        /// Typically set to MODO_TRANSPARENTE or MODO_INTERFAZ_USUARIO, although any string is
        /// accepted and copied into the modo element.
        /// </summary>
        public string Modo
        {
            get { return m_strModo; }
            set { m_strModo = value; }
        }

        public string TimeOut
        {
            get { return m_strTimeOut; }
            set { m_strTimeOut = value; }
        }

        public string TimeOutIni
        {
            get { return m_strTimeOutIni; }
            set { m_strTimeOutIni = value; }
        }
        #endregion
    }
}
