namespace Evralia.SIAVR
{
    /// <summary>
    /// Dual interface: COM clients can call these members both through IDispatch late binding and
    /// through the vtable. Member order and signatures form the COM contract, so reordering,
    /// inserting or changing them breaks clients compiled against the existing layout; append new
    /// members at the end instead.
    /// </summary>
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    public interface IEvraliaCom
    {
        /// <summary>
        /// Verifica se il vaccino è inviabile tramite codice AIC
        /// </summary>
        bool IsVaccinoInviabile(string codiceAicFarmaco);

        /// <summary>
        /// Invio vaccinazione
        /// </summary>
        string InvioVaccinazione(string xml, string username, string password);

        /// <summary>
        /// Cancellazione vaccinazione
        /// </summary>
        bool CancellaVaccinazione(string xml, string username, string password);

        /// <summary>
        /// Certificato vaccinale
        /// </summary>
        /// <param name="cfPaziente">cod. fiscale paziente</param>
        /// <param name="cfMedico">cod. fiscale medico</param>
        string CertificatoVaccinale(string cfPaziente, string cfMedico, string username, string password);

        /// <summary>
        /// Recupero dati vaccinali
        /// </summary>
        /// <param name="cfPaziente">cod. fiscale paziente</param>
        /// <param name="cfMedico">cod. fiscale medico</param>
        string RecuperoDatiVaccinali(string cfPaziente, string cfMedico, string username, string password);
    }
}
