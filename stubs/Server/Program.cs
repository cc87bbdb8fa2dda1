// Stand-in server, on loopback only, for the remote services that the code calls and that can't be had
// here: the sign-in, the consent service, the vaccination registry and the vaccine list. It keeps what it
// is sent, in memory, and answers from it. Its data folder holds accounts.txt (username:password lines),
// vaccini.json (the vaccine list, served as it is) and the two PDFs of the disclosure.
// Usage: dotnet Server.dll [--port 8090] [--data folder] [--token-seconds 600]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

var opzioni = Enumerable.Range(0, args.Length / 2).ToDictionary(i => args[2 * i], i => args[2 * i + 1]);
var porta = opzioni.GetValueOrDefault("--port", "8090");
var dati = opzioni.GetValueOrDefault("--data", "data");
var durataToken = TimeSpan.FromSeconds(int.Parse(opzioni.GetValueOrDefault("--token-seconds", "600")));
var nodo = new JsonNodeOptions { PropertyNameCaseInsensitive = true };

var tokens = new Dictionary<string, DateTime>();
var consensi = new Dictionary<string, List<JsonObject>>();
var vaccinazioni = new Dictionary<string, JsonObject>();
int ultimoConsenso = 0, ultimaVaccinazione = 0;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{porta}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{porta}/ with data from {Path.GetFullPath(dati)}");
while (true)
{
    var ctx = listener.GetContext();
    (int stato, string corpo, string tipo) risposta;
    try
    {
        risposta = Gestisci(ctx.Request);
    }
    catch (Exception ex)
    {
        risposta = (500, new JsonObject { ["error"] = ex.Message }.ToJsonString(), "application/json");
    }
    Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url} -> {risposta.stato}");
    var bytes = Encoding.UTF8.GetBytes(risposta.corpo);
    ctx.Response.StatusCode = risposta.stato;
    ctx.Response.ContentType = risposta.tipo;
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}

(int, string, string) Gestisci(HttpListenerRequest req)
{
    var percorso = req.HttpMethod + " " + Uri.UnescapeDataString(req.Url!.AbsolutePath).TrimEnd('/');
    var corpo = new StreamReader(req.InputStream).ReadToEnd();
    var query = req.QueryString;
    if (percorso == "POST /auth/token")
    {
        var form = HttpUtility.ParseQueryString(corpo);
        if (!File.ReadAllLines(Path.Combine(dati, "accounts.txt")).Contains(form["username"] + ":" + form["password"]))
        {
            return (401, "401 Unauthorized", "text/plain");
        }
        return (200, NuovoToken(form["username"]), "text/plain");
    }
    if (percorso == "GET /vaccini.json")
    {
        var lista = Path.Combine(dati, "vaccini.json");
        return File.Exists(lista) ? (200, File.ReadAllText(lista), "application/json") : (404, "404 Not Found", "text/plain");
    }
    var autorizzazione = req.Headers["Authorization"] ?? "";
    if (!autorizzazione.StartsWith("Bearer ") || !tokens.TryGetValue(autorizzazione[7..], out var scadenza) || scadenza < DateTime.UtcNow)
    {
        return (401, "{\"error\":\"401 Unauthorized\"}", "application/json");
    }
    return percorso switch
    {
        "GET /rest/consents" => Json(new JsonObject { ["consents"] = Consensi(query["patientid"]) }),
        "POST /rest/consents" => SalvaConsensi(query["patientid"], JsonNode.Parse(corpo, nodo)!["consents"]!.AsArray()),
        "GET /rest/consents-informative/041^last" => Informativa(),
        "POST /rest/inseriscivaccinazione" => Inserisci(JsonNode.Parse(corpo, nodo)!.AsObject()),
        "POST /rest/modificavaccinazione" => Modifica(JsonNode.Parse(corpo, nodo)!.AsObject()),
        "POST /rest/eliminavaccinazione" => vaccinazioni.Remove(Testo(JsonNode.Parse(corpo, nodo)!.AsObject(), "IdAssociazione") ?? "")
            ? Esito(true, null) : Esito(false, "Vaccinazione non trovata"),
        "GET /rest/getdativaccinali" => Json(new JsonObject { ["Success"] = true, ["DatiVaccinali"] = new JsonArray(VaccinazioniDi(query["CodiceFiscale"]).Select(DatiVaccinali).ToArray()) }),
        "GET /rest/getcertificatovaccinale" => Certificato(query["CodiceFiscale"]),
        _ => (404, "404 Not Found", "text/plain")
    };
}

string NuovoToken(string utente)
{
    var scade = DateTimeOffset.FromUnixTimeSeconds(new DateTimeOffset(DateTime.UtcNow + durataToken).ToUnixTimeSeconds());
    string Base64Url(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    var token = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(new JsonObject
    {
        ["sub"] = utente,
        ["jti"] = Guid.NewGuid().ToString(),
        ["exp"] = scade.ToUnixTimeSeconds()
    }.ToJsonString()) + ".";
    // A second of clock skew is allowed past "exp", as token validators do.
    tokens[token] = scade.UtcDateTime.AddSeconds(1);
    return token;
}

JsonArray Consensi(string paziente) =>
    new JsonArray(consensi.GetValueOrDefault(paziente ?? "", new List<JsonObject>()).Select(c => c.DeepClone()).ToArray());

(int, string, string) SalvaConsensi(string paziente, JsonArray inviati)
{
    foreach (var c in inviati)
    {
        var nascita = DateTime.TryParse(c?["patientInfo"]?["birthDate"]?.ToString(), out var data) ? data : DateTime.MinValue;
        if (nascita.AddYears(18) > DateTime.Today && (c!["guardians"] as JsonArray)?.Count is null or 0)
        {
            return (400, new JsonObject
            {
                ["errors"] = new JsonArray(new JsonObject { ["code"] = "CON5", ["message"] = "Minor patient without a guardian" })
            }.ToJsonString(), "application/json");
        }
    }
    var memorizzati = consensi.TryGetValue(paziente ?? "", out var lista) ? lista : consensi[paziente ?? ""] = new List<JsonObject>();
    foreach (var c in inviati.Select(c => c!.DeepClone().AsObject()))
    {
        if (c["action"]?.ToString() == "CREATE")
        {
            c["id"] = ++ultimoConsenso;
        }
        memorizzati.RemoveAll(m => m["id"]?.ToString() == c["id"]?.ToString());
        memorizzati.Add(c);
    }
    return Json(new JsonObject { ["consents"] = Consensi(paziente) });
}

(int, string, string) Informativa()
{
    var informativa = File.ReadAllBytes(Path.Combine(dati, "informativa.pdf"));
    var modulo = File.ReadAllBytes(Path.Combine(dati, "modulo_consenso.pdf"));
    return Json(new JsonObject
    {
        ["DisclosureId"] = Convert.ToHexString(SHA256.HashData(informativa.Concat(modulo).ToArray()))[..16],
        ["Disclosure"] = new JsonObject { ["value"] = Convert.ToBase64String(informativa), ["mimetype"] = "application/pdf" },
        ["ConsentModule"] = new JsonObject { ["value"] = Convert.ToBase64String(modulo), ["mimetype"] = "application/pdf" }
    });
}

(int, string, string) Inserisci(JsonObject vaccinazione)
{
    var mancante = new[] { "CodiceFiscalePaziente", "CodiceAssociazione", "DataEffettuazione" }
        .FirstOrDefault(campo => string.IsNullOrEmpty(Testo(vaccinazione, campo)));
    if (mancante != null)
    {
        return Esito(false, "Campo obbligatorio mancante: " + mancante);
    }
    var id = (++ultimaVaccinazione).ToString();
    vaccinazione["IdAssociazione"] = id;
    vaccinazione["DataOraRegistrazione"] = DateTime.Now.ToString("s");
    vaccinazioni[id] = vaccinazione;
    return Json(new JsonObject { ["Success"] = true, ["IdAssociazione"] = id });
}

(int, string, string) Modifica(JsonObject modifica)
{
    if (!vaccinazioni.TryGetValue(Testo(modifica, "IdAssociazione") ?? "", out var vaccinazione))
    {
        return Esito(false, "Vaccinazione non trovata");
    }
    foreach (var (campo, valore) in modifica.ToList())
    {
        vaccinazione[campo] = valore?.DeepClone();
    }
    return Json(new JsonObject { ["Success"] = true, ["IdAssociazione"] = Testo(vaccinazione, "IdAssociazione") });
}

IEnumerable<JsonObject> VaccinazioniDi(string codiceFiscale) =>
    vaccinazioni.Values.Where(v => Testo(v, "CodiceFiscalePaziente") == codiceFiscale);

JsonNode DatiVaccinali(JsonObject v)
{
    var dati = new JsonObject();
    foreach (var campo in new[] { "IdAssociazione", "CodiceAssociazione", "DataEffettuazione", "DataOraRegistrazione", "CodiceUsl",
        "CodiceLotto", "CodiceNomeCommerciale", "CodiceAic", "CodiceSitoInoculazione", "CodiceViaSomministrazione",
        "CodiceFiscaleVaccinatore", "CodiceStruttura", "InfezionePregressaCovid", "DataPrimoTamponePositivoCovid" })
    {
        dati[campo] = Testo(v, campo);
    }
    dati["CodiceISTATComuneEffettuazione"] = Testo(v, "CodiceIstatComuneEffettuazione");
    dati["MnemonicoUnitaErogatrice"] = Testo(v, "CodiceUnitaErogatrice");
    dati["NominativoVaccinatore"] = $"{Testo(v, "CognomeVaccinatore")} {Testo(v, "NomeVaccinatore")}".Trim();
    dati["ADomicilio"] = bool.TryParse(Testo(v, "ADomicilio"), out var domicilio) && domicilio;
    dati["Gravidanza"] = bool.TryParse(Testo(v, "Gravidanza"), out var gravidanza) && gravidanza;
    return dati;
}

(int, string, string) Certificato(string codiceFiscale)
{
    var elenco = VaccinazioniDi(codiceFiscale).ToList();
    if (elenco.Count == 0)
    {
        return Esito(false, "Nessuna vaccinazione registrata per " + codiceFiscale);
    }
    var documento = new StringBuilder($"CERTIFICATO VACCINALE\nCodice fiscale: {codiceFiscale}\n");
    foreach (var v in elenco)
    {
        documento.Append($"{Testo(v, "DataEffettuazione")?[..10]} {Testo(v, "CodiceAssociazione")} {Testo(v, "CodiceNomeCommerciale")} lotto {Testo(v, "CodiceLotto")}\n");
    }
    return Json(new JsonObject { ["Success"] = true, ["CertificatoVaccinale64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(documento.ToString())) });
}

string Testo(JsonObject oggetto, string campo) => oggetto[campo]?.ToString();

(int, string, string) Esito(bool successo, string messaggio) =>
    Json(new JsonObject { ["Success"] = successo, ["Message"] = messaggio });

(int, string, string) Json(JsonNode risposta) => (200, risposta.ToJsonString(), "application/json");
