/*
 * Declares a COM-exposed contract of five operations taking only string arguments; four of them
 * receive a username and password on every call.
 */
using System.Runtime.InteropServices;

namespace VaccinationServices
{    
    /// <summary>
    /// Dual lets COM clients call either late through IDispatch or early through the vtable.
    /// </summary>
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface IVaccinationService
    {
        bool IsVaccinoInviabile(string codiceAicFarmaco);
        
        string InvioVaccinazione(string xml, string username, string password);

        bool CancellaVaccinazione(string xml, string username, string password);

        string CertificatoVaccinale(string cfPaziente, string cfMedico, string username, string password);

        string RecuperoDatiVaccinali(string cfPaziente, string cfMedico, string username, string password);
    }
}
