/*
 * Exercises the vaccination component as the host calls it. It fills the local vaccine table from
 * the server's list and checks whether a product can be sent. It then sends, changes and deletes
 * vaccinations, and reads them back as XML or as a base64 certificate. A test builds an event with
 * Evento and sends it through Invia, which demands the single success message and returns the id
 * the server gave; Registrata then reads that record back. Whether a send inserts or modifies
 * follows the vaccination's id_esterno, so tests clear or set it first. The server keeps records
 * for the whole run, and the database is shared with the consent tests through the common
 * collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Beans;
using Evralia.SIAVR;
using Newtonsoft.Json.Linq;
using Xunit;
using static Evralia.Tests.Ambiente;

namespace Evralia.Tests
{
    /// <summary>
    /// VaccinazioniSIAVR as the host calls it, against the stand-in server and the test database. Demo
    /// rows of stubs/schema.sql: vaccination VAC001 of PAZ001 and VAC002 of PAZ003, by MEDICO01.
    /// </summary>
    [Collection("Ambiente")]
    public class VaccinazioniTests
    {
        /// <summary>
        /// Payload ids of the demo vaccinations and their patients, paired with the patients'
        /// fiscal codes, which the server uses to look vaccinations up.
        /// </summary>
        private const string Vac001 = "564143303031", Paz001 = "50415A303031", Cf001 = "BNCLCU80A01A952Y";
        private const string Vac002 = "564143303032", Paz003 = "50415A303033", Cf003 = "VRDNNA95B50A952W";
        /// <summary>
        /// Fiscal code that the event's inoculator MEDICO01 must resolve to; it is also passed as
        /// the doctor's fiscal code when reading data back.
        /// </summary>
        private const string Medico = "RSSMRA70A01A952X";
        private readonly VaccinazioniSIAVR _com = new VaccinazioniSIAVR();

        /// <summary>
        /// xUnit makes a new instance for each test, so the vaccine table is brought up to date
        /// from the server's list before every test.
        /// </summary>
        public VaccinazioniTests()
        {
            _com.AggiornaTabellaVaccini();
        }

        /// <summary>
        /// Everything but the vaccination, the patient, the product code and the site is fixed; the
        /// 19-character lot comes back cut to its first 14 characters, and the slash-separated
        /// execution date comes back in ISO form at midnight.
        /// </summary>
        private static string Evento(string idVaccinazione, string idPaziente, string minsan, string sito) =>
            "<Evento><ELENCO_PARAMETRI>" +
            $"<id_prescrizione_mw>{idVaccinazione}</id_prescrizione_mw><id_inoculatore_mw>MEDICO01</id_inoculatore_mw>" +
            $"<data_esecuzione>2026/12/01</data_esecuzione><codice_minsan>{minsan}</codice_minsan>" +
            "<lotto>LOTTO-2026-ABCDEFGH</lotto><data_scadenza_lotto>2027/06/30</data_scadenza_lotto>" +
            $"<luogo_esecuzione>1</luogo_esecuzione><comune_erogazione>021008</comune_erogazione><sito>{sito}</sito><via>PO</via>" +
            $"</ELENCO_PARAMETRI><Elenco_pazienti><PAZIENTE id_paziente_mw=\"{idPaziente}\" /></Elenco_pazienti></Evento>";

        private string Invia(string evento)
        {
            string id = null;
            // ConMessaggi yields the messages shown during the call, so the returned id is
            // captured inside the lambda.
            Assert.Equal("EVRALIA: Vaccino inviato con successo.", Assert.Single(ConMessaggi(() => id = _com.InvioVaccinazione(evento, "medico01", "segreta"))));
            return id;
        }

        /// <summary>
        /// Reads every vaccination the server holds for that fiscal code and picks the one with the
        /// given IdAssociazione; the result is null once that record is deleted.
        /// </summary>
        private XElement Registrata(string cf, string id) =>
            XDocument.Parse(_com.RecuperoDatiVaccinali(cf, Medico, "medico01", "segreta")).Descendants("DatiVaccinali")
                .SingleOrDefault(d => (string)d.Element("IdAssociazione") == id);

        /// <summary>
        /// Counts the product-code rows of the vaccine table, which is three with the unchanged
        /// list.
        /// </summary>
        private static long Righe() => (long)Sql("SELECT count(*) FROM tbl_attributi WHERE tabella = 'tab_vac' AND attributo = 'minsan'");

        private static object Oid(string codice) =>
            Sql("SELECT oid FROM tbl_attributi WHERE tabella = 'tab_vac' AND attributo = 'minsan' AND regione = '041' AND codice = @p0", codice);

        [Fact]
        public void AggiornaTabellaVaccini_ScriveLeRigheELHash()
        {
            // Emptying tables drops the stored hash of the list, so the update must rewrite the
            // rows whatever their state.
            Sql("DELETE FROM tables");
            _com.AggiornaTabellaVaccini();
            Assert.Equal(3, Righe());
            Assert.Equal("INFLU4", Oid("047143010"));
            Assert.Equal("MPRV", Oid("038420018"));
            // The stored hash is 32 lowercase hex characters, kept under the vacc041 key.
            Assert.Matches("^[0-9a-f]{32}$", (string)Sql("SELECT chiave1 FROM tables WHERE tableid = 'vacc041' AND tabella = 'tbl_attributi_minsan'"));
        }

        [Fact]
        public void AggiornaTabellaVaccini_RiscriveSoloSeLaListaMmgCambia()
        {
            var percorso = Path.Combine(Dati, "vaccini.json");
            var originale = File.ReadAllText(percorso);
            // Each change is applied to a fresh parse of the original text, so the steps don't
            // pile up.
            void Lista(Action<JObject> modifica)
            {
                var lista = JObject.Parse(originale);
                modifica(lista);
                File.WriteAllText(percorso, lista.ToString());
            }
            try
            {
                // A row removed by hand comes back only when the table is rewritten.
                Sql("DELETE FROM tbl_attributi WHERE codice = '044400012'");
                // Changing ItemInternalId of an mmg association does not bring back the deleted
                // row: the count stays at 2.
                Lista(l => l["mmg"]["associazioni"][0]["ItemInternalId"] = "altro");
                _com.AggiornaTabellaVaccini();
                Assert.Equal(2, Righe());

                // Emptying the mmg associations also leaves 2 rows.
                Lista(l => l["mmg"]["associazioni"] = new JArray());
                _com.AggiornaTabellaVaccini();
                Assert.Equal(2, Righe());

                // Changing CODICE_ASSOCIAZIONE of the first pls association brings the count back
                // to 3 and puts the new code in the oid column, so this change led to a rewrite.
                Lista(l => l["pls"]["associazioni"][0]["CODICE_ASSOCIAZIONE"] = "MPRV2");
                _com.AggiornaTabellaVaccini();
                Assert.Equal(3, Righe());
                Assert.Equal("MPRV2", Oid("038420018"));
            }
            finally
            {
                // Restoring the file and updating again returns the table to the unchanged list
                // for the tests that follow.
                File.WriteAllText(percorso, originale);
                _com.AggiornaTabellaVaccini();
            }
        }

        [Fact]
        public void IsVaccinoInviabile_VeroSeIlProdottoHaUnAssociazione()
        {
            // 047143010 has an association in the table and 099999999 has none.
            Assert.True(_com.IsVaccinoInviabile("047143010"));
            Assert.False(_com.IsVaccinoInviabile("099999999"));
            Thread.Sleep(1000);
        }

        [Fact]
        public void IsVaccinoInviabile_TrovaLAssociazioneTramiteMnVProdotti()
        {
            // The product code has no product-code row; it becomes sendable because mn_v_prodotti
            // gives it a description equal to the value of a farmaco attribute for region 041.
            Sql("DELETE FROM mn_v_prodotti; DELETE FROM tbl_attributi WHERE attributo = 'farmaco'; " +
                "INSERT INTO mn_v_prodotti VALUES ('012345678', 'VACCINO ESAVALENTE'); " +
                "INSERT INTO tbl_attributi (tabella, attributo, codice, regione, valore) VALUES ('tab_vac', 'farmaco', 'ESA6', '041', 'VACCINO ESAVALENTE')");
            Assert.True(_com.IsVaccinoInviabile("012345678"));
            Thread.Sleep(1000);
        }

        [Fact]
        public void InvioVaccinazione_NuovaRegistraIlCorpoMappato()
        {
            // With id_esterno cleared the send counts as new, and the server assigns a fresh
            // IdAssociazione.
            Sql("UPDATE vaccinazioni SET id_esterno = NULL WHERE id = 'VAC002'");
            var id = Invia(Evento(Vac002, Paz003, "047143010", "LD"));
            var registrata = Registrata(Cf003, id);
            // Mapping checked: product 047143010 gives association INFLU4, site LD gives DSX,
            // route PO gives OR, and the inoculator gives the fiscal code in Medico.
            Assert.Equal("INFLU4", registrata.Element("CodiceAssociazione").Value);
            Assert.Equal("DSX", registrata.Element("CodiceSitoInoculazione").Value);
            Assert.Equal("OR", registrata.Element("CodiceViaSomministrazione").Value);
            Assert.Equal("LOTTO-2026-ABC", registrata.Element("CodiceLotto").Value);
            Assert.Equal("2026-12-01T00:00:00", registrata.Element("DataEffettuazione").Value);
            Assert.Equal(Medico, registrata.Element("CodiceFiscaleVaccinatore").Value);
        }

        [Fact]
        public void InvioVaccinazione_ConIdEsternoInviaLaModifica()
        {
            Sql("UPDATE vaccinazioni SET id_esterno = NULL WHERE id = 'VAC001'");
            var id = Invia(Evento(Vac001, Paz001, "047143010", "LD"));
            // Storing the returned id as id_esterno turns the next send into a change to that
            // record, which keeps its id and takes the new site, with RT mapped to QDX.
            Sql("UPDATE vaccinazioni SET id_esterno = @p0 WHERE id = 'VAC001'", id);
            Assert.Equal(id, Invia(Evento(Vac001, Paz001, "047143010", "RT")));
            Assert.Equal("QDX", Registrata(Cf001, id).Element("CodiceSitoInoculazione").Value);
            Assert.Equal("false", Registrata(Cf001, id).Element("ADomicilio").Value);
        }

        [Fact]
        public void InvioVaccinazione_RifiutataDaError()
        {
            Sql("UPDATE vaccinazioni SET id_esterno = NULL WHERE id = 'VAC002'");
            // 099999999 maps to no association, so the server names CodiceAssociazione, the first
            // empty required field after the patient's fiscal code; the send returns that message
            // after an [ERROR] prefix.
            Assert.Equal("[ERROR]Campo obbligatorio mancante: CodiceAssociazione",
                _com.InvioVaccinazione(Evento(Vac002, Paz003, "099999999", "LD"), "medico01", "segreta"));
        }

        [Fact]
        public void CancellaVaccinazione_EliminaLaRegistrata()
        {
            Sql("UPDATE vaccinazioni SET id_esterno = NULL WHERE id = 'VAC002'");
            var evento = Evento(Vac002, Paz003, "047143010", "LD");
            var id = Invia(evento);
            Sql("UPDATE vaccinazioni SET id_esterno = @p0 WHERE id = 'VAC002'", id);
            bool esito = false;
            // Deleting uses the stored id_esterno; one message is shown, the result is true and
            // the record is gone from the server.
            Assert.Equal("EVRALIA: Cancellazione eseguita con successo.", Assert.Single(ConMessaggi(() => esito = _com.CancellaVaccinazione(evento, "medico01", "segreta"))));
            Assert.True(esito);
            Assert.Null(Registrata(Cf003, id));

            // A second deletion with the same id finds nothing on the server and gives false.
            Assert.False(_com.CancellaVaccinazione(evento, "medico01", "segreta"));
        }

        [Fact]
        public void CancellaVaccinazione_MaiInviataEVera()
        {
            Sql("UPDATE vaccinazioni SET id_esterno = NULL WHERE id = 'VAC002'");
            // As a COM client calls it: through the exported interface.
            IEvraliaCom com = _com;
            // With no id_esterno there is nothing on the server to delete, and the result is still
            // true.
            Assert.True(com.CancellaVaccinazione(Evento(Vac002, Paz003, "047143010", "LD"), "medico01", "segreta"));
        }

        [Fact]
        public void CertificatoVaccinale_ElencaLeVaccinazioni_ErroreSeNonCeNe()
        {
            Sql("UPDATE vaccinazioni SET id_esterno = NULL WHERE id = 'VAC001'");
            Invia(Evento(Vac001, Paz001, "038420018", "RG"));
            // The certificate comes back as base64 of UTF-8 text.
            var certificato = Encoding.UTF8.GetString(Convert.FromBase64String(_com.CertificatoVaccinale(Cf001, Medico, "medico01", "segreta")));
            Assert.Contains("Codice fiscale: " + Cf001, certificato);
            // Contains is used because the server keeps every vaccination sent earlier in the run
            // for this fiscal code; each line holds the first 10 characters of the date, the
            // association, the product code and the lot.
            Assert.Contains("2026-12-01 MPRV 038420018 lotto LOTTO-2026-ABC", certificato);

            // With no vaccinations the server answers Success false, and the call throws with the
            // server's message unchanged.
            var errore = Assert.Throws<Exception>(() => _com.CertificatoVaccinale("NSSNSS00A01A952A", Medico, "medico01", "segreta"));
            Assert.Equal("Nessuna vaccinazione registrata per NSSNSS00A01A952A", errore.Message);
        }

        [Fact]
        public void GetVaccineExt_LeggeIlValoreInCache()
        {
            // The vaccino_ext value cached in cart_virtual for the vaccination's id is returned,
            // and an empty string when no row exists for it.
            Sql("DELETE FROM cart_virtual; INSERT INTO cart_virtual VALUES ('vaccino', 'VAC001', 'vaccino_ext', 'EXT-1')");
            Assert.Equal("EXT-1", _com.GetVaccineExt(new Vaccino { Id = "VAC001" }));
            Assert.Equal("", _com.GetVaccineExt(new Vaccino { Id = "VAC002" }));
        }
    }
}
