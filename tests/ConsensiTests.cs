using System.IO;
using System.Linq;
using System.Threading;
using Evralia.FSE;
using Newtonsoft.Json.Linq;
using Xunit;
using static Evralia.Tests.Ambiente;

namespace Evralia.Tests
{
    /// <summary>
    /// Consensi as the host calls it, against the stand-in server and the test database. Demo rows of
    /// stubs/schema.sql: MEDICO01 (stored credentials), adults PAZ001 and PAZ003, minor PAZ002.
    /// </summary>
    [Collection("Ambiente")]
    public class ConsensiTests
    {
        /// <summary>
        /// Payload ids of the demo rows named in the summary; Locale and the SQL checks look rows
        /// up by their plain codes instead, so a test pairs each constant with the plain code of
        /// the same row.
        /// </summary>
        private const string Medico01 = "4D454449434F3031";
        private const string Paz001 = "50415A303031", Cf001 = "BNCLCU80A01A952Y";
        private const string Paz002 = "50415A303032", Cf002 = "BNCGLI15A41A952Z";
        private const string Paz003 = "50415A303033", Cf003 = "VRDNNA95B50A952W";
        private const string Errore401 = "Errore: Errore 401 - Credenziali non valide";

        /// <summary>
        /// The user's fiscal code is fixed, so only the user id, the patient id and the patient's
        /// fiscal code vary between alignment calls.
        /// </summary>
        private static string Allinea(string idUser, string idPaziente, string cfPaziente) =>
            $"<consensi><id_mw_user>{idUser}</id_mw_user><cf_user>RSSMRA70A01A952X</cf_user>" +
            $"<id_mw_patient>{idPaziente}</id_mw_patient><cf_patient>{cfPaziente}</cf_patient></consensi>";

        /// <summary>
        /// valore goes in consult and is the requested C2 state: "1" gives active and "0" gives
        /// rejected, as ImpostaConsenso_CreaC1C2C3PoiLiAggiorna checks; an empty cfTutor sends no
        /// guardian for an adult.
        /// </summary>
        private static string Imposta(string idUser, string idPaziente, string cfPaziente, string cfTutor, string valore) =>
            $"<setconsenso><id_mw_user>{idUser}</id_mw_user><cf_user>RSSMRA70A01A952X</cf_user><id_mw_patient>{idPaziente}</id_mw_patient>" +
            $"<cf_patient>{cfPaziente}</cf_patient><cf_tutor>{cfTutor}</cf_tutor><consult>{valore}</consult></setconsenso>";

        private static JArray ConsensiRemoti(string cf, string corpo = null) =>
            (JArray)Leggi("/rest/consents?patientid=" + System.Uri.EscapeDataString(cf + "^^^&2.16.840.1.113883.2.9.4.3.2&ISO"), corpo)["consents"];

        /// <summary>
        /// The consult flag stored locally for a patient code, or null when no row was ever written
        /// for it.
        /// </summary>
        private static object Locale(string codice) =>
            Sql("SELECT attivata FROM autorizzazioni WHERE tipo = 'BZ-INI_consult' AND codice = @p0", codice);

        [Fact]
        public void AllineaConsensi_ScriveLoStatoC2RemotoTranscodificato()
        {
            var host = new Consensi();
            // A patient the server holds no consents for aligns to an empty string and leaves no
            // local row.
            Assert.Equal("", host.Notification("", Allinea(Medico01, "50415A393939", "NSFRPF29O93Y149G"), ""));
            Assert.Null(Locale("PAZ999"));

            // The result of the set call is ignored; the alignment after it must read back the C2
            // state just stored and copy it into the local row.
            host.Notification("EVRALIA_SET_CONSENSO", Imposta(Medico01, Paz003, Cf003, "", "0"), "");
            Assert.Equal("0", host.Notification("", Allinea(Medico01, Paz003, Cf003), ""));
            Assert.Equal("0", Locale("PAZ003"));

            host.Notification("EVRALIA_SET_CONSENSO", Imposta(Medico01, Paz003, Cf003, "", "1"), "");
            Assert.Equal("1", host.Notification("", Allinea(Medico01, Paz003, Cf003), ""));
            Assert.Equal("1", Locale("PAZ003"));

            // On the same instance, a patient with no consents, then one with consents but no C2.
            Assert.Equal("", host.Notification("", Allinea(Medico01, "50415A393939", "NSFRPF29O93Y149G"), ""));
            Assert.Null(Locale("PAZ999"));
            // Seeds only a C1 consent, so the next alignment finds consents but no C2 and must
            // still give an empty string.
            ConsensiRemoti("NSIHZT08A16V058E", "{\"consents\":[{\"code\":\"C1\",\"action\":\"CREATE\",\"status\":\"active\"}]}");
            Assert.Equal("", host.Notification("", Allinea(Medico01, "50415A393938", "NSIHZT08A16V058E"), ""));
        }

        [Fact]
        public void AllineaConsensi_UtenteSenzaPasswordDaX()
        {
            // The payload's user has no password among the stored credentials, and the alignment
            // gives X.
            Assert.Equal("X", new Consensi().Notification("", Allinea("4D454449434F3039", Paz001, Cf001), ""));
        }

        [Fact]
        public void AllineaConsensi_TokenScadutoVieneRichiesto()
        {
            var host = new Consensi();
            Assert.Equal("", host.Notification("", Allinea(Medico01, "50415A393939", "NSFRPF29O93Y149G"), ""));
            // The second alignment comes after a 3.5 second pause and must give the same empty
            // result; when the issued token lives less than the pause, this needs a new token.
            Thread.Sleep(3500);
            Assert.Equal("", host.Notification("", Allinea(Medico01, "50415A393939", "NSFRPF29O93Y149G"), ""));
        }

        [Fact]
        public void LeggiConsenso_RestituisceIlValoreLocale_XSePayloadErrato()
        {
            // Deleting first lets the insert run again on a database left by earlier runs;
            // attivata '1' is the value the read must return.
            Sql("DELETE FROM autorizzazioni WHERE codice = 'PAZ888'; " +
                "INSERT INTO autorizzazioni (codice, tipo, minorenne, attivata) VALUES ('PAZ888', 'BZ-INI_consult', '0', '1')");
            var host = new Consensi();
            Assert.Equal("1", host.Notification("", "<consenso><id_mw_patient>50415A383838</id_mw_patient><nome_consenso>BZ-INI_consult</nome_consenso></consenso>", ""));
            // Same payload with an id one character shorter: the read gives X instead of the
            // stored value.
            Assert.Equal("X", host.Notification("", "<consenso><id_mw_patient>50415A38383</id_mw_patient><nome_consenso>BZ-INI_consult</nome_consenso></consenso>", ""));
        }

        [Fact]
        public void Informativa_ScaricaIPdfEMemorizzaLId()
        {
            var host = new Consensi();
            // The disclosure event returns an empty string and writes both PDFs under fixed names
            // in Integrazione_FSEINI, byte for byte as the server's data folder holds them.
            Assert.Equal("", host.Notification("EVRALIA_INFORMATIVA", $"<informativa><id_mw_user>{Medico01}</id_mw_user></informativa>", ""));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Dati, "informativa.pdf")), File.ReadAllBytes("Integrazione_FSEINI/FSE - Informativa_consenso.pdf"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Dati, "modulo_consenso.pdf")), File.ReadAllBytes("Integrazione_FSEINI/FSE - Modulo_consenso.pdf"));
            var primo = Sql("SELECT valore FROM user_opzioni WHERE userid = 'MEDICO01' AND opzione = 'fseini_id'");
            Assert.Equal((string)Leggi("/rest/consents-informative/041%5Elast")["DisclosureId"], primo);

            // Appending to the disclosure changes that hash, so the next download must overwrite
            // the file and replace the stored id.
            File.AppendAllText(Path.Combine(Dati, "informativa.pdf"), "% nuova versione\n");
            host.Notification("EVRALIA_INFORMATIVA", $"<informativa><id_mw_user>{Medico01}</id_mw_user></informativa>", "");
            Assert.Equal(File.ReadAllBytes(Path.Combine(Dati, "informativa.pdf")), File.ReadAllBytes("Integrazione_FSEINI/FSE - Informativa_consenso.pdf"));
            Assert.NotEqual(primo, Sql("SELECT valore FROM user_opzioni WHERE userid = 'MEDICO01' AND opzione = 'fseini_id'"));
        }

        [Fact]
        public void ImpostaConsenso_CreaC1C2C3PoiLiAggiorna()
        {
            var host = new Consensi();
            // An adult with no tutor and value "1": no message is shown, and the server ends up
            // with C1, C2 and C3, all created, none with guardians, and C2 active.
            Assert.Empty(ConMessaggi(() => host.Notification("EVRALIA_SET_CONSENSO", Imposta(Medico01, Paz001, Cf001, "", "1"), "")));
            var creati = ConsensiRemoti(Cf001);
            Assert.Equal(new[] { "C1", "C2", "C3" }, creati.Select(c => (string)c["code"]));
            Assert.All(creati, c => Assert.Equal("CREATE", (string)c["action"]));
            Assert.All(creati, c => Assert.Null(c["guardians"]));
            Assert.Equal("active", (string)creati[1]["status"]);

            // Setting "0" for the same patient must update the same three consents by id instead
            // of creating new ones; only C2 follows the value, while C1 and C3 stay active.
            host.Notification("EVRALIA_SET_CONSENSO", Imposta(Medico01, Paz001, Cf001, "", "0"), "");
            var aggiornati = ConsensiRemoti(Cf001);
            Assert.Equal(creati.Select(c => (int)c["id"]), aggiornati.Select(c => (int)c["id"]));
            Assert.All(aggiornati, c => Assert.Equal("UPDATE", (string)c["action"]));
            Assert.Equal(new[] { "active", "rejected", "active" }, aggiornati.Select(c => (string)c["status"]));
        }

        [Theory]
        [InlineData(Paz002, Cf002, "GEN")]
        [InlineData(Paz003, Cf003, "TUT")]
        public void ImpostaConsenso_InviaIlTutoreConIlRuoloPerEta(string idPaziente, string cfPaziente, string ruolo)
        {
            // The minor PAZ002 is expected with role GEN and the adult PAZ003 with TUT; every
            // consent, not only C2, must carry the guardian named by cf_tutor.
            new Consensi().Notification("EVRALIA_SET_CONSENSO", Imposta(Medico01, idPaziente, cfPaziente, Cf001, "1"), "");
            Assert.All(ConsensiRemoti(cfPaziente), c =>
            {
                Assert.Equal(Cf001, (string)c["guardians"][0]["taxcode"]);
                Assert.Equal("Bianchi", (string)c["guardians"][0]["familyname"]);
                Assert.Equal(ruolo, (string)c["guardians"][0]["role"]);
            });
        }

        [Fact]
        public void ImpostaConsenso_MinoreSenzaTutoreMostraCON5()
        {
            var messaggi = ConMessaggi(() => new Consensi().Notification("EVRALIA_SET_CONSENSO", Imposta(Medico01, Paz002, Cf002, "", "1"), ""));
            Assert.StartsWith("Errore consensi: Impossibile registrare il consenso.", Assert.Single(messaggi));
        }

        [Fact]
        public void ImpostaConsenso_CredenzialiErrateMostra401()
        {
            // ON CONFLICT DO NOTHING keeps the insert from failing when the row already exists;
            // the server refuses this user's stored pair with 401, which the expected message
            // requires.
            Sql("INSERT INTO credenziali VALUES ('EVRALIA', 'MEDICO02', 'medico02', 'sbagliata') ON CONFLICT DO NOTHING");
            var messaggi = ConMessaggi(() => new Consensi().Notification("EVRALIA_SET_CONSENSO", Imposta("4D454449434F3032", Paz001, Cf001, "", "1"), ""));
            Assert.Equal(Errore401, Assert.Single(messaggi));
        }
    }
}
