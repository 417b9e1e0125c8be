/*
 * xUnit tests for the configuration XML that ClsTpvpcLatente builds from its properties, and for
 * the session functions: start and stop, PinPad, manual and DCC payments, a background payment
 * with cancel, operations on an earlier order, query and totals. xUnit builds a new instance for
 * each test, so the event list and the end signal start empty every time. The constructor hooks a
 * delegate that records each event id and sets m_oFin on an end or error event, and Dispose stops
 * the session after every test. Each call writes its answer into the one shared buffer m_oResp,
 * which Dato reads as XML, so only the latest answer can be checked.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ClienteTpvpcLatente;
using static ClienteTpvpcLatente.ClsTpvpcLatente;
using Xunit;

//La DLL guarda un único estado: las pruebas no se ejecutan en paralelo
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pruebas
{
    public class PruebasTpvpcLatente : IDisposable
    {
        private readonly ClsTpvpcLatente m_oTpvpc = new ClsTpvpcLatente();
        private readonly List<int> m_oEventos = new List<int>();
        private readonly ManualResetEventSlim m_oFin = new ManualResetEventSlim();
        /// <summary>
        /// Sized for query answers; every call passes TAM_BUFFER_RESP as its size, except the query
        /// in ConsultaPorFacturaYTotales.
        /// </summary>
        private readonly StringBuilder m_oResp = new StringBuilder(TAM_BUFFER_RESP_CONSULTAS);

        public PruebasTpvpcLatente()
        {
            m_oTpvpc.m_fnEvento = delegate (int idEvento)
            {
                m_oEventos.Add(idEvento);
                // Both end and error release the wait, so the background tests block until either
                // event arrives or the 5 second timeout runs out.
                if (idEvento == EVN_FINTRANSACCION || idEvento == EVN_ERRORTRANSACCION)
                {
                    m_oFin.Set();
                }
            };
        }

        public void Dispose()
        {
            // Runs after every test, even one that never started a session or already stopped it;
            // the result is ignored here.
            fnDllParaTpvpcLatente();
            GC.KeepAlive(m_oTpvpc);
        }

        private static void Inicia()
        {
            Assert.Equal(0, fnDllIniTpvpcLatente("999008881", "1", "clave", "COM1", "1"));
        }

        private string Dato(string strEtiqueta)
        {
            // Parses the whole buffer and returns the text of a direct child of the root, or null
            // when that child is missing.
            return XElement.Parse(m_oResp.ToString()).Element(strEtiqueta)?.Value;
        }

        private string Paga(string strImporte, string strFactura)
        {
            // The returned order number is the reference that later operations and queries use.
            Assert.Equal(0, fnDllOperPinPad(strImporte, strFactura, "0", m_oResp, TAM_BUFFER_RESP));
            return Dato("pedido");
        }

        [Fact]
        public void ConfiguracionXml()
        {
            // With no properties set, the build throws; Assert.Throws only passes when the type is
            // exactly Exception.
            Assert.Throws<Exception>(() => m_oTpvpc.montaXmlPetConfig());
            m_oTpvpc.Comercio = "999008881";
            m_oTpvpc.Terminal = "1";
            m_oTpvpc.ClaveFirma = "clave";
            m_oTpvpc.Modo = MODO_TRANSPARENTE;
            m_oTpvpc.TimeOut = "30";
            m_oTpvpc.ConfPuertoDisp = "COM1";
            m_oTpvpc.Version = "2";
            m_oTpvpc.TimeOutIni = "5";
            Assert.Equal("<TPVPC_LATENTE><datosConf><datosComercio><comercio>999008881</comercio><terminal>1</terminal>"
                         + "<clave>clave</clave></datosComercio><modo>0</modo><timeout>30</timeout><confDispositivo>"
                         + "<puerto>COM1</puerto><version>2</version><timeoutIni>5</timeoutIni></confDispositivo>"
                         + "</datosConf></TPVPC_LATENTE>", m_oTpvpc.montaXmlPetConfig());
            //El usuario va antes que el comercio, sin puerto no hay datos del dispositivo y los valores se escapan
            m_oTpvpc.Usuario = "usuario";
            m_oTpvpc.ClaveUsuario = "se<cre>to&";
            // Clearing TimeOut removes the timeout element, and clearing the port removes the
            // whole device block.
            m_oTpvpc.TimeOut = "";
            m_oTpvpc.ConfPuertoDisp = "";
            Assert.Equal("<TPVPC_LATENTE><datosConf><accesoUsuario><usuario>usuario</usuario><clave>se&lt;cre&gt;to&amp;</clave>"
                         + "</accesoUsuario><modo>0</modo></datosConf></TPVPC_LATENTE>", m_oTpvpc.montaXmlPetConfig());
        }

        [Fact]
        public void PagoPinPadAvisaEventosEnOrden()
        {
            Inicia();
            Paga("1250", "F7");
            Assert.Equal(new[] { "1250", "F7" }, new[] { Dato("importe"), Dato("factura") });
            // Compared as an exact sequence, so an extra or repeated event fails the test.
            Assert.Equal(new[] { EVN_ESPTARJETA, EVN_LECTURAOK, EVN_FINTRANSACCION }, m_oEventos);
            //Un manejador que lanza no rompe la operación
            m_oTpvpc.m_fnEvento = delegate (int idEvento) { throw new InvalidOperationException(); };
            Paga("1000", "F8");
        }

        [Fact]
        public void SesionRechazaOperacionesFueraDeElla()
        {
            // Before any session is started, the payment must be rejected with a nonzero code.
            Assert.NotEqual(0, fnDllOperPinPad("1000", "F1", "0", m_oResp, TAM_BUFFER_RESP));
            Assert.Equal(0, fnDllIniTpvpcLatenteExt("usuario", "clave", MODO_TRANSPARENTE));
            Paga("1000", "F1");
            Assert.Equal(0, fnDllParaTpvpcLatente());
            // After the stop, operations are rejected again.
            Assert.NotEqual(0, fnDllOperManual("1000", "F1", "0", m_oResp, TAM_BUFFER_RESP));
        }

        [Fact]
        public void PagoDCC()
        {
            Inicia();
            Assert.Equal(0, fnDllOperPinPadDCC("990", "F8", "0", "840", m_oResp, TAM_BUFFER_RESP));
            Assert.Equal(new[] { "990", "F8", "840" }, new[] { Dato("importe"), Dato("factura"), Dato("divisa") });
            Assert.Contains(EVN_HAYDDCC, m_oEventos);
        }

        [Fact]
        public void OperacionManualYConTarjeta()
        {
            Inicia();
            Assert.Equal(0, fnDllOperManual("500", "F2", "0", m_oResp, TAM_BUFFER_RESP));
            Assert.Equal("500", Dato("importe"));
            Assert.Equal(0, fnDllOperManualExt("4548812049400004", "2812", "123", "600", "F3", "0", m_oResp, TAM_BUFFER_RESP));
            // Only the last four digits of the card number come back; the rest are masked.
            Assert.Equal("************0004", Dato("tarjeta"));
        }

        [Fact]
        public void OperacionAsincronaTerminaYDaResultado()
        {
            Inicia();
            Assert.Equal(0, fnDllOperPinPadExt("700", "F4", "0"));
            // The start call returns before the payment ends, and the result is read only after
            // the end event.
            Assert.True(m_oFin.Wait(5000));
            Assert.Equal(0, fnDllGetResultOper(m_oResp, TAM_BUFFER_RESP));
            Assert.Equal("F4", Dato("factura"));
        }

        [Fact]
        public void OperacionAsincronaCancelada()
        {
            Inicia();
            Assert.Equal(0, fnDllOperPinPadExt("700", "F4", "0"));
            Assert.Equal(0, fnDllCancelaOperPinPad());
            Assert.True(m_oFin.Wait(5000));
            // A cancelled operation gives a nonzero code but still writes its answer, with
            // resultado "cancelada".
            Assert.NotEqual(0, fnDllGetResultOper(m_oResp, TAM_BUFFER_RESP));
            Assert.Equal("cancelada", Dato("resultado"));
        }

        [Fact]
        public void OperacionesSobreUnPedidoAnterior()
        {
            Inicia();
            string strPedido = Paga("1000", "F5");
            Assert.Equal(0, fnDllOperComContable(strPedido, "", "1000", "F5", "0", m_oResp, TAM_BUFFER_RESP));
            Assert.Equal(strPedido, Dato("pedido"));
            Assert.Equal(0, fnDllOperReempPreaut(strPedido, "", "800", "F5", m_oResp, TAM_BUFFER_RESP));
            Assert.Equal("800", Dato("importe"));
            Assert.Equal(0, fnDllOperAnulPreaut(strPedido, "", "F5", m_oResp, TAM_BUFFER_RESP));
            Assert.Equal(0, fnDllOperDevSinOrig("4548812049400004", "2812", "300", "F6", m_oResp, TAM_BUFFER_RESP));
            Assert.Equal("300", Dato("importe"));
        }

        [Fact]
        public void ConsultaPorFacturaYTotales()
        {
            Inicia();
            Paga("1000", "F1");
            string strPedido = Paga("250", "F2");
            Assert.Equal(0, fnDllOperConsulta("", "", "F2", "", "", "", "", "1", m_oResp, TAM_BUFFER_RESP_CONSULTAS));
            // Filtering by invoice F2 must match just one operation, so the F1 payment is
            // excluded.
            XElement oOper = Assert.Single(XElement.Parse(m_oResp.ToString()).Elements("operacion"));
            Assert.Equal(strPedido, oOper.Element("pedido").Value);
            Assert.Equal(0, fnDllOperTotales("", "", "", m_oResp, TAM_BUFFER_RESP));
            // The totals cover both payments of this session: 2 operations and 1000 + 250 = 1250.
            Assert.Equal(new[] { "2", "1250" }, new[] { Dato("numOperaciones"), Dato("importeTotal") });
        }
    }
}
