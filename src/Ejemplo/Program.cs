/*
 * Runs one PinPad payment with the amount and invoice from the command line, defaulting to "1000"
 * and "F0001", and prints the configuration XML, the response text and the result code. The
 * payment runs only when session start returns 0, and the session is stopped afterwards. The exit
 * code is the start code when start fails, otherwise the payment code.
 */
using System;
using System.Text;
using ClienteTpvpcLatente;

namespace Ejemplo
{
    //Ejemplo: un pago en el PinPad con el importe y la factura dados en los argumentos
    public class Program
    {
        public static int Main(string[] args)
        {
            string strImporte = args.Length > 0 ? args[0] : "1000";
            string strFactura = args.Length > 1 ? args[1] : "F0001";
            // The capacity given here is also passed as the buffer size in the payment call, so
            // the two must stay equal.
            StringBuilder oRespuesta = new StringBuilder(ClsTpvpcLatente.TAM_BUFFER_RESP);

            ClsTpvpcLatente oTpvpc = new ClsTpvpcLatente();
            oTpvpc.m_fnEvento = delegate (int idEvento) { Console.WriteLine("Evento: " + idEvento); };
            oTpvpc.Comercio = "999008881";
            oTpvpc.Terminal = "1";
            oTpvpc.ClaveFirma = "clave";
            oTpvpc.ConfPuertoDisp = "COM1";
            oTpvpc.Version = "1";
            Console.WriteLine(oTpvpc.montaXmlPetConfig());

            int iRet = ClsTpvpcLatente.fnDllIniTpvpcLatente(oTpvpc.Comercio, oTpvpc.Terminal, oTpvpc.ClaveFirma,
                                                            oTpvpc.ConfPuertoDisp, oTpvpc.Version);
            if (iRet == 0)
            {
                iRet = ClsTpvpcLatente.fnDllOperPinPad(strImporte, strFactura, "0", oRespuesta, ClsTpvpcLatente.TAM_BUFFER_RESP);
                Console.WriteLine(oRespuesta.ToString());
                ClsTpvpcLatente.fnDllParaTpvpcLatente();
            }
            Console.WriteLine("Resultado: " + iRet);
            // Keeps oTpvpc, and the event delegate stored in it, reachable until after the session
            // stop.
            GC.KeepAlive(oTpvpc);
            return iRet;
        }
    }
}
