/*
 * Connects a COM caller to a regional vaccination registry's REST service and keeps a local copy
 * of that registry's vaccine list. Entry points take an XML event with hex-encoded ids, load the
 * vaccination, patient and vaccinator through the adapters, map local codes to registry codes and
 * post JSON. Each post carries a JWT and a client certificate from a pfx file. InvioVaccinazione
 * picks insert or modify by whether the vaccination already has an external id.
 * AggiornaTabellaVaccini downloads the vaccine list, hashes a normalized copy and rewrites the
 * tab_vac/minsan rows in tbl_attributi only when the hash changes; GetAssociazioneVaccinale and
 * GetNomeCommerciale then read those rows when a body is built. One JWT object per instance is
 * created on first use and reused, and every method that sends a registry request, except
 * CancellaVaccinazioneCore, first sets process-wide ServicePointManager options.
 */
using MilleBridge.Adapter;
using System;
using Evralia.FSE;
using DAO.Millewin;
using Eu.Dedalus.MilleCommons.Utility;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using RestSharp;
using Beans;
using MilleBridge;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading.Tasks;
using RestSharp.Authenticators;



namespace Evralia.SIAVR
{

	/// <summary>
	/// Registered for COM under the ProgId shown, with no generated class interface, so COM clients
	/// reach the members only through IEvraliaCom.
	/// </summary>
	[ComVisible(true)]
	[ProgId("EvraliaCom")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IEvraliaCom))]
	public class VaccinazioniSIAVR : IEvraliaCom
	{
		/// <summary>
		/// Maps the local inoculation-site code to the registry code; for example "RT" becomes
		/// "QDX". Callers use the indexer, so an unknown site throws KeyNotFoundException and a
		/// missing site (null) throws ArgumentNullException.
		/// </summary>
		public static Dictionary<string, string> SitoDiInoculo = new Dictionary<string, string>
{
	{"LD", "DSX"},
	{"LG", "GSX"},
	{"LT", "QSX"},
	{"RD", "DDX"},
	{"RG", "GDX"},
	{"RT", "QDX"},
	{"ALTRO", "ALTRO"}
};

		/// <summary>
		/// Maps the local administration route to the registry code; for example "PO" becomes "OR"
		/// and "SQ" becomes "SC". Lookups use the indexer, so unknown or missing routes throw, as
		/// with SitoDiInoculo.
		/// </summary>
		public static Dictionary<string, string> ViaDiSomministrazione = new Dictionary<string, string>
	{
		{"ID", "ID"},
	{"IM", "IM"},
	{"PO", "OR"},
	{"SQ", "SC"},
	{"ALTRO", "AL"}
};

		/// <summary>
		/// Parsed once per instance from the DSN connection string and passed to every adapter and
		/// to the provider-factory CreateConnection overload.
		/// </summary>
		private Utility.DBConnectionParams _connectionParams = Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString());
		/// <summary>
		/// Created on the first registry call from that call's username and password, then reused
		/// by every later call on this instance, whatever credentials those later calls pass.
		/// </summary>
		private TokenJwt JWT;
		/// <summary>
		/// Password for the pfx client certificate, read once per instance from region settings;
		/// the default is an empty string.
		/// </summary>
		private string _passwordCertificato = Convert.ToString(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "EVRALIA_VacciniAVR_certificate_password", ""));
		public static string ConvertHexToString(string HexValue)
		{

			string StrValue = "";

			while (HexValue.Length > 0)
			{

				// Each step turns two hex digits into one character code; "3132" gives 0x31 and
				// 0x32, so the result is "12". A null input throws on the Length check.
				StrValue += System.Convert.ToChar(System.Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();

				// Drops the consumed pair. With an odd-length input the last single digit makes
				// Substring(0, 2) throw.
				HexValue = HexValue.Substring(2, HexValue.Length - 2);

			}

			return StrValue;

		}

		private static DbConnection CreateConnection(string _connectionString)
		{
			// The "Npgsql" provider must be registered with DbProviderFactories, or GetFactory
			// throws. The connection is returned open and the caller disposes it.
			DbConnection conn = DbProviderFactories.GetFactory("Npgsql").CreateConnection();
			conn.ConnectionString = _connectionString;
			conn.Open();
			return conn;
		}

		/// <summary>
		/// Static, so one refresh lock is shared by every instance in the process.
		/// </summary>
		private static readonly object Aggiornamento = new object();

		private static string GetSavedMd5(DbConnection conn)
		{
			// Reads the hash stored by UpdateMd5. It returns null when no row exists or when the
			// column is not a string.
			string query = "SELECT chiave1 FROM tables WHERE tableid = 'vacc041' AND tabella = 'tbl_attributi_minsan'";

			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = query;
				using (var reader = cmd.ExecuteReader())
				{
					if (reader.Read())
					{
						return reader["chiave1"] as string;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Contains no await, so it runs to completion on the calling thread; IsVaccinoInviabile
		/// starts it with Task.Run. All errors are caught and logged here and never reach the
		/// caller.
		/// </summary>
		public async void AggiornaTabellaVaccini()
		{
			string url = Convert.ToString(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "EVRALIA_AggiornamentoListaVacciniUrl", ""));
			if (string.IsNullOrEmpty(url))
			{
				// Default endpoint, used only when the region setting is empty.
				url = "https://<environment-id>.environment.api.powerplatform.com:443/powerautomate/automations/direct/workflows/<workflow-id>/triggers/manual/paths/invoke?api-version=1&sp=%2Ftriggers%2Fmanual%2Frun&sv=1.0&sig=<signature>";
			}
			try
			{
				// DownloadJson returns an empty string on failure. JObject.Parse then throws
				// inside NormalizeJson, the catch below logs it, and the table and stored hash
				// stay as they were.
				string jsonData = DownloadJson(url);
				// The hash covers the JSON with every ItemInternalId removed, so a download that
				// differs only in those fields counts as unchanged.
				string newMd5 = ComputeMd5(NormalizeJson(jsonData));

				// One refresh at a time: a concurrent one waits, then finds the new hash.
				lock (Aggiornamento)
				using (DbConnection conn = CreateConnection(_connectionParams.ConnectionString()))
				{

					// Returns false for an empty or missing Mmg list, so a download with no
					// associations keeps the old rows instead of wiping them.
					if (ShouldUpdateData(conn, newMd5, jsonData))
					{
						// These steps run as separate commands on one connection, and the hash is
						// written last. If the insert fails, the old hash (or none) stays, so the
						// next run sees a difference and rebuilds the rows.
						DeleteOldData(conn);
						InsertNewData(conn, jsonData);
						UpdateMd5(conn, newMd5);
					}
					else
					{
						Console.WriteLine("Nessuna modifica rilevata, aggiornamento non necessario.");

					}
				}
			}
			catch (Exception ex)
			{
				// Only the message is logged; the exception is not rethrown.
				ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "EVRALIA", "AggiornaTabellaVaccini", ".xml");
			}
		}
		private static string DownloadJson(string url)
		{
			// The URL is logged as the request and the raw body as the response, under the same
			// log name that AggiornaTabellaVaccini uses for its errors.
			ManagerProxy.getInstance().DebugLogManager.LogRequest(url, "EVRALIA", "AggiornaTabellaVaccini", ".xml");
			try
			{
				using (var httpClient = new WebClient())
				{
					string json = httpClient.DownloadString(url);
					ManagerProxy.getInstance().DebugLogManager.LogResponse(json, "EVRALIA", "AggiornaTabellaVaccini", ".xml");
					return json;
				}
			}
			catch (Exception ex)
			{
				ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "EVRALIA", "AggiornaTabellaVaccini", ".xml");
				// Failures come back as an empty string rather than an exception, and the caller's
				// parse step turns that into a logged error.
				return string.Empty;            
            }
        }

		private static DbConnection CreateConnection()
		{
			// Returns a new connection built from a fixed connection string. Unlike the other
			// overloads, it does not open it.
			return new Npgsql.NpgsqlConnection("Host=localhost;Username=your_user;Password=your_password;Database=your_db");
		}

		private static bool ShouldUpdateData(DbConnection conn, string newMd5, string jsonData)
		{

			// The JSON is deserialized here and again in InsertNewData; this copy is used only for
			// the emptiness check.
			var data = JsonConvert.DeserializeObject<Root>(jsonData);

			// The first clause catches a null Mmg or list. The lifted comparison on Count is false
			// for null, so only the explicit null test rejects it.
			if (data.Mmg?.Associazioni == null || data.Mmg?.Associazioni?.Count <= 0)
			{
				return false;
			}

			string query = "SELECT chiave1 FROM tables WHERE tableid = 'vacc041' AND tabella = 'tbl_attributi_minsan'";

			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = query;
				using (var reader = cmd.ExecuteReader())
				{
					if (reader.Read())
					{
						// The comparison ignores case, so a stored "AB12..." matches a new
						// "ab12..." and no update follows.
						return !reader.GetString(0).Equals(newMd5, StringComparison.OrdinalIgnoreCase);
					}
				}
			}
			// With no stored hash yet, such as on the first run, the rows are always rebuilt.
			return true;
		}

		private static void DeleteOldData(DbConnection conn)
		{
			// Removes every row that InsertNewData writes, from both the Mmg and Pls lists, since
			// both share this tabella/attributo/regione.
			string query = "DELETE FROM tbl_attributi WHERE tabella = 'tab_vac' AND attributo = 'minsan' AND regione = '041'";

			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = query;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Rows from both the Mmg and Pls lists go into the same table under the same
		/// tabella/attributo/regione. The commercial-name code fills both codice and valore, and
		/// the association code goes into oid, which GetAssociazioneVaccinale later reads back. A
		/// missing Pls list adds no rows.
		/// </summary>
		private static void InsertNewData(DbConnection conn, string jsonData)
		{
			var data = JsonConvert.DeserializeObject<Root>(jsonData);

			// Inserisci gli Associazioni
			foreach (var assoc in data.Mmg.Associazioni)
			{
				// ShouldUpdateData has already rejected a null Mmg list before this runs, so no
				// null check is needed on this loop.
				InsertRow(conn, "tab_vac", "minsan", assoc.CodiceNomeCommerciale, "041", assoc.CodiceNomeCommerciale, assoc.DescrizioneNomeCommerciale, assoc.CodiceAssociazione);
			}

			// Inserisci i PLS
			foreach (var pls in data.Pls?.Associazioni ?? new List<Associazione>())
			{
				InsertRow(conn, "tab_vac", "minsan", pls.CodiceNomeCommerciale, "041", pls.CodiceNomeCommerciale, pls.DescrizioneNomeCommerciale, pls.CodiceAssociazione);
			}
		}

		/// <summary>
		/// Each row is inserted on its own. A failed row throws, so the hash is not stored and the
		/// next run tries again.
		/// </summary>
		private static void InsertRow(DbConnection conn, string tabella, string attributo, string codice, string regione, string valore, string descrizione, string oid)
		{
			string query = @"
            INSERT INTO tbl_attributi (tabella, attributo, codice, regione, valore, descrizione, oid, data_upd, time_last) 
            VALUES (@tabella, @attributo, @codice, @regione, @valore, @descrizione, @oid, NOW(), NOW())";

			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = query;
				// Null argument values reach the database as NULL through CreateParameter.
				cmd.Parameters.AddRange(new[]
				{
			CreateParameter(cmd, "tabella", tabella),
			CreateParameter(cmd, "attributo", attributo),
			CreateParameter(cmd, "codice", codice),
			CreateParameter(cmd, "regione", regione),
			CreateParameter(cmd, "valore", valore),
			CreateParameter(cmd, "descrizione", descrizione),
			CreateParameter(cmd, "oid", oid)
		});
				cmd.ExecuteNonQuery();
			}

		}

		private static void UpdateMd5(DbConnection conn, string newMd5)
		{
			// Works as an upsert in two statements. On the first run the UPDATE matches no row and
			// the INSERT adds it; after that the UPDATE changes the row and the INSERT's NOT
			// EXISTS filter skips it. Both statements read the one @chiave1 parameter.
			string query = @"
            UPDATE tables SET chiave1 = @chiave1 
            WHERE tableid = 'vacc041' AND tabella = 'tbl_attributi_minsan';
            INSERT INTO tables (tableid, tabella, chiave1) 
            SELECT 'vacc041', 'tbl_attributi_minsan', @chiave1
            WHERE NOT EXISTS (SELECT 1 FROM tables WHERE tableid = 'vacc041' AND tabella = 'tbl_attributi_minsan')";

			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = query;
				cmd.Parameters.Add(CreateParameter(cmd, "chiave1", newMd5));
				cmd.ExecuteNonQuery();
			}
		}

		private static DbParameter CreateParameter(DbCommand cmd, string name, object value)
		{
			var param = cmd.CreateParameter();
			param.ParameterName = name;
			// A null C# value becomes DBNull.Value, so the column gets SQL NULL. The provider
			// infers the type from the value.
			param.Value = value ?? DBNull.Value;
			return param;
		}

		private static string NormalizeJson(string json)
		{
			// The top level must be a JSON object, or Parse throws; an array or empty text ends
			// the refresh through the caller's catch.
			var jsonObject = Newtonsoft.Json.Linq.JObject.Parse(json);
			RemoveFields(jsonObject, "ItemInternalId");
			// Properties keep their order when written back without indentation, so the same
			// content in a different order hashes differently.
			return JsonConvert.SerializeObject(jsonObject, Newtonsoft.Json.Formatting.None);
		}

		private static void RemoveFields(Newtonsoft.Json.Linq.JToken token, string fieldName)
		{
			// The field is removed before the children are visited, so the removed value is never
			// walked. Scalar tokens are left as they are.
			if (token is Newtonsoft.Json.Linq.JObject obj)
			{
				obj.Remove(fieldName);
				foreach (var prop in obj.Properties())
				{
					RemoveFields(prop.Value, fieldName);
				}
			}
			else if (token is Newtonsoft.Json.Linq.JArray arr)
			{
				foreach (var item in arr)
				{
					RemoveFields(item, fieldName);
				}
			}
		}

		private static string ComputeMd5(string input)
		{
			using (var md5 = MD5.Create())
			{
				byte[] inputBytes = Encoding.UTF8.GetBytes(input);
				byte[] hashBytes = md5.ComputeHash(inputBytes);
				// BitConverter gives text like "0A-1B-..."; removing the dashes and lowercasing
				// yields 32 lowercase hex characters, such as "0a1b...".
				return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
			}
		}
		public String InvioVaccinazione(string xml, string username, string password)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(xml);
			// Uses ?. here, so a missing node passes null to ConvertHexToString, which then
			// throws.
			string idPrescrizioneMw = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/id_prescrizione_mw")?.InnerText);
			string idPaziente = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/Elenco_pazienti/PAZIENTE/@id_paziente_mw")?.InnerText);
			var vaccino = new VaccinoAdapter(_connectionParams).GetVaccinoByID(idPrescrizioneMw, idPaziente);
			// An empty external id means the registry has never received this vaccination, so it
			// is inserted; otherwise the existing record is modified.
			if (string.IsNullOrEmpty(vaccino.IdEsterno))
			{
				return NuovaVaccinazione(xml, username, password);
			}
			else
			{
				return ModificaVaccinazione(xml, username, password);
			}
		}
		private String NuovaVaccinazione(string xml, string username, string password)
		{

			// These are static, process-wide settings that affect every later connection in the
			// process. The callback accepts a server certificate only when there are no policy
			// errors.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
			ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
			try
			{

				string base_url = Convert.ToString(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "EVRALIA_VacciniAVR", ""));
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(xml);
				string condizione_sanitaria = string.Empty;
				string rischio = string.Empty;
				// Required nodes are read without ?., so a missing one throws, gets logged by the
				// catch below and is rethrown. Nodes read with ?. may be null.
				var idPrescrizioneMw = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/id_prescrizione_mw").InnerText);
				var id_paziente_mw = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/Elenco_pazienti/PAZIENTE/@id_paziente_mw").InnerText);
				var idInoculatoreMw = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/id_inoculatore_mw").InnerText;
				var pregresso_covid = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/pregresso_covid")?.InnerText;
				var data_tampone_covid = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/data_tampone_covid")?.InnerText;
				var lotto = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/lotto").InnerText;
				var scadenza = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/data_scadenza_lotto").InnerText;
				var luogo_esecuzione = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/luogo_esecuzione").InnerText;
				var comune_erogazione = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/comune_erogazione").InnerText;
				var sito = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/sito")?.InnerText;
				var via = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/via")?.InnerText;
				var cod_min = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_minsan").InnerText;
				var gravidanza = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/gravidanza")?.InnerText;
				var fornito_dalla_asl = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/fornito_da_asl")?.InnerText;


				if (xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_sani_reg")?.InnerText != null)
				{
					// Removes every "P", not just a prefix; "P12" becomes "12". A missing node
					// leaves the empty string set above.
					condizione_sanitaria = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_sani_reg")?.InnerText.Replace("P", "");
				}
				if (xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_cond_reg")?.InnerText != null)
				{

					// Removes every "C" in the same way; "C3" becomes "3".
					rischio = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_cond_reg")?.InnerText.Replace("C", "");
				}

				string dataPrimoTamponePositivo = null;

				var vaccino = new VaccinoAdapter(_connectionParams).GetVaccinoByID(idPrescrizioneMw, id_paziente_mw);
				var paziente = new PazienteAdapter(_connectionParams).GetPatientFromId(vaccino.IdPazienteMw.IdStr);
				var vaccinatore = new UserAdapter(_connectionParams).GetUserFromId(new IdMwUser(idInoculatoreMw).IdStr);
				// A failed parse is ignored and leaves DateTime.MinValue, which is then sent
				// formatted. A value in yyyy/MM/dd form becomes that day at midnight in
				// yyyy-MM-dd'T'HH:mm:ss.
				DateTime.TryParseExact(xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/data_esecuzione").InnerText, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime data_esecuzione);
				DateTime.TryParseExact(scadenza, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime scadenzaModello);

				if (pregresso_covid == "1")
				{

					// This date is parsed with dashes, unlike the slash format of the other dates.
					// It is sent only when pregresso_covid is "1"; otherwise the field stays null.
					DateTime.TryParseExact(data_tampone_covid, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dataTampone);
					dataPrimoTamponePositivo = dataTampone.ToString("yyyy-MM-dd'T'HH:mm:ss");

				}

				// A non-empty nation setting replaces the vaccinator's fiscal code for every call.
				var codiceFiscaleVaccinatore = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "EVRALIA_vaccinatore_test") as string;

				if (string.IsNullOrEmpty(codiceFiscaleVaccinatore))
					codiceFiscaleVaccinatore = vaccinatore.CodiceFiscale;

				var codiceFiscaleUnitaErogatrice = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "EVRALIA_unita_erogatrice_test") as string;


				// Without the setting, the dispensing unit also takes the vaccinator's fiscal
				// code.
				if (string.IsNullOrEmpty(codiceFiscaleUnitaErogatrice))
					codiceFiscaleUnitaErogatrice = vaccinatore.CodiceFiscale;

				if (!string.IsNullOrEmpty(lotto) && lotto.Length > 14)
				{
					// Only a lot longer than 14 characters is cut to its first 14 and then
					// trimmed; a shorter lot is sent untouched, spaces included.
					lotto = lotto?.Substring(0, 14).Trim();
				}

				// The association comes from the list stored by the refresh, or an empty string if
				// none is found. The commercial name falls back to the product code itself.
				var associazioneVaccinale = GetAssociazioneVaccinale(cod_min);
				var nomeCommerciale = GetNomeCommerciale(cod_min);
				// ADomicilio and Gravidanza are sent as the strings "True" or "False".
				// TipoPagamento is "01" only when fornito_da_asl is "1" and "03" otherwise,
				// including when the node is missing.
				var body = new VaccinazioneInserimento
				{
					ADomicilio = (luogo_esecuzione == "2").ToString(),
					CodiceAic = cod_min,
					CodiceAssociazione = associazioneVaccinale,
					CodiceCondizioneRischio = rischio,
					CodiceCondizioneSanitaria = condizione_sanitaria,
					CodiceFiscalePaziente = paziente.CodiceFiscale,
					CodiceFiscaleVaccinatore = codiceFiscaleVaccinatore,
					CodiceIstatComuneEffettuazione = comune_erogazione,
					CodiceLotto = lotto,
					CodiceNomeCommerciale = nomeCommerciale,
					CodiceSitoInoculazione = SitoDiInoculo[sito],
					CodiceStruttura = "041201",
					CodiceUnitaErogatrice = codiceFiscaleUnitaErogatrice,
					CodiceUsl = "041201",
					CodiceViaSomministrazione = ViaDiSomministrazione[via],
					CognomeVaccinatore = vaccinatore.Cognome,

					DataEffettuazione = data_esecuzione.ToString("yyyy-MM-dd'T'HH:mm:ss"),
					DataPrimoTamponePositivoCovid = dataPrimoTamponePositivo,
					DataScadenzaLotto = scadenzaModello.ToString("yyyy-MM-dd'T'HH:mm:ss"),
					Gravidanza = (gravidanza == "1").ToString(),
					InfezionePregressaCovid = pregresso_covid,
					NomeVaccinatore = vaccinatore.Nome,
					TipoErogatore = "3",
					TipoPagamento = fornito_dalla_asl == "1" ? "01" : "03",
					Importo = "0"


				};
				// The same default base address is used by every registry call in this class when
				// the setting is empty.
				var url = string.IsNullOrEmpty(base_url) ? "https://api-vaccinazioni.example/" : base_url;

				if (JWT == null)
				{
					JWT = new TokenJwt(username, password);
				}

				var jwt = JWT.Get();

				// The relative path is resolved against the process's current directory. A new
				// certificate, handler and client are built for each call.
				var cert = new X509Certificate2("cert\\BZ\\mdb-siavr_2024.pfx", _passwordCertificato);
				var handler = new WebRequestHandler();
				handler.ClientCertificates.Add(cert);

				var client = new RestClient(
					new HttpClient(handler)
					{
						BaseAddress = new Uri(url)
					},
					new RestClientOptions
					{
						Authenticator = new JwtAuthenticator(jwt),
						ThrowOnAnyError = true
					});

				var request = new RestRequest
				{
					Resource = "/rest/inseriscivaccinazione",
					Method = Method.Post
				};
				request.AddJsonBody(body);

				var logBody = JsonConvert.SerializeObject(body, Newtonsoft.Json.Formatting.None);
				ManagerProxy.getInstance().DebugLogManager.LogRequest(logBody, "EVRALIA", "Vaccinazione_ADD", ".xml");



				var response = client.Execute(request).Content;
				ManagerProxy.getInstance().DebugLogManager.LogResponse(response, "EVRALIA", "Vaccinazione_ADD", ".xml");

				// A plain substring check: any body containing "Success", even as a property name,
				// is parsed. Anything else is treated as a server error and thrown.
				if (response.Contains("Success"))
				{
					var verificaJson = JsonConvert.DeserializeObject<VaccinazioneResponse>(response, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
					if (verificaJson.Success)
					{
						TopMostMessageBox.Show("Vaccino inviato con successo.", "EVRALIA", MessageBoxButtons.OK, MessageBoxIcon.Information);

						// Returns the id the registry assigned, not one built locally.
						return verificaJson.IdAssociazione;
					}
					else
					{
						// A service-level failure returns "[ERROR]" plus the message instead of
						// throwing.
						return "[ERROR]" + verificaJson.Message;
					}
				}
				else
				{
					throw new Exception("Errore server!");
				}

			}
			catch (Exception ex)
			{
				ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "EVRALIA", "Vaccinazione_ADD", ".xml");
				// Rethrows with the original stack trace after logging only the message.
				throw;
			}

		}
		/// <summary>
		/// Sends the fields a modification allows, keyed by the stored external id. Here ADomicilio
		/// is a bool that is true when luogo_esecuzione is "2", as on insert. On success it returns
		/// the same external id it sent.
		/// </summary>
		private String ModificaVaccinazione(string xml, string username, string password)
		{
			// Allows TLS 1.2 only, while insert also allows 1.3. Because the setting is
			// process-wide, whichever method ran last decides it.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, cert, chain, error) => error == SslPolicyErrors.None);

			try
			{


				string base_url = Convert.ToString(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "EVRALIA_VacciniAVR", ""));
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(xml);
				string condizione_sanitaria = string.Empty;
				string rischio = string.Empty;
				var idPrescrizioneMw = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/id_prescrizione_mw").InnerText);
				var id_paziente_mw = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/Elenco_pazienti/PAZIENTE/@id_paziente_mw").InnerText);
				var idInoculatoreMw = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/id_inoculatore_mw").InnerText;
				var pregresso_covid = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/pregresso_covid")?.InnerText;
				var data_tampone_covid = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/data_tampone_covid")?.InnerText;
				var lotto = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/lotto").InnerText;
				var scadenza = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/data_scadenza_lotto").InnerText;
				var luogo_esecuzione = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/luogo_esecuzione").InnerText;
				var comune_erogazione = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/comune_erogazione").InnerText;
				var sito = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/sito")?.InnerText;
				var via = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/via")?.InnerText;
				var cod_min = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_minsan").InnerText;
				var gravidanza = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/gravidanza")?.InnerText;
				var fornito_dalla_asl = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/fornito_da_asl")?.InnerText;


				if (xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_sani_reg")?.InnerText != null)
				{
					condizione_sanitaria = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_sani_reg")?.InnerText.Replace("P", "");
				}
				if (xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_cond_reg")?.InnerText != null)
				{

					rischio = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_cond_reg")?.InnerText.Replace("C", "");
				}

				string dataPrimoTamponePositivo = null;

				var vaccino = new VaccinoAdapter(_connectionParams).GetVaccinoByID(idPrescrizioneMw, id_paziente_mw);
				var paziente = new PazienteAdapter(_connectionParams).GetPatientFromId(vaccino.IdPazienteMw.IdStr);
				var vaccinatore = new UserAdapter(_connectionParams).GetUserFromId(new IdMwUser(idInoculatoreMw).IdStr);
				DateTime.TryParseExact(xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/data_esecuzione").InnerText, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime data_esecuzione);
				DateTime.TryParseExact(scadenza, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime scadenzaModello);

				if (pregresso_covid == "1")
				{

					DateTime.TryParseExact(data_tampone_covid, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dataTampone);
					dataPrimoTamponePositivo = dataTampone.ToString("yyyy-MM-dd'T'HH:mm:ss");

				}

				var codiceFiscaleVaccinatore = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "EVRALIA_vaccinatore_test") as string;

				if (string.IsNullOrEmpty(codiceFiscaleVaccinatore))
					codiceFiscaleVaccinatore = vaccinatore.CodiceFiscale;

				var codiceFiscaleUnitaErogatrice = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "EVRALIA_unita_erogatrice_test") as string;


				if (string.IsNullOrEmpty(codiceFiscaleUnitaErogatrice))
					codiceFiscaleUnitaErogatrice = vaccinatore.CodiceFiscale;

				if (!string.IsNullOrEmpty(lotto) && lotto.Length > 14)
				{
					lotto = lotto?.Substring(0, 14).Trim();
				}

				var associazioneVaccinale = GetAssociazioneVaccinale(cod_min);
				var nomeCommerciale = GetNomeCommerciale(cod_min);
				var body = new VaccinazioneModifica
				{
					IdAssociazione = vaccino.IdEsterno,
					ADomicilio = luogo_esecuzione == "2",
					CodiceCondizioneRischio = rischio,
					CodiceCondizioneSanitaria = condizione_sanitaria,
					CodiceFiscalePaziente = paziente.CodiceFiscale,
					CodiceLotto = lotto,
					CodiceNomeCommerciale = nomeCommerciale,
					CodiceSitoInoculazione = SitoDiInoculo[sito],
					CodiceUnitaErogatrice = codiceFiscaleUnitaErogatrice,
					CodiceViaSomministrazione = ViaDiSomministrazione[via],
					DataPrimoTamponePositivoCovid = dataPrimoTamponePositivo,
					DataScadenzaLotto = scadenzaModello.ToString("yyyy-MM-dd'T'HH:mm:ss"),
					Gravidanza = gravidanza == "1",
					InfezionePregressaCovid = pregresso_covid,

				};
				var url = string.IsNullOrEmpty(base_url) ? "https://api-vaccinazioni.example/" : base_url;

				if (JWT == null)
				{
					JWT = new TokenJwt(username, password);
				}

				var jwt = JWT.Get();

				var cert = new X509Certificate2("cert\\BZ\\mdb-siavr_2024.pfx", _passwordCertificato);
				var handler = new WebRequestHandler();
				handler.ClientCertificates.Add(cert);

				// Without ThrowOnAnyError, HTTP failures come back as a response whose content is
				// checked below.
				var client = new RestClient(
					new HttpClient(handler)
					{
						BaseAddress = new Uri(url)
					},
					new RestClientOptions
					{
						Authenticator = new JwtAuthenticator(jwt),
					});

				var request = new RestRequest
				{
					Resource = "/rest/modificavaccinazione",
					Method = Method.Post
				};
				request.AddJsonBody(body);

				var response = client.Execute(request);
				string contentResponse = response?.Content;

				// Logs request and response in full before the result is checked, so failed calls
				// are recorded too.
				LogFull(request, response, "Vaccinazione_MOD", client);

				if (contentResponse.Contains("Success"))
				{
					var verificaJson = JsonConvert.DeserializeObject<VaccinazioneResponse>(contentResponse, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
					if (verificaJson.Success)
					{
						TopMostMessageBox.Show("Vaccino inviato con successo.", "EVRALIA", MessageBoxButtons.OK, MessageBoxIcon.Information);

						return body.IdAssociazione;
					}
					else
					{
						return "[ERROR]" + verificaJson.Message;
					}
				}
				else
				{
					// The raw response content becomes the exception message.
					throw new Exception(contentResponse);
				}

			}
			catch (Exception ex)
			{
				ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "EVRALIA", "Vaccinazione_MOD", ".xml");
				throw;
			}

		}

		private void LogFull(RestRequest request, RestResponse response, string serviceName, RestClient client)
		{
			try
			{
				// Any parameter named Authorization, in any letter case, is logged as "***" rather
				// than its value.
				var requestToLog = new
				{
					resource = request.Resource,
					// Parameters are custom anonymous objects in order to have the parameter type as a nice string
					// otherwise it will just show the enum value
					parameters = request.Parameters.Select(parameter => new
					{
						name = parameter.Name,
						value = string.Equals(parameter.Name, "Authorization", StringComparison.OrdinalIgnoreCase) ? (object)"***" : parameter.Value,
						type = parameter.Type.ToString()
					}),
					// ToString() here to have the method as a nice string otherwise it will just show the enum value
					method = request.Method.ToString(),
					// This will generate the actual Uri used in the request
					uri = client.BuildUri(request),
				};

				string requestString = JsonConvert.SerializeObject(requestToLog);
				ManagerProxy.getInstance().DebugLogManager.LogRequest(requestString, "EVRALIA", serviceName, ".xml");

				var responseToLog = new
				{
					statusCode = response?.StatusCode,
					content = response?.Content,
					headers = response?.Headers,
					// The Uri that actually responded (could be different from the requestUri if a redirection occurred)
					responseUri = response?.ResponseUri,
					errorMessage = response?.ErrorMessage,
				};

				string responseString = JsonConvert.SerializeObject(responseToLog);
				ManagerProxy.getInstance().DebugLogManager.LogResponse(responseString, "EVRALIA", serviceName, ".xml");

			}
			catch (Exception e)
			{
			}
		}

		public bool CancellaVaccinazione(string xml, string username, string password)
		{
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, cert, chain, error) => error == SslPolicyErrors.None);

			try
			{

				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(xml);
				var idPrescrizioneMw = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/id_prescrizione_mw").InnerText);
				var id_paziente_mw = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/Elenco_pazienti/PAZIENTE/@id_paziente_mw").InnerText);
				var vaccino = new VaccinoAdapter(_connectionParams).GetVaccinoByID(idPrescrizioneMw, id_paziente_mw);
				var paziente = new PazienteAdapter(_connectionParams).GetPatientFromId(vaccino.IdPazienteMw.IdStr);
				// The dispensing unit falls back to the responsible doctor's fiscal code, not the
				// vaccinator's as on insert and modify.
				var medicoResponsabile = new UserAdapter(_connectionParams).GetUserFromId(vaccino.IdMedicoResponsabile.IdStr);

				string idEsterno = null;
				string cfPaziente = null;

				// A vaccination that was never sent needs no registry call and counts as
				// cancelled.
				if (string.IsNullOrEmpty(vaccino.IdEsterno))
				{

					return true;
				}
				else
				{
					cfPaziente = paziente.CodiceFiscale;
					idEsterno = vaccino.IdEsterno;
				}

				var unitaErogatrice = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "EVRALIA_unita_erogatrice_test") as string;


				if (string.IsNullOrEmpty(unitaErogatrice))
					unitaErogatrice = medicoResponsabile.CodiceFiscale;

				return CancellaVaccinazioneCore(username, password, idEsterno, cfPaziente, unitaErogatrice);
			}
			catch (Exception ex)
			{
				ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "EVRALIA", "Vaccinazione_DEL", ".xml");
				throw;
			}

		}
		/// <summary>
		/// Public and callable directly with the three identifiers. It does not set
		/// ServicePointManager itself, so it uses whatever settings are in effect, and it logs
		/// exceptions only when called through CancellaVaccinazione. It returns true on success and
		/// false when the registry reports failure, and throws the raw content otherwise.
		/// </summary>
		public bool CancellaVaccinazioneCore(string username, string password, string idEsterno, string cfPaziente, string unitaErogatrice)
		{

			var body = new VaccinazioneElimina
			{ IdAssociazione = idEsterno, CodiceFiscalePaziente = cfPaziente, CodiceUnitaErogatrice = unitaErogatrice };
			string base_url = Convert.ToString(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "EVRALIA_VacciniAVR", ""));

			var url = string.IsNullOrEmpty(base_url) ? "https://api-vaccinazioni.example/" : base_url;

			if (JWT == null)
			{
				JWT = new TokenJwt(username, password);
			}

			var jwt = JWT.Get();

			var cert = new X509Certificate2("cert\\BZ\\mdb-siavr_2024.pfx", _passwordCertificato);
			var handler = new WebRequestHandler();
			handler.ClientCertificates.Add(cert);

			var client = new RestClient(
				new HttpClient(handler)
				{
					BaseAddress = new Uri(url)
				},
				new RestClientOptions
				{
					Authenticator = new JwtAuthenticator(jwt),
				});


			var request = new RestRequest
			{
				Resource = "/rest/eliminavaccinazione",
				Method = Method.Post
			};
			request.AddJsonBody(body);

			ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(body, Newtonsoft.Json.Formatting.None), "EVRALIA", "Vaccinazione_DEL", ".xml");
			var response = client.Execute(request).Content;
			ManagerProxy.getInstance().DebugLogManager.LogResponse(response, "EVRALIA", "Vaccinazione_DEL", ".xml");

			if (response.Contains("Success"))
			{
				var verificaJson = JsonConvert.DeserializeObject<VaccinazioneResponse>(response, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
				if (verificaJson.Success)
				{
					TopMostMessageBox.Show("Cancellazione eseguita con successo.", "EVRALIA", MessageBoxButtons.OK, MessageBoxIcon.Information);


					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				throw new Exception(response);
			}

		}

		public string CertificatoVaccinale(string cfPaziente, string cfMedico, string username, string password)
		{
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, cert, chain, error) => error == SslPolicyErrors.None);

			try
			{

				string base_url = Convert.ToString(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "EVRALIA_VacciniAVR", ""));

				var url = string.IsNullOrEmpty(base_url) ? "https://api-vaccinazioni.example/" : base_url;

				if (JWT == null)
				{
					JWT = new TokenJwt(username, password);
				}

				var jwt = JWT.Get();

				var cert = new X509Certificate2("cert\\BZ\\mdb-siavr_2024.pfx", _passwordCertificato);
				var handler = new WebRequestHandler();
				handler.ClientCertificates.Add(cert);

				var client = new RestClient(
					new HttpClient(handler)
					{
						BaseAddress = new Uri(url)
					},
					new RestClientOptions
					{
						Authenticator = new JwtAuthenticator(jwt),
					});

				// The same nation setting used as the dispensing unit elsewhere overrides the
				// doctor's fiscal code here; without it, cfMedico is sent.
				var codiceMedicoTest = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "EVRALIA_unita_erogatrice_test") as string;

				if (string.IsNullOrEmpty(codiceMedicoTest))
					codiceMedicoTest = cfMedico;
				var request = new RestRequest
				{
					Resource = "/rest/getcertificatovaccinale",
					Method = Method.Get
				};
				// Both values go in the query string, URL-encoded.
				request.AddParameter("CodiceFiscale", cfPaziente, ParameterType.QueryString, encode: true);
				request.AddParameter("UnitaErogatrice", codiceMedicoTest, ParameterType.QueryString, encode: true);
				var response = client.Execute(request).Content;
				ManagerProxy.getInstance().DebugLogManager.LogResponse(response, "EVRALIA", "CertificatoVaccinale", ".xml");

				if (response.Contains("Success"))
				{
					var verificaJson = JsonConvert.DeserializeObject<VaccinazioneResponse>(response, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
					if (verificaJson.Success)
					{
						// Returns the certificate field as the registry sent it.
						return verificaJson.CertificatoVaccinale64;
					}
					else
					{
						throw new Exception(verificaJson.Message);
					}

				}
			}
			catch (Exception ex)
			{
				ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "EVRALIA", "CertificatoVaccinale", ".xml");
				throw;
			}

			// Reached when the body lacks "Success": the method returns null without throwing.
			return null;


		}
		public String RecuperoDatiVaccinali(string cfPaziente, string cfMedico, string username, string password)
		{
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, cert, chain, error) => error == SslPolicyErrors.None);

			try
			{

				string base_url = Convert.ToString(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "EVRALIA_VacciniAVR", ""));

				var url = string.IsNullOrEmpty(base_url) ? "https://api-vaccinazioni.example/" : base_url;

				if (JWT == null)
				{
					JWT = new TokenJwt(username, password);
				}

				var jwt = JWT.Get();
				var cert = new X509Certificate2("cert\\BZ\\mdb-siavr_2024.pfx", _passwordCertificato);
				var handler = new WebRequestHandler();
				handler.ClientCertificates.Add(cert);

				var client = new RestClient(
					new HttpClient(handler)
					{
						BaseAddress = new Uri(url)
					},
					new RestClientOptions
					{
						Authenticator = new JwtAuthenticator(jwt),
					});
			
				var codiceMedicoTest = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "EVRALIA_unita_erogatrice_test") as string;

				if (string.IsNullOrEmpty(codiceMedicoTest))
					codiceMedicoTest = cfMedico;

				var request = new RestRequest
				{
					Resource = "/rest/getdativaccinali",
					Method = Method.Get
				};
				request.AddParameter("CodiceFiscale", cfPaziente, ParameterType.QueryString, encode: true);
				request.AddParameter("UnitaErogatrice", codiceMedicoTest, ParameterType.QueryString, encode: true);

				var response = client.Execute(request).Content;
				ManagerProxy.getInstance().DebugLogManager.LogResponse(response, "EVRALIA", "GetDatiVaccinali", ".xml");

				if (response.Contains("Success"))
				{
					// The JSON reply is mapped onto DatiVaccinaliExport and then written back out
					// as XML for the COM caller.
					var verificaJson = JsonConvert.DeserializeObject<DatiVaccinaliExport>(response, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
					if (verificaJson.Success)
					{
						string outputXml = "";
						XmlSerializer serializer = new XmlSerializer(typeof(DatiVaccinaliExport));
						using (StringWriter writer = new StringWriter())
						{
							// A StringWriter's encoding is UTF-16, so the XML declaration says
							// utf-16.
							using (XmlWriter xmlWriter = XmlWriter.Create(writer))
							{
								serializer.Serialize(xmlWriter, verificaJson);
								outputXml = writer.ToString();
							}
						}
						return outputXml;
					}
					else
					{
						throw new Exception(verificaJson.Message);
					}

				}
			}
			catch (Exception ex)
			{
				ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "EVRALIA", "GetDatiVaccinali", ".xml");
				throw;
			}
			// Returns null when the body lacks "Success", as in CertificatoVaccinale.
			return null;
		}
		/// <summary>
		/// Reads the cached external value for a vaccination from cart_virtual, keyed by the
		/// vaccination's Id as a string. It returns the first matching row, or an empty string when
		/// there is none.
		/// </summary>
		public string GetVaccineExt(Beans.Vaccino vac)
		{
			//CACHE
			using (MilleDbStorage storageCache = new MilleDbStorage(_connectionParams))
			{
				DbProviderFactory _providerFactory = storageCache.ProviderFactory;
				using (DbConnection cnn = CreateConnection(_providerFactory, _connectionParams))
				{
					using (DbCommand cmd = cnn.CreateCommand())
					{
						//recupero i dati dalla cache.
						cmd.CommandText = "select valore from cart_virtual where item_id='vaccino_ext' AND virtual_sub_id=@virtual_sub_id AND virtual_id='vaccino' ";
						cmd.Parameters.Add(CreateParameter(cmd, "virtual_sub_id", Convert.ToString(vac.Id)));

						using (DbDataReader reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								return reader[0].ToString();
							}
						}
					}
				}
			}

			return "";
		}

		protected internal DbConnection CreateConnection(DbProviderFactory _providerFactory, Utility.DBConnectionParams _connectionParams)
		{
			// The provider comes from MilleDbStorage's factory rather than the fixed Npgsql one.
			// The connection is returned open and the caller disposes it.
			DbConnection cnn = _providerFactory.CreateConnection();
			cnn.ConnectionString = _connectionParams.ConnectionString();
			cnn.Open();
			return cnn;

		}
		/// <summary>
		/// Looks up the regional risk-category code with two keys. For vaccine "V1" and category
		/// "R2" it tries "V1_R2" first, then "R2" alone. It strips every "P" and "C" from the
		/// result and returns an empty string when neither key matches.
		/// </summary>
		private string GetCategoriaRischio(string mwCodiceVaccino, string mwCategoriaRischio)
		{

			string valore = string.Empty;
			using (MilleDbStorage millestorageFarmaco = new MilleDbStorage(_connectionParams))
			{
				DbProviderFactory _providerFactory = millestorageFarmaco.ProviderFactory;
				using (DbConnection cnnFarmaco = this.CreateConnection(_providerFactory, _connectionParams))
				{
					if (cnnFarmaco.State != ConnectionState.Open)
					{
						cnnFarmaco.Open();
					}
					using (DbCommand dbcommand = cnnFarmaco.CreateCommand())
					{
						dbcommand.CommandText = "SELECT valore from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='041' and codice = @codice";
						dbcommand.Parameters.Add(CreateParameter(dbcommand, "codice", mwCodiceVaccino + "_" + mwCategoriaRischio));

						using (DbDataReader dbReader = dbcommand.ExecuteReader())
						{
							// If several rows match, the last one read wins.
							while (dbReader.Read())
							{
								valore = dbReader[0].ToString();
							}
						}

						if (string.IsNullOrEmpty(valore))
						{
							dbcommand.CommandText = "SELECT valore from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='041' and codice = @codice";
							// The command is reused, so the old "codice" parameter must be cleared
							// before the new one is added.
							dbcommand.Parameters.Clear();
							dbcommand.Parameters.Add(CreateParameter(dbcommand, "codice", mwCategoriaRischio));

							using (DbDataReader dbReader = dbcommand.ExecuteReader())
							{
								while (dbReader.Read())
								{
									valore = dbReader[0].ToString();
								}
							}

						}

					}
				}
			}
			return valore.Replace("P", "").Replace("C", "");
		}

		/// <summary>
		/// Resolves the registry association code in two stages. First it reads the oid stored by
		/// the list refresh for this product code. If that is empty, it falls back to matching the
		/// product's alternative description against the 'farmaco' rows. Database errors in either
		/// stage are thrown, not taken for a product with no association.
		/// </summary>
		private string GetAssociazioneVaccinale(string codiceAicFarmaco)
		{

			string oid = string.Empty;
			using (MilleDbStorage millestorageFarmaco = new MilleDbStorage(_connectionParams))
			{
				DbProviderFactory _providerFactory = millestorageFarmaco.ProviderFactory;
				using (DbConnection cnnFarmaco = this.CreateConnection(_providerFactory, _connectionParams))
				{
					if (cnnFarmaco.State != ConnectionState.Open)
					{
						cnnFarmaco.Open();
					}
					using (DbCommand dbcommand = cnnFarmaco.CreateCommand())
					{
						dbcommand.CommandText = "SELECT oid FROM tbl_attributi WHERE tabella = 'tab_vac' AND attributo = 'minsan' AND regione = '041'  AND codice = @codice";
						dbcommand.Parameters.Add(CreateParameter(dbcommand, "codice", codiceAicFarmaco));

						using (DbDataReader dbReader = dbcommand.ExecuteReader())
						{
							// The refresh writes both the Mmg and Pls lists under this key, so one
							// code can have several rows; the last one read wins.
							while (dbReader.Read())
							{
								oid = dbReader[0].ToString();
							}
						}
					}
				}
			}

			if (string.IsNullOrEmpty(oid))
			{


				using (MilleDbStorage millestorageFarmaco = new MilleDbStorage(_connectionParams))
				{
					DbProviderFactory _providerFactory = millestorageFarmaco.ProviderFactory;
					using (DbConnection cnnFarmaco = this.CreateConnection(_providerFactory, _connectionParams))
					{
						if (cnnFarmaco.State != ConnectionState.Open)
						{
							cnnFarmaco.Open();
						}
						using (DbCommand dbcommand = cnnFarmaco.CreateCommand())
						{
							// Fallback: joins the product's alternative description to the valore
							// of 'farmaco' rows and takes those rows' codice as the association.
							dbcommand.CommandText = "SELECT t.codice FROM mn_v_prodotti f join tbl_attributi t ON t.tabella = 'tab_vac' AND t.attributo = 'farmaco' AND t.regione = '041' AND f.descr_alter = t.valore WHERE f.codice_prodotto = @codice";
							dbcommand.Parameters.Add(CreateParameter(dbcommand, "codice", codiceAicFarmaco));

							using (DbDataReader dbReader = dbcommand.ExecuteReader())
							{
								while (dbReader.Read())
								{
									oid = dbReader[0].ToString();
								}
							}
						}
					}
				}


			}

			return oid;
		}
		private string GetNomeCommerciale(string codiceAicFarmaco)
		{

			// Starts as the input code so that a missing row, an empty value or a database error
			// all return the code unchanged.
			string descrAlter = codiceAicFarmaco;
			try
			{

				using (MilleDbStorage millestorageFarmaco = new MilleDbStorage(_connectionParams))
				{
					DbProviderFactory _providerFactory = millestorageFarmaco.ProviderFactory;
					using (DbConnection cnnFarmaco = this.CreateConnection(_providerFactory, _connectionParams))
					{
						if (cnnFarmaco.State != ConnectionState.Open)
						{
							cnnFarmaco.Open();
						}
						using (DbCommand dbcommand = cnnFarmaco.CreateCommand())
						{
							// For rows written by InsertNewData, valore equals codice, so a match
							// returns the input code.
							dbcommand.CommandText = "SELECT valore FROM tbl_attributi WHERE tabella = 'tab_vac' AND attributo = 'minsan' AND regione = '041' AND codice = @codice";
							dbcommand.Parameters.Add(CreateParameter(dbcommand, "codice", codiceAicFarmaco));

							using (DbDataReader dbReader = dbcommand.ExecuteReader())
							{
								while (dbReader.Read())
								{
									descrAlter = dbReader[0].ToString();
								}
							}
						}
					}
				}

			}
			catch (Exception ex)
			{

			}
			if (string.IsNullOrEmpty(descrAlter))
				descrAlter = codiceAicFarmaco;

			return descrAlter;
		}
		public bool IsVaccinoInviabile(string codiceAicFarmaco)
		{
			try
			{
				// The refresh runs on a pool thread and is not awaited, so the lookup below sees
				// whatever rows exist when it runs. The catch covers only scheduling; errors
				// inside the refresh are logged by AggiornaTabellaVaccini.
				Task.Run(() =>
				{
					AggiornaTabellaVaccini();
				});
			}
			catch (Exception e)
			{
			}

			var associazioneVaccinale = GetAssociazioneVaccinale(codiceAicFarmaco);
			// True when either lookup stage finds an association code.
			return associazioneVaccinale != string.Empty;

		}
	}

}
