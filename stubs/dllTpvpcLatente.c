/* Sustituto para Linux de dllTpvpcLatente.dll de Redsys, sin PinPad ni servidor de pagos: guarda la
 * sesión y sus operaciones en memoria y responde un XML con los datos recibidos. 0 acepta, ERR_* rechaza. */
#include <pthread.h>
#include <stdatomic.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define OK 0
#define ERR_SIN_SESION 1
#define ERR_DATOS 2
#define ERR_TAM_RESP 3
#define ERR_PEDIDO 4
#define ERR_CANCELADA 5
#define ERR_EN_CURSO 6
#define MAX_OPER 256
#define RAIZ "TPVPC_LATENTE"

/* Los valores EVN_* de ClsTpvpcLatente */
enum { EVN_ESPTARJETA = 1, EVN_FINTRANSACCION = 3, EVN_LECTURAOK = 4, EVN_ERRORTRANSACCION = 5, EVN_HAYDDCC = 6 };
enum { EXT_NINGUNA, EXT_EN_CURSO, EXT_TERMINADA };

/* Operaciones de la sesión: sus datos en el orden de las etiquetas, NULL los que no tienen */
static const char *g_aEtq[6] = { "pedido", "importe", "factura", "tipoOper", "divisa", "tarjeta" };
static char *g_aOper[MAX_OPER][6];
static int g_iNumOper = 0, g_iUltPedido = 0, g_iSesion = 0;
static void (*g_pfnEvento)(int) = NULL;

/* Operación asíncrona: datos, estado, código y respuesta */
static char *g_cDatosExt[3];
static atomic_int g_iEstadoExt = EXT_NINGUNA, g_iCancelaExt = 0;
static int g_iRetExt = OK;
static char g_cRespExt[4096];

static void fnEvento(int idEvento)
{
    if (g_pfnEvento != NULL)
        g_pfnEvento(idEvento);
}

static char *fnCopia(const char *cTexto)
{
    return cTexto != NULL ? strdup(cTexto) : NULL;
}

/* Añade al XML el formato con la etiqueta y el valor; devuelve 0 si no cabe */
static int fnAnade(char *cXml, int iTam, const char *cFormato, const char *cEtq, const char *cValor)
{
    int iLen = (int)strlen(cXml);
    return snprintf(cXml + iLen, iTam - iLen, cFormato, cEtq, cValor, cEtq) < iTam - iLen;
}

static int fnIniciaXml(char *cXml, int iTam)
{
    return iTam > 0 && (cXml[0] = '\0', fnAnade(cXml, iTam, "<%s>", RAIZ, NULL));
}

static int fnAnadeOper(char *cXml, int iTam, char *const *aDatos)
{
    int i, iOk = 1;
    for (i = 0; i < 6; i++)
        iOk = iOk && (aDatos[i] == NULL || fnAnade(cXml, iTam, "<%s>%s</%s>", g_aEtq[i], aDatos[i]));
    return iOk;
}

/* Un filtro vacío coincide con todo */
static int fnCoincide(const char *cFiltro, const char *cValor)
{
    return cFiltro == NULL || cFiltro[0] == '\0' || (cValor != NULL && strcmp(cFiltro, cValor) == 0);
}

/* Responde una operación. Sin pedido le da uno nuevo y la guarda; con pedido, ha de ser uno dado */
static int fnResponde(const char *cPedido, const char *cImporte, const char *cFactura, const char *cTipoOper,
                      const char *cDivisa, const char *cTarjeta, char *cXMLResp, int iTamMaxResp)
{
    char cNuevo[16], cMascara[32];
    char *aDatos[6] = { (char *)cPedido, (char *)cImporte, (char *)cFactura, (char *)cTipoOper, (char *)cDivisa, NULL };
    int i;

    if (!g_iSesion)
        return ERR_SIN_SESION;
    if (cPedido == NULL)
        snprintf(aDatos[0] = cNuevo, sizeof cNuevo, "%d", g_iUltPedido + 1);
    for (i = 0; cPedido != NULL && i < g_iNumOper && strcmp(cPedido, g_aOper[i][0]) != 0; i++);
    if (cPedido != NULL && i == g_iNumOper)
        return ERR_PEDIDO;
    if (cTarjeta != NULL)   /* Sólo se muestran los cuatro últimos dígitos */
    {
        snprintf(aDatos[5] = cMascara, sizeof cMascara, "%s", cTarjeta);
        for (i = 0; i + 4 < (int)strlen(cMascara); i++)
            cMascara[i] = '*';
    }
    if (!(fnIniciaXml(cXMLResp, iTamMaxResp) && fnAnadeOper(cXMLResp, iTamMaxResp, aDatos)
          && fnAnade(cXMLResp, iTamMaxResp, "</%s>", RAIZ, NULL)))
        return ERR_TAM_RESP;
    if (cPedido == NULL && g_iNumOper < MAX_OPER)
    {
        for (i = 0; i < 6; i++)
            g_aOper[g_iNumOper][i] = fnCopia(aDatos[i]);
        g_iNumOper++;
    }
    g_iUltPedido += cPedido == NULL;
    return OK;
}

/* Operación en el PinPad: espera la tarjeta, la lee y termina la transacción */
static int fnPinPad(const char *cImporte, const char *cFactura, const char *cTipoOper, const char *cDivisa,
                    char *cXMLResp, int iTamMaxResp)
{
    int iRet;

    if (!g_iSesion)
        return ERR_SIN_SESION;
    fnEvento(EVN_ESPTARJETA);
    fnEvento(EVN_LECTURAOK);
    if (cDivisa != NULL)
        fnEvento(EVN_HAYDDCC);
    iRet = fnResponde(NULL, cImporte, cFactura, cTipoOper, cDivisa, NULL, cXMLResp, iTamMaxResp);
    fnEvento(iRet == OK ? EVN_FINTRANSACCION : EVN_ERRORTRANSACCION);
    return iRet;
}

int fnDLLFuncionEvento(void (*pfnEvento)(int))
{
    g_pfnEvento = pfnEvento;
    return OK;
}

int fnDllIniTpvpcLatente(const char *cComercio, const char *cTerminal, const char *cClaveFirma,
                         const char *cConfPuerto, const char *cVersion)
{
    if (cComercio == NULL || cComercio[0] == '\0')
        return ERR_DATOS;
    g_iSesion = 1;
    return OK;
}

int fnDllIniTpvpcLatenteExt(const char *cUsuario, const char *cClave, const char *cModo)
{
    return fnDllIniTpvpcLatente(cUsuario, NULL, cClave, NULL, NULL);
}

/* Termina la sesión y olvida sus operaciones */
int fnDllParaTpvpcLatente(void)
{
    int i;
    for (; g_iNumOper > 0; g_iNumOper--)
        for (i = 0; i < 6; i++)
            free(g_aOper[g_iNumOper - 1][i]);
    g_iSesion = 0;
    return OK;
}

int fnDllOperPinPad(const char *cImporte, const char *cFactura, const char *cTipoOper, char *cXMLResp, int iTamMaxResp)
{
    return fnPinPad(cImporte, cFactura, cTipoOper, NULL, cXMLResp, iTamMaxResp);
}

int fnDllOperPinPadDCC(const char *cImporte, const char *cFactura, const char *cTipoOper, const char *cCodDivisa,
                       char *cXMLResp, int iTamMaxResp)
{
    return fnPinPad(cImporte, cFactura, cTipoOper, cCodDivisa, cXMLResp, iTamMaxResp);
}

int fnDllOperManual(const char *cImporte, const char *cFactura, const char *cTipoOper, char *cXMLResp, int iTamMaxResp)
{
    return fnResponde(NULL, cImporte, cFactura, cTipoOper, NULL, NULL, cXMLResp, iTamMaxResp);
}

int fnDllOperManualExt(const char *cTarjeta, const char *cCaducidad, const char *cCVC2, const char *cImporte,
                       const char *cFactura, const char *cTipoOper, char *cXMLResp, int iTamMaxResp)
{
    return fnResponde(NULL, cImporte, cFactura, cTipoOper, NULL, cTarjeta, cXMLResp, iTamMaxResp);
}

/* Hilo de la operación asíncrona: espera un momento la tarjeta, salvo que se cancele */
static void *fnHiloPinPadExt(void *pArg)
{
    int i;

    fnEvento(EVN_ESPTARJETA);
    for (i = 0; i < 50 && !g_iCancelaExt; i++)
        usleep(10000);
    if (g_iCancelaExt)
    {
        g_iRetExt = ERR_CANCELADA;
        snprintf(g_cRespExt, sizeof g_cRespExt, "<%s><resultado>cancelada</resultado></%s>", RAIZ, RAIZ);
    }
    else
    {
        fnEvento(EVN_LECTURAOK);
        g_iRetExt = fnResponde(NULL, g_cDatosExt[0], g_cDatosExt[1], g_cDatosExt[2], NULL, NULL,
                               g_cRespExt, sizeof g_cRespExt);
    }
    for (i = 0; i < 3; i++)
        free(g_cDatosExt[i]);
    g_iEstadoExt = EXT_TERMINADA;
    fnEvento(g_iRetExt == OK ? EVN_FINTRANSACCION : EVN_ERRORTRANSACCION);
    return NULL;
}

int fnDllOperPinPadExt(const char *cImporte, const char *cFactura, const char *cTipoOper)
{
    pthread_t oHilo;

    if (!g_iSesion)
        return ERR_SIN_SESION;
    if (g_iEstadoExt == EXT_EN_CURSO)
        return ERR_EN_CURSO;
    g_cDatosExt[0] = fnCopia(cImporte);
    g_cDatosExt[1] = fnCopia(cFactura);
    g_cDatosExt[2] = fnCopia(cTipoOper);
    g_iCancelaExt = 0;
    g_iEstadoExt = EXT_EN_CURSO;
    pthread_create(&oHilo, NULL, fnHiloPinPadExt, NULL);
    pthread_detach(oHilo);
    return OK;
}

int fnDllCancelaOperPinPad(void)
{
    if (g_iEstadoExt != EXT_EN_CURSO)
        return ERR_EN_CURSO;
    g_iCancelaExt = 1;
    return OK;
}

/* Copia la respuesta si cabe en el buffer */
static int fnCopiaResp(char *cXMLResp, int iTamMaxResp, const char *cResp)
{
    if ((int)strlen(cResp) >= iTamMaxResp)
        return ERR_TAM_RESP;
    strcpy(cXMLResp, cResp);
    return OK;
}

/* Respuesta de la última operación asíncrona terminada */
int fnDllGetResultOper(char *cXMLResp, int iTamMaxResp)
{
    if (g_iEstadoExt != EXT_TERMINADA)
        return ERR_EN_CURSO;
    return fnCopiaResp(cXMLResp, iTamMaxResp, g_cRespExt) != OK ? ERR_TAM_RESP : g_iRetExt;
}

int fnDllOperComContable(const char *cNumPedido, const char *cRTSOriginal, const char *cImporte, const char *cFactura,
                         const char *cTipoOper, char *cXMLResp, int iTamMaxResp)
{
    return fnResponde(cNumPedido, cImporte, cFactura, cTipoOper, NULL, NULL, cXMLResp, iTamMaxResp);
}

int fnDllOperAnulPreaut(const char *cNumPedido, const char *cRTSOriginal, const char *cFactura,
                        char *cXMLResp, int iTamMaxResp)
{
    return fnResponde(cNumPedido, NULL, cFactura, NULL, NULL, NULL, cXMLResp, iTamMaxResp);
}

int fnDllOperReempPreaut(const char *cNumPedido, const char *cRTSOriginal, const char *cImporte,
                         const char *cFactura, char *cXMLResp, int iTamMaxResp)
{
    return fnResponde(cNumPedido, cImporte, cFactura, NULL, NULL, NULL, cXMLResp, iTamMaxResp);
}

int fnDllOperDevSinOrig(const char *cTarjeta, const char *cCaducidad, const char *cImporte,
                        const char *cFactura, char *cXMLResp, int iTamMaxResp)
{
    return fnResponde(NULL, cImporte, cFactura, NULL, NULL, cTarjeta, cXMLResp, iTamMaxResp);
}

/* Operaciones de la sesión con el pedido y la factura dados (todas si ambos están vacíos) */
int fnDllOperConsulta(const char *cNumPedido, const char *cRTS, const char *cFactura,
                      const char *cFechaIni, const char *cFechaFin, const char *cTipo,
                      const char *cResultado, const char *cNumPagina, char *cXMLResp, int iTamMaxResp)
{
    int i, iOk;

    if (!g_iSesion)
        return ERR_SIN_SESION;
    iOk = fnIniciaXml(cXMLResp, iTamMaxResp);
    for (i = 0; i < g_iNumOper; i++)
        if (fnCoincide(cNumPedido, g_aOper[i][0]) && fnCoincide(cFactura, g_aOper[i][2]))
            iOk = iOk && fnAnade(cXMLResp, iTamMaxResp, "<%s>", "operacion", NULL)
                  && fnAnadeOper(cXMLResp, iTamMaxResp, g_aOper[i])
                  && fnAnade(cXMLResp, iTamMaxResp, "</%s>", "operacion", NULL);
    return iOk && fnAnade(cXMLResp, iTamMaxResp, "</%s>", RAIZ, NULL) ? OK : ERR_TAM_RESP;
}

/* Número de operaciones de la sesión y suma de sus importes */
int fnDllOperTotales(const char *cFecha, const char *cDesgloseVM, const char *cDesgloseMarcas,
                     char *cXMLResp, int iTamMaxResp)
{
    char cResp[256];
    long long lSuma = 0;
    int i;

    if (!g_iSesion)
        return ERR_SIN_SESION;
    for (i = 0; i < g_iNumOper; i++)
        lSuma += g_aOper[i][1] != NULL ? atoll(g_aOper[i][1]) : 0;
    snprintf(cResp, sizeof cResp, "<%s><numOperaciones>%d</numOperaciones><importeTotal>%lld</importeTotal></%s>",
             RAIZ, g_iNumOper, lSuma, RAIZ);
    return fnCopiaResp(cXMLResp, iTamMaxResp, cResp);
}
