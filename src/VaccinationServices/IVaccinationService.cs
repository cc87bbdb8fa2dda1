using System.Runtime.InteropServices;

namespace VaccinationServices
{    
    /// <summary>
    /// Dual interface lets COM clients bind late through IDispatch or early through the vtable, so
    /// member order is part of the contract.
    /// </summary>
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface IVaccinationService
    {
        bool IsVaccinoInviabile(string p0);
        
        string InvioVaccinazione(string p0, string p1, string p2);

        bool CancellaVaccinazione(string p0, string p1, string p2);

        /// <summary>
        /// Credentials pass as plain strings on each call.
        /// </summary>
        string CertificatoVaccinale(string cfPaziente, string cfMedico, string username, string password);

        string RecuperoDatiVaccinali(string p0, string p1, string p2, string p3);
    }
}
