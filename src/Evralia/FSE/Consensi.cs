/*
 * Syncs a patient's Millewin consent records with a remote REST consent service, reached with a
 * client certificate and a JWT. Notification routes XML payloads by content or event name. A
 * <consensi> payload copies the remote C2 consent into the local autorizzazioni table as
 * BZ-INI_consult, and a <consenso> payload only reads that local value. EVRALIA_INFORMATIVA
 * downloads the current information PDFs, and EVRALIA_SET_CONSENSO rebuilds and posts the C1, C2
 * and C3 consents. RicercaConsensi must run before GetConsenso, because it fills the C2 property
 * that GetConsenso reads.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Millennium.PDS.Contract;
using Eu.Dedalus.MilleCommons.Utility;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using RestSharp;
using DAO.Millewin;
using Newtonsoft.Json;
using System.Windows.Forms;
using X1V1Gateway;
using MilleBridge;
using MilleBridge.Adapter;
using Beans;
using Beans.Interface;
using Utility;

namespace Evralia.FSE
{
    /// <summary>
    /// Implements IPdsNotification, whose Notification method is the entry point. The JWT and C2
    /// members carry state between calls on the same instance, so results depend on which calls ran
    /// earlier on it.
    /// </summary>
    public class Consensi : IPdsNotification
    {
        /// <summary>
        /// Holds the raw C2 status from the last successful search on this instance, or null when
        /// that search found no C2 consent.
        /// </summary>
        private string C2 { get; set; }
        /// <summary>
        /// The &lt;consensi&gt; check runs before &lt;consenso&gt;, and a payload with either tag
        /// returns before the event name is looked at. Both event branches return an empty string.
        /// Exceptions from GetInformativa, and those from AggiornaConsensi that do not mention 401
        /// or CON5, propagate to the caller.
        /// </summary>
        public string Notification(string evento, string datiXml, string custom)
        {
            if (datiXml.Contains("<consensi>"))
            {
                // The remote C2 value, as produced by AllineaConsensi, is the notification result.
                return AllineaConsensi(datiXml);
            }
            if (datiXml.Contains("<consenso>"))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(datiXml);

                    // id_mw_patient arrives hex-encoded, two digits per character, and is decoded
                    // before the lookup.
                    var idMwPatient = ConvertHexToString(doc.SelectSingleNode("//consenso/id_mw_patient").InnerText);
                    var consenso = doc.SelectSingleNode("//consenso/nome_consenso").InnerText;
                    Dictionary<string, string> consensi_db = new Dictionary<string, string>();
                    GetConsensiDB(idMwPatient, consensi_db);
                    // With no local rows, the fallback pair matches and the result is an empty
                    // string. With rows present but none under that name, FirstOrDefault yields a
                    // default pair and the result is null. GetConsensiDB loads only
                    // BZ-INI_consult, so any other name gives one of these two.
                    var result = consensi_db.DefaultIfEmpty((new KeyValuePair<string, string>(consenso, ""))).FirstOrDefault(c => c.Key == consenso).Value;
                    return result;
                }
                catch (Exception)
                {
                    // Any failure while parsing or reading the database is reported as "X". This
                    // includes a missing XML node or two rows with the same tipo.
                    return "X";
                }
            }

            if (evento == "EVRALIA_INFORMATIVA")
            {
                GetInformativa(datiXml);
            }
            if (evento == "EVRALIA_SET_CONSENSO")
            {
                AggiornaConsensi(datiXml);
            }
            return String.Empty;
        }

        /// <summary>
        /// Turns each pair of hex digits into one character: "414243" gives 65, 66, 67 and so
        /// "ABC". An empty input returns an empty string. An odd length makes the last Substring(0,
        /// 2) throw, and a non-hex pair makes ToUInt32 throw.
        /// </summary>
        public static string ConvertHexToString(String HexValue)
        {
            string StrValue = "";
            while (HexValue.Length > 0)
            {
                StrValue += System.Convert.ToChar(System.Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();
                HexValue = HexValue.Substring(2, HexValue.Length - 2);
            }
            return StrValue;
        }

        /// <summary>
        /// Aligns the local BZ-INI_consult row with the remote C2 consent. Returns the remote value
        /// as "1", "0" or an empty string, or "X" when the user has no stored password. Exceptions
        /// from the remote search or the database are not caught here and reach Notification's
        /// caller.
        /// </summary>
        private string AllineaConsensi(string xmlDati)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlDati);
            var idMwUser = ConvertHexToString(doc.SelectSingleNode("//consensi/id_mw_user").InnerText);
            var cfUser = doc.SelectSingleNode("//consensi/cf_user").InnerText;
            var idMwPatient = ConvertHexToString(doc.SelectSingleNode("//consensi/id_mw_patient").InnerText);
            var cfPatient = doc.SelectSingleNode("//consensi/cf_patient").InnerText;
            string password;
            string username;

            // Credentials are looked up per Millewin user. The certificate out parameter is
            // discarded; requests use the one from GetClientCertificate.
            var credenziali = EncryptedCredentialsWrapper.GetCredenziali("EVRALIA", false, idMwUser, out X509Certificate2 _, "_uid");
            password = credenziali.Password;
            username = credenziali.Username;
            if (string.IsNullOrEmpty(password))
            {
                return "X";
            }
            // The returned JSON is ignored here. The call matters because it sets C2, which
            // GetConsenso reads on the next line.
            RicercaConsensi(cfPatient, cfUser, username, password);
            var c2 = GetConsenso("C2");

            Dictionary<string, string> consensi_db = new Dictionary<string, string>();
            GetConsensiDB(idMwPatient, consensi_db);
            // Same lookup rule as in Notification: an empty string when the patient has no local
            // row.
            var consensoLocale = consensi_db.DefaultIfEmpty((new KeyValuePair<string, string>("BZ-INI_consult", ""))).FirstOrDefault(c => c.Key == "BZ-INI_consult").Value;

            // The row is written only when the remote value differs from the local one. For
            // example, remote "0" and local "1" updates the row to "0", while equal values write
            // nothing.
            if (c2 != "X" && c2 != consensoLocale)
                SetConsensoDB(idMwPatient, idMwUser, "BZ-INI_consult", c2);

            return c2;
        }
        /// <summary>
        /// Resolves the user's credentials from the hex-decoded id and refreshes the downloaded
        /// information documents.
        /// </summary>
        private void GetInformativa(string xmlDati)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlDati);
            var idMwUser = ConvertHexToString(doc.SelectSingleNode("//informativa/id_mw_user").InnerText);

            var credenziali = EncryptedCredentialsWrapper.GetCredenziali("EVRALIA", false, idMwUser, out X509Certificate2 _, "_uid");
            var password = credenziali.Password;
            var username = credenziali.Username;
            GetInformativaCore(username, password, idMwUser);
        }

        /// <summary>
        /// Loads the client certificate named by the mw_gate resources, falling back to a fixed
        /// file name and password when they are empty. The file is resolved under cert\BZ, relative
        /// to the process working directory. A missing file or a wrong password makes the
        /// X509Certificate2 constructor throw.
        /// </summary>
        private X509Certificate2 GetClientCertificate()
        {
            var cert = (string)X1V1GatewayUtils.GetX1V1Resource("mw_gate", "client_certificate", "EVRALIA", "");
            if (string.IsNullOrEmpty(cert))
            {
                cert = "client-certificate.example.pfx";
            }

            var passwordcert = (string)X1V1GatewayUtils.GetX1V1Resource("mw_gate", "client_certificate_password", "EVRALIA", "");
            if (string.IsNullOrEmpty(passwordcert))
            {
                passwordcert = "<CERTIFICATE_PASSWORD>";
            }

            cert = Path.Combine("cert\\BZ", cert);
            return new X509Certificate2(cert, passwordcert);
        }

        /// <summary>
        /// Created on this instance's first remote call with that call's credentials. Every later
        /// call reuses it, even one made with other credentials.
        /// </summary>
        private TokenJwt JWT;

        /// <summary>
        /// Fetches all of the patient's consents and, as a side effect, records the C2 status in
        /// the C2 property. A body without the word "consents" is thrown as an exception. Every
        /// exception is logged and then rethrown unchanged.
        /// </summary>
        private ConsensiJson RicercaConsensi(string cfPatient, string cfUser, string username, string password)
        {
            // SecurityProtocol is process-wide, so this setting applies to every later
            // ServicePointManager-based connection in the process, not just this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            //connessione al web service
            try
            {
                // The endpoint comes from the gateway configuration. An empty value falls back to
                // a fixed base address, and the consents path is appended to either.
                var endPointUrl = X1V1GatewayUtils.GetEndpointByParametroChiamataAsl("EVRALIA", "041", "EVRALIA_V2_BASE");
                if (string.IsNullOrEmpty(endPointUrl))
                {
                    endPointUrl = "https://demo-consents.example";
                }

                if (JWT == null)
                {
                    JWT = new TokenJwt(username, password);
                }
                // JWT.Get supplies the token that JwtAuthenticator sends as a bearer Authorization
                // header.
                var token = JWT.Get();

                WebRequestHandler clientHandler = new WebRequestHandler();
                // A new handler is built on every call, and the certificate is presented as the
                // TLS client certificate.
                clientHandler.ClientCertificates.Add(GetClientCertificate());

                var proxyClient = new RestClient(new HttpClient(clientHandler) { BaseAddress = new Uri(endPointUrl + "/rest/consents") },
                new RestClientOptions { Authenticator = new RestSharp.Authenticators.JwtAuthenticator(token) }, false);

                RestRequest restRequest = new RestRequest();

                // cfPatient is sent with the same fixed suffix that AggiornaConsensi puts into
                // every patientid and author id.
                restRequest.AddParameter("patientid", (cfPatient + "^^^&2.16.840.1.113883.2.9.4.3.2&ISO"), ParameterType.QueryString);
                restRequest.AddParameter("returntype", ("generic"), ParameterType.QueryString);

                restRequest.Method = Method.Get;

                ManagerProxy.getInstance().DebugLogManager.LogRequest(cfPatient + "^^^&2.16.840.1.113883.2.9.4.3.2&ISO", "EVRALIA", "Consents_Get", ".xml");
                // RestSharp's Execute does not throw on HTTP errors by default. Failures appear in
                // the response, which is why the body is inspected below.
                var rest = proxyClient.Execute(restRequest);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(rest.Content, "EVRALIA", "Consents_Get", ".xml");
                // Success is judged by the body text, not the status code. A body containing
                // "consents" is parsed even when the status is not 2xx.
                if (rest.Content.Contains("consents"))
                {
                    var consensiJson = JsonConvert.DeserializeObject<ConsensiJson>(rest.Content);
                    // C2 is cleared before the lookup. Otherwise a patient with an empty list, or
                    // with no C2 consent, would keep the status from an earlier search on this
                    // instance.
                    C2 = null;
                    if (consensiJson.consents.Count > 0)
                    {
                        // Find returns null when no consent has code C2, so C2 stays null, and
                        // TranscodeConsenso maps null to an empty string.
                        C2 = consensiJson.consents.Find(c => c.code == "C2")?.status;
                    }

                    return consensiJson;
                }
                else
                {
                    throw new Exception(rest.Content);
                }
            }

            catch (Exception ex)
            {
                ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "EVRALIA", "Consents_Get", ".xml");
                throw;
            }
        }

        /// <summary>
        /// Posts the full consent body for the patient. Returns nothing and signals failure only by
        /// throwing, after logging under Consents_Post_error.
        /// </summary>
        private void AggiornaConsensiCore(string cfPatient, string username, string password, ConsensiJson body)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            //connessione al web service
            try
            {
                var endPointUrl = X1V1GatewayUtils.GetEndpointByParametroChiamataAsl("EVRALIA", "041", "EVRALIA_V2_BASE");
                if (string.IsNullOrEmpty(endPointUrl))
                {
                    endPointUrl = "https://demo-consents.example";
                }

                if (JWT == null)
                {
                    JWT = new TokenJwt(username, password);
                }
                var token = JWT.Get();

                WebRequestHandler clientHandler = new WebRequestHandler();
                clientHandler.ClientCertificates.Add(GetClientCertificate());

                var proxyClient = new RestClient(new HttpClient(clientHandler) { BaseAddress = new Uri(endPointUrl + "/rest/consents") },
                new RestClientOptions { Authenticator = new RestSharp.Authenticators.JwtAuthenticator(token) }, false);

                RestRequest restRequest = new RestRequest();

                restRequest.AddParameter("patientid", (cfPatient + "^^^&2.16.840.1.113883.2.9.4.3.2&ISO"), ParameterType.QueryString);
                restRequest.Method = Method.Post;

                // The indented JSON is both logged and sent as the request body.
                var sendbody = JsonConvert.SerializeObject(body, Newtonsoft.Json.Formatting.Indented);

                ManagerProxy.getInstance().DebugLogManager.LogRequest(sendbody, "EVRALIA", "Consents_Post", ".xml");
                restRequest.AddParameter("application/json", sendbody, ParameterType.RequestBody);
                var rest = proxyClient.Execute(restRequest);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(rest.Content, "EVRALIA", "Consents_Post", ".xml");
                // A response containing both "errors" and "CON5" is thrown with its body. Any other
                // failed status is thrown with the status code first, so that callers find "401".
                if (rest.Content.Contains("errors") && rest.Content.Contains("CON5"))
                {
                    throw new Exception(rest.Content);
                }
                if (!rest.IsSuccessful)
                {
                    throw new Exception((int)rest.StatusCode + " " + rest.Content);
                }
            }
            catch (Exception ex)
            {
                ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "EVRALIA", "Consents_Post_error", ".xml");
                throw;
            }
        }

        /// <summary>
        /// Builds the C1, C2 and C3 consents for one patient and posts them. Consents found by
        /// RicercaConsensi are updated in place and keep their id; missing ones are created. Only
        /// C2's status follows the consult value: "1" gives active and any other value gives
        /// rejected. Existing C1 and C3 keep their status, and new ones start active. Errors whose
        /// message contains 401 or CON5 are shown in a message box and swallowed; all others
        /// propagate.
        /// </summary>
        public void AggiornaConsensi(string xmlDati)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlDati);

                // Each of these nodes must exist, because InnerText is read without a null check.
                var idMwUser = ConvertHexToString(doc.SelectSingleNode("//setconsenso/id_mw_user").InnerText);
                var cfUser = doc.SelectSingleNode("//setconsenso/cf_user").InnerText;
                var idMwPatient = ConvertHexToString(doc.SelectSingleNode("//setconsenso/id_mw_patient").InnerText);
                var cfPatient = doc.SelectSingleNode("//setconsenso/cf_patient").InnerText;
                var cfTutor = doc.SelectSingleNode("//setconsenso/cf_tutor").InnerText;
                var valore = doc.SelectSingleNode("//setconsenso/consult").InnerText;


                var credenziali = EncryptedCredentialsWrapper.GetCredenziali("EVRALIA", false, idMwUser, out X509Certificate2 _, "_uid");
                string password = credenziali.Password;
                string username = credenziali.Username;

                // The search also refreshes C2 and, on first use, creates the JWT that the later
                // post reuses.
                ConsensiJson body = RicercaConsensi(cfPatient, cfUser, username, password);

                // With no consents found, everything below builds CREATE consents from scratch.
                // Existing ones keep their id and are sent as UPDATE.
                body = body ?? new ConsensiJson();
                body.consents = body.consents ?? new List<Consent>();

                // This user is the author of every consent, and its IdMw scopes the patient
                // lookups below.
                var user = new UserAdapter(_connectionParams).GetUserFromId(idMwUser);


                // An empty cf_tutor falls back to the patient's code; otherwise cf_tutor is used
                // as given. When the result equals cfPatient, no guardian is looked up and tutors
                // stays null.
                var cfTutorFse = string.IsNullOrEmpty(cfTutor) && !(cfPatient.Equals(cfTutor)) ? cfPatient : cfTutor;
                IPaziente paziente = null;
                IPaziente pazienteGenitore = null;

                using (PazienteAdapter adapter = new PazienteAdapter(_connectionParams))
                {
                    // The patient is looked up by code within the user's registry. Its names, sex,
                    // birth date and code fill every patientInfo built below.
                    paziente = adapter.GetPatientFromCF(user.IdMw.IdStr, cfPatient);
                }

                List<Guardian> tutors = null;
                if (!(cfTutorFse.Equals(cfPatient)))
                {
                    using (PazienteAdapter adapter = new PazienteAdapter(_connectionParams))
                    {
                        pazienteGenitore = adapter.GetPatientFromCF(user.IdMw.IdStr, cfTutorFse);
                        // A guardian entry is added only when the tutor code matches a local
                        // patient. Otherwise tutors stays null and the consents carry no
                        // guardians.
                        if (pazienteGenitore != null)
                        {
                            var today = DateTime.Today;
                            var age = today.Year - paziente.DataNascita.Value.Year;

                            // Age is the year difference, minus one when this year's birthday is
                            // still ahead. A patient turning 18 later this year gets 18 - 1 = 17,
                            // so the role is GEN. From the birthday on, the age is 18 and the role
                            // is TUT.
                            if (paziente.DataNascita.Value.Date > today.AddYears(-age)) age--;
                            tutors = new List<Guardian>() { new Guardian
                            {
                                taxcode = cfTutorFse,
                                familyname = pazienteGenitore.Cognome,
                                givenname = pazienteGenitore.Nome,
                                role = age < 18 ? "GEN" : "TUT",
                                gender = pazienteGenitore.Sesso == Sesso.Maschio ? "Male" : "Female",
                                birthdate = pazienteGenitore.DataNascita.Value.ToString("yyyy-MM-dd"),
                            } };
                        }
                    }
                }

                

                //consenso cedibilita' dati
                GetInformativaCore(username, password, idMwUser);
                // GetInformativaCore runs first because it stores the latest DisclosureId under
                // fseini_id for this user. Reading the option afterwards gives every consent the
                // current information id. It reads an empty string only when no id was ever
                // stored.
                var informativaDisclosureID = GetFromUserOpzioni("fseini_id", idMwUser, _connectionParams);

                // Only the first consent with each code is taken. Other consents returned by the
                // search are not sent, because outBody holds just these three.
                var c1 = body.consents.FirstOrDefault(c => c.code == "C1");

                if (c1 != null)
                {
                    // An existing C1 keeps its id, status and any patientInfo it arrived with. Its
                    // period, timestamp, author, guardians and information id are replaced.
                    c1.action = "UPDATE";

                    if (c1.patientInfo == null)
                    {
                        c1.patientInfo = new PatientInfo();
                        c1.patientInfo.name = paziente.Nome;
                        c1.patientInfo.lastname = paziente.Cognome;
                        c1.patientInfo.gender = paziente.Sesso == Sesso.Maschio ? "Male" : "Female";
                        c1.patientInfo.birthDate = paziente.DataNascita.Value.ToString("yyyy-MM-dd");
                        c1.patientInfo.taxcode = paziente.CodiceFiscale;
                    }
                    c1.period.start = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    // Timestamps are local time converted to UTC and written with a literal Z. The
                    // end bound is local midnight of a fixed day converted the same way, so its
                    // UTC hour depends on the machine's time zone.
                    c1.period.end = new DateTime(2099, 12, 31, 0, 0, 0).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c1.datetime = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    // The author id is cfUser with the same suffix as the patient id, and the
                    // author is replaced on every update.
                    c1.author = new Author { application = "MILLEWIN", familyname = user.Cognome, givenname = user.Nome, id = cfUser + "^^^&2.16.840.1.113883.2.9.4.3.2&ISO" };
                    c1.guardians = tutors;
                    c1.informationId = informativaDisclosureID;

                }
                else
                {
                    // A new C1 is sent without an id and with status active. It gets the patient's
                    // data and the same author, period, guardians and information id as the update
                    // branch.
                    c1 = new Consent();
                    c1.id = null;
                    c1.action = "CREATE";
                    c1.patientid = cfPatient + "^^^&2.16.840.1.113883.2.9.4.3.2&ISO";
                    c1.code = "C1";
                    c1.author = new Author { application = "MILLEWIN", familyname = user.Cognome, givenname = user.Nome, id = cfUser + "^^^&2.16.840.1.113883.2.9.4.3.2&ISO" };
                    c1.period = new Period();
                    c1.period.start = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c1.period.end = new DateTime(2099, 12, 31, 0, 0, 0).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c1.status = "active";
                    c1.datetime = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c1.patientInfo = new PatientInfo();
                    c1.patientInfo.name = paziente.Nome;
                    c1.patientInfo.lastname = paziente.Cognome;
                    c1.patientInfo.gender = paziente.Sesso == Sesso.Maschio ? "Male" : "Female";
                    c1.patientInfo.birthDate = paziente.DataNascita.Value.ToString("yyyy-MM-dd");
                    c1.patientInfo.taxcode = paziente.CodiceFiscale;
                    c1.informationId = informativaDisclosureID;
                    c1.guardians = tutors;
                }

                //consenso fascicolo
                var c2 = body.consents.FirstOrDefault(c => c.code == "C2");

                if (c2 != null)
                {
                    // Unlike C1 and C3, an existing C2 always has its status recomputed from
                    // valore.
                    c2.status = valore == "1" ? "active" : "rejected";
                    c2.datetime = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c2.period.start = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c2.period.end = new DateTime(2099, 12, 31, 0, 0, 0).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c2.action = "UPDATE";
                    c2.author = new Author { application = "MILLEWIN", familyname = user.Cognome, givenname = user.Nome, id = cfUser + "^^^&2.16.840.1.113883.2.9.4.3.2&ISO" };

                    // patientInfo returned by the service is kept as is; it is filled from the
                    // local patient only when absent.
                    if (c2.patientInfo == null)
                    {
                        c2.patientInfo = new PatientInfo();
                        c2.patientInfo.name = paziente.Nome;
                        c2.patientInfo.lastname = paziente.Cognome;
                        c2.patientInfo.gender = paziente.Sesso == Sesso.Maschio ? "Male" : "Female";
                        c2.patientInfo.birthDate = paziente.DataNascita.Value.ToString("yyyy-MM-dd");
                        c2.patientInfo.taxcode = paziente.CodiceFiscale;
                    }
                    c2.guardians = tutors;
                    c2.informationId = informativaDisclosureID;

                }
                else
                {
                    c2 = new Consent();
                    c2.id = null;
                    c2.action = "CREATE";
                    c2.patientid = cfPatient + "^^^&2.16.840.1.113883.2.9.4.3.2&ISO";
                    c2.code = "C2";
                    c2.informationId = informativaDisclosureID;
                    c2.author = new Author { application = "MILLEWIN", familyname = user.Cognome, givenname = user.Nome, id = cfUser + "^^^&2.16.840.1.113883.2.9.4.3.2&ISO" };
                    c2.period = new Period();
                    c2.period.start = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c2.period.end = new DateTime(2099, 12, 31, 0, 0, 0).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c2.status = valore == "1" ? "active" : "rejected";
                    c2.datetime = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c2.patientInfo = new PatientInfo();
                    c2.patientInfo.name = paziente.Nome;
                    c2.patientInfo.lastname = paziente.Cognome;
                    c2.patientInfo.gender = paziente.Sesso == Sesso.Maschio ? "Male" : "Female";
                    c2.patientInfo.birthDate = paziente.DataNascita.Value.ToString("yyyy-MM-dd");
                    c2.patientInfo.taxcode = paziente.CodiceFiscale;
                    c2.guardians = tutors;
                }

                //consenso facoltativo sezioni verticali
                var c3 = body.consents.FirstOrDefault(c => c.code == "C3");
                // C3 is handled like C1: an existing C3 keeps its status, and a created one starts
                // active.
                if (c3 != null)
                {
                    c3.action = "UPDATE";

                    if (c3.patientInfo == null)
                    {
                        c3.patientInfo = new PatientInfo();
                        c3.patientInfo.name = paziente.Nome;
                        c3.patientInfo.lastname = paziente.Cognome;
                        c3.patientInfo.gender = paziente.Sesso == Sesso.Maschio ? "Male" : "Female";
                        c3.patientInfo.birthDate = paziente.DataNascita.Value.ToString("yyyy-MM-dd");
                        c3.patientInfo.taxcode = paziente.CodiceFiscale;
                    }

                    c3.datetime = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c3.period.start = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c3.period.end = new DateTime(2099, 12, 31, 0, 0, 0).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c3.author = new Author { application = "MILLEWIN", familyname = user.Cognome, givenname = user.Nome, id = cfUser + "^^^&2.16.840.1.113883.2.9.4.3.2&ISO" };
                    c3.guardians = tutors;
                    c3.informationId = informativaDisclosureID;


                }
                else
                {
                    c3 = new Consent();
                    c3.id = null;
                    c3.action = "CREATE";
                    c3.patientid = cfPatient + "^^^&2.16.840.1.113883.2.9.4.3.2&ISO";
                    c3.code = "C3";
                    c3.author = new Author { application = "MILLEWIN", familyname = user.Cognome, givenname = user.Nome, id = cfUser + "^^^&2.16.840.1.113883.2.9.4.3.2&ISO" };
                    c3.period = new Period();
                    c3.period.start = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c3.period.end = new DateTime(2099, 12, 31, 0, 0, 0).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c3.status = "active";
                    c3.datetime = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    c3.patientInfo = new PatientInfo();
                    c3.patientInfo.name = paziente.Nome;
                    c3.patientInfo.lastname = paziente.Cognome;
                    c3.patientInfo.gender = paziente.Sesso == Sesso.Maschio ? "Male" : "Female";
                    c3.patientInfo.birthDate = paziente.DataNascita.Value.ToString("yyyy-MM-dd");
                    c3.patientInfo.taxcode = paziente.CodiceFiscale;
                    c3.informationId = informativaDisclosureID;
                    c3.guardians = tutors;

                }

                // A fresh body holds exactly these three consents in the order C1, C2, C3,
                // whatever else the search returned.
                var outBody = new ConsensiJson();

                outBody.consents = new List<Consent>();

                outBody.consents.Add(c1);
                outBody.consents.Add(c2);
                outBody.consents.Add(c3);

                // The post reuses the credentials and the JWT from the search, and its failures
                // surface as exceptions handled below.
                AggiornaConsensiCore(cfPatient, username, password, outBody);
            }
            catch (Exception ex)
            {
                // The check reads the message text. AggiornaConsensiCore puts the status code
                // first, so a 401 response matches here, and a CON5 error body matches the next
                // branch. Because this is a substring test, any other exception whose message
                // contains these strings is handled the same way.
                if (ex.Message.Contains("401"))
                {
                    TopMostMessageBox.Show("Errore 401 - Credenziali non valide", "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if (ex.Message.Contains("CON5"))
                {
                    TopMostMessageBox.Show("Impossibile registrare il consenso." +
                     "\r\nIl paziente è minorenne ma in anagrafica non è indicato alcun genitore/tutore. " +
                     "\r\nAccedere all'anagrafica del minore inserendo i dati nella sezione Padre/Madre/Tutore.", "Errore consensi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    // Every other exception is rethrown with its original stack to Notification's
                    // caller.
                    throw;
                }
            }
        }
        /// <summary>
        /// Downloads the latest information notice and consent form and saves them as PDFs under
        /// Integrazione_FSEINI. It then stores the notice's DisclosureId as the user's fseini_id
        /// option. Errors are logged under PCS/Token_JWT and rethrown.
        /// </summary>
        private void GetInformativaCore(string username, string password, string idMwuser)
        {
            //connessione al web service
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            try
            {
                var endPointUrl = X1V1GatewayUtils.GetEndpointByParametroChiamataAsl("EVRALIA", "041", "EVRALIA_V2_BASE");
                if (string.IsNullOrEmpty(endPointUrl))
                {
                    endPointUrl = "https://demo-consents.example";
                }

                if (JWT == null)
                {
                    JWT = new TokenJwt(username, password);
                }
                var token = JWT.Get();

                WebRequestHandler clientHandler = new WebRequestHandler();
                clientHandler.ClientCertificates.Add(GetClientCertificate());

                // The whole resource path is part of the base address, so the request itself adds
                // no path or query.
                var proxyClient = new RestClient(new HttpClient(clientHandler) { BaseAddress = new Uri(endPointUrl + "/rest/consents-informative/041%5Elast") },
                new RestClientOptions { Authenticator = new RestSharp.Authenticators.JwtAuthenticator(token) }, false);

                RestRequest restRequest = new RestRequest();

                restRequest.Method = Method.Get;
                ManagerProxy.getInstance().DebugLogManager.LogRequest(@"/rest/consents-informative/041%5Elast", "EVRALIA", "consents-informative", ".xml");
                var rest = proxyClient.Execute(restRequest);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(rest.Content, "EVRALIA", "consents-informative", ".xml");
                // A body without "DisclosureId", including an error body, ends the method silently
                // and leaves the files and the option unchanged.
                if (rest.Content.Contains("DisclosureId"))
                {
                    InformativaJson resultJson = JsonConvert.DeserializeObject<InformativaJson>(rest.Content);
                    ConsentModule module = resultJson.ConsentModule;
                    Disclosure informativa = resultJson.Disclosure;

                    // The folder and file names are relative, so they resolve against the current
                    // working directory.
                    if (!Directory.Exists("Integrazione_FSEINI"))
                        Directory.CreateDirectory("Integrazione_FSEINI");
                    string informativaConsenso = "Integrazione_FSEINI/FSE - Informativa_consenso.pdf";
                    string moduloConsenso = "Integrazione_FSEINI/FSE - Modulo_consenso.pdf";

                    var informativaIdOld = GetFromUserOpzioni("fseini_id", idMwuser, _connectionParams);

                    // The PDFs are rewritten when either file is missing or the stored id differs
                    // from the new one. With both files present and the id unchanged, no file is
                    // touched.
                    if (!File.Exists(informativaConsenso) || !File.Exists(moduloConsenso) || informativaIdOld != resultJson.DisclosureId)
                    {
                        // File.Delete does not throw for a missing file, so this also works when
                        // only one of the two files exists.
                        File.Delete(informativaConsenso);
                        File.Delete(moduloConsenso);

                        // Both documents arrive Base64-encoded in their value fields. Invalid
                        // Base64 throws FormatException, which is logged and rethrown below.
                        File.WriteAllBytes(informativaConsenso, Convert.FromBase64String(informativa.value));
                        File.WriteAllBytes(moduloConsenso, Convert.FromBase64String(module.value));
                    }

                    using (MilleDbStorage mdb = new MilleDbStorage(_connectionParams))
                    {
                        // The id is stored on every download that returned a DisclosureId, even
                        // when the files were not rewritten.
                        mdb.SetUserOpzioni(idMwuser, resultJson.DisclosureId, "fseini_id");
                    }

                }
            }
            catch (Exception ex)
            {
                // Errors here are logged under the "PCS"/"Token_JWT" names, not the "EVRALIA" ones
                // used by the other calls.
                ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "PCS", "Token_JWT", ".xml");
                throw;
            }
        }

        /// <summary>
        /// Builds an unopened connection through the provider registered under the invariant name
        /// Npgsql. Callers open and dispose it.
        /// </summary>
        static DbConnection CreateConnection(string _connectionString)
        {
            var factory = DbProviderFactories.GetFactory("Npgsql");
            var connection = factory.CreateConnection();
            connection.ConnectionString = _connectionString;
            return connection;
        }

        /// <summary>
        /// A null value is bound as DBNull.Value, which ADO.NET uses for SQL NULL.
        /// </summary>
        private static void AddParameter(DbCommand cmd, string name, object value)
        {
            DbParameter param = cmd.CreateParameter();
            param.ParameterName = name;
            param.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(param);
        }

        /// <summary>
        /// Returns the valore of the first row matching the option and user, or an empty string
        /// when no row matches. It is static and takes its connection parameters as an argument, so
        /// it works without an instance.
        /// </summary>
        public static string GetFromUserOpzioni(string opz, string userid, DBConnectionParams pars)
        {
            using (DbConnection con = CreateConnection(pars.ConnectionString()))
            {
                con.Open();
                string query = "SELECT valore FROM user_opzioni WHERE opzione = @opzione AND userid = @userid";
                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    DbParameter param_opzione = cmd.CreateParameter();
                    param_opzione.ParameterName = "@opzione";
                    param_opzione.Value = (object)opz ?? DBNull.Value;
                    cmd.Parameters.Add(param_opzione);
                    DbParameter param_userid = cmd.CreateParameter();
                    param_userid.ParameterName = "@userid";
                    param_userid.Value = userid;
                    cmd.Parameters.Add(param_userid);
                    cmd.Prepare();

                    using (var reader = cmd.ExecuteReader())
                    {
                        // The loop returns on the first row, so when rows repeat only the first
                        // one read is used.
                        while (reader.Read())
                            return (string)reader["valore"];
                    }
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Upserts one autorizzazioni row keyed by codice and tipo. A SELECT decides between INSERT
        /// and UPDATE, and both reuse the same command and its parameters.
        /// </summary>
        private void SetConsensoDB(string idMwPatient, string idMwUser, string consenso, string valore)
        {
            using (MilleDbStorage mdbcon = new MilleDbStorage(_connectionParams))
            {
                using (DbConnection con = CreateConnection(_connectionParams.ConnectionString()))
                {
                    con.Open();
                    using (DbCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT tipo, attivata FROM autorizzazioni where tipo = @tipo and codice = @codice";
                        AddParameter(cmd, "@tipo", consenso);
                        AddParameter(cmd, "@codice", idMwPatient);
                        // ExecuteScalar returns null when no row matches, which selects INSERT.
                        // Any returned value, the first column of the first row, selects UPDATE.
                        var esistente = cmd.ExecuteScalar();
                        // These two parameters are added after the SELECT has run. The INSERT or
                        // UPDATE text set below then uses all four names bound to this command.
                        AddParameter(cmd, "@attivata", valore);
                        AddParameter(cmd, "@userid", idMwUser);
                        if (esistente is null)
                        {
                            // A new row gets minorenne '0', and all three timestamps come from the
                            // database clock.
                            cmd.CommandText = "INSERT INTO autorizzazioni (codice, tipo, minorenne, attivata, data_open, userid, data_upd, time_last) VALUES (@codice,@tipo,'0',@attivata,current_timestamp,@userid,current_timestamp,current_timestamp)";
                        }
                        else
                        {
                            cmd.CommandText = "UPDATE autorizzazioni SET attivata=@attivata, data_upd = current_timestamp, time_last = current_timestamp, userid = @userid WHERE codice = @codice and tipo = @tipo";
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Fills the caller's dictionary with the patient's BZ-INI_consult rows, keyed by tipo. The
        /// query fixes tipo, so a second matching row repeats the key and Dictionary.Add throws
        /// ArgumentException.
        /// </summary>
        private void GetConsensiDB(string idMwPatient, Dictionary<string, string> consensi_db)
        {
            using (MilleDbStorage mdbcon = new MilleDbStorage(_connectionParams))
            {
                using (DbConnection con = CreateConnection(_connectionParams.ConnectionString()))
                {
                    con.Open();
                    using (DbCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT tipo, attivata FROM autorizzazioni where tipo = 'BZ-INI_consult' and codice = @codice";
                        AddParameter(cmd, "@codice", idMwPatient);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                consensi_db.Add(reader[0].ToString(), reader[1].ToString());
                            }
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only "C2" is recognized. Its value comes from the C2 property set by the latest
        /// RicercaConsensi on this instance; any other tipo returns an empty string.
        /// </summary>
        public string GetConsenso(string tipo)
        {
            if (tipo == "C2") //c2 fascicolo minire
            {
                return TranscodeConsenso(C2);
            }
            return string.Empty;
        }

        /// <summary>
        /// Maps the service status to the local flag: "active" to "1" and "rejected" to "0". Null
        /// and every other value give an empty string.
        /// </summary>
        public string TranscodeConsenso(string valore)
        {
            switch (valore)
            {
                case "active":
                    return "1";
                case "rejected":
                    return "0";
                case "":
                    return "";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Set when each instance is created, from the string returned by
        /// GenericUtils.MilleDbCnnString. The adapters, the storage objects and the database
        /// methods here all use it; GetFromUserOpzioni receives it as an argument.
        /// </summary>
        private DBConnectionParams _connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
    }
}
