//Función para capturar los eventos de Progreso de la DLL LIB-TPVPC-XXXX
public delegate void CapturaEventoDelegado(int idEvento);
