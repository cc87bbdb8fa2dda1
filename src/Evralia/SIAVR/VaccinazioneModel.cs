/*
 * Payload shapes for JSON. VaccinazioneInserimento, VaccinazioneModifica and VaccinazioneElimina
 * are outgoing bodies, and VaccinazioneResponse and DatiVaccinaliExport wrap a Success/Message
 * pair. DatiVaccinali nests a list of Vaccinazioni, and Root holds two identically shaped lookup
 * groups of Associazione and NomeCommerciale lists. The types carry no behavior: Newtonsoft.Json
 * attributes decide the JSON key names and which null values are omitted.
 */
using Evralia.FSE;
using Newtonsoft.Json;
using System;

namespace Evralia.SIAVR
{
    /// <summary>
    /// Every field is a string, including Gravidanza, ADomicilio and Importo, so they serialize as
    /// JSON strings rather than booleans or numbers; in VaccinazioneModifica, Gravidanza and
    /// ADomicilio are bool instead.
    /// </summary>
    public class VaccinazioneInserimento
    {
        public string CodiceFiscalePaziente { get; set; }
        public string CodiceUnitaErogatrice { get; set; }
        public string DataEffettuazione { get; set; }
        public string Gravidanza { get; set; }
        public string CodiceLotto { get; set; }
        public string DataScadenzaLotto { get; set; }
        public string CodiceAssociazione { get; set; }
        public string CodiceViaSomministrazione { get; set; }
        public string CodiceSitoInoculazione { get; set; }
        public string CodiceCondizioneSanitaria { get; set; }
        public string CodiceCondizioneRischio { get; set; }
        public string CodiceUsl { get; set; }
        public string CodiceNomeCommerciale { get; set; }
        public string CodiceAic { get; set; }
        public string CodiceIstatComuneEffettuazione { get; set; }
        public string Importo { get; set; }
        public string TipoPagamento { get; set; }
        public string TipoErogatore { get; set; }
        public string CodiceStruttura { get; set; }
        public string CodiceFiscaleVaccinatore { get; set; }
        public string CognomeVaccinatore { get; set; }
        public string NomeVaccinatore { get; set; }
        public string ADomicilio { get; set; }
        public string InfezionePregressaCovid { get; set; }
        /// <summary>
        /// Only this property and Note are omitted when null; every other null property of this
        /// type is written as an explicit null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DataPrimoTamponePositivoCovid { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Note { get; set; }
    }

    /// <summary>
    /// No property here carries NullValueHandling, so a null DataPrimoTamponePositivoCovid is sent
    /// as null rather than dropped as in VaccinazioneInserimento; the bool fields default to false,
    /// so an unset flag is sent as false.
    /// </summary>
    public class VaccinazioneModifica
    {
        public string IdAssociazione { get; set; }
        public string CodiceFiscalePaziente { get; set; }
        public string CodiceUnitaErogatrice { get; set; }
        public bool Gravidanza { get; set; }
        public string CodiceLotto { get; set; }
        public string DataScadenzaLotto { get; set; }
        public string CodiceViaSomministrazione { get; set; }
        public string CodiceSitoInoculazione { get; set; }
        public string CodiceCondizioneSanitaria { get; set; }
        public string CodiceCondizioneRischio { get; set; }
        public string CodiceNomeCommerciale { get; set; }
        public bool ADomicilio { get; set; }
        public string InfezionePregressaCovid { get; set; }
        public string DataPrimoTamponePositivoCovid { get; set; }
    }

    public class VaccinazioneElimina
    {
        public string CodiceFiscalePaziente { get; set; }
        public string CodiceUnitaErogatrice { get; set; }
        public string IdAssociazione { get; set; }
    }
    public class VaccinazioneResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// A string here as in VaccinazioneModifica, VaccinazioneElimina and DatiVaccinali, so a
        /// value read from one can be set on another without conversion.
        /// </summary>
        public string IdAssociazione { get; set; }
        public string CertificatoVaccinale64 { get; set; }
        /// <summary>
        /// A plain string, not the DatiVaccinali class below; nothing in these types converts one
        /// into the other.
        /// </summary>
        public string DatiVaccinali { get; set; }
    }

    public class DatiVaccinali
    {
        public string CodiceAssociazione { get; set; }

        public string DescrizioneAssociazione { get; set; }

        public string CodiceAVNAssociazione { get; set; }

        public int? NumeroDoseAssociazione { get; set; }

        /// <summary>
        /// Non-nullable DateTime: an absent key leaves DateTime.MinValue, and a JSON null fails
        /// deserialization under Newtonsoft's default settings, unlike the nullable
        /// NumeroDoseAssociazione and DataPrimoTamponePositivoCovid.
        /// </summary>
        public DateTime DataEffettuazione { get; set; }

        public string CodiceUsl { get; set; }

        public string CodiceCentroVaccinale { get; set; }

        public string DescrizioneCentroVaccinale { get; set; }

        public string MnemonicoUnitaErogatrice { get; set; }

        public string DescrizioneUnitaErogatrice { get; set; }

        public DateTime DataOraRegistrazione { get; set; }

        public string CodiceLotto { get; set; }

        public string CodiceNomeCommerciale { get; set; }

        public string DescrizioneNomeCommerciale { get; set; }

        public string CodiceAic { get; set; }

        public string CodiceSitoInoculazione { get; set; }

        public string DescrizioneSitoInoculazione { get; set; }

        public string CodiceAVNSitoInoculazione { get; set; }

        public string CodiceViaSomministrazione { get; set; }

        public string DescrizioneViaSomministrazione { get; set; }

        public string CodiceAVNViaSomministrazione { get; set; }

        public string CodiceComuneEffettuazione { get; set; }

        public string DescrizioneComuneEffettuazione { get; set; }

        public string CodiceISTATComuneEffettuazione { get; set; }

        public string CodiceFiscaleVaccinatore { get; set; }

        public string NominativoVaccinatore { get; set; }

        public string CodiceStruttura { get; set; }

        public string LuogoSomministrazione { get; set; }
        /// <summary>
        /// These bool flags default to false when their keys are missing, so an absent flag reads
        /// the same as an explicit false.
        /// </summary>
        public bool ADomicilio { get; set; }

        public bool Gravidanza { get; set; }

        public string InfezionePregressaCovid { get; set; }

        public DateTime? DataPrimoTamponePositivoCovid { get; set; }

        public bool Scaduta { get; set; }

        public bool Presunta { get; set; }

        public string IdAssociazione { get; set; }

        public bool Visibilita { get; set; }
        /// <summary>
        /// Null when the key is absent, since no initializer creates an empty list.
        /// </summary>
        public System.Collections.Generic.List<Vaccinazioni> Vaccinazioni { get; set; }
    }

    /// <summary>
    /// Wraps a list of DatiVaccinali with the same Success and Message pair that
    /// VaccinazioneResponse carries.
    /// </summary>
    public class DatiVaccinaliExport
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public System.Collections.Generic.List<DatiVaccinali> DatiVaccinali { get; set; }
    }
    public class Vaccinazioni
    {
        public string CodiceVaccinazione { get; set; }
        public string DescrizioneVaccinazione { get; set; }
        public string CodiceAVNVaccinazione { get; set; }
        /// <summary>
        /// Non-nullable, unlike NumeroDoseAssociazione in DatiVaccinali: a missing key reads as 0
        /// and a JSON null fails deserialization.
        /// </summary>
        public int NumeroDoseVaccinazione { get; set; }
    }

    /// <summary>
    /// JsonProperty maps the upper-case JSON keys to PascalCase properties, so renaming a property
    /// keeps the JSON key, while editing the attribute string changes it.
    /// </summary>
    public class Associazione
    {
        [JsonProperty("ItemInternalId")]
        public string ItemInternalId { get; set; }

        [JsonProperty("CODICE_ASSOCIAZIONE")]
        public string CodiceAssociazione { get; set; }

        [JsonProperty("DESC_ASSOCIAZIONE")]
        public string DescAssociazione { get; set; }

        [JsonProperty("CODICE_NOME_COMMERCIALE")]
        public string CodiceNomeCommerciale { get; set; }

        [JsonProperty("DESCRIZIONE_NOME_COMMERCIALE")]
        public string DescrizioneNomeCommerciale { get; set; }

        [JsonProperty("Column5")]
        public string Column5 { get; set; }
    }

    /// <summary>
    /// Carries the same CODICE_NOME_COMMERCIALE and DESCRIZIONE_NOME_COMMERCIALE keys as
    /// Associazione, plus CODICE_AIC.
    /// </summary>
    public class NomeCommerciale
    {
        [JsonProperty("ItemInternalId")]
        public string ItemInternalId { get; set; }

        [JsonProperty("CODICE_NOME_COMMERCIALE")]
        public string CodiceNomeCommerciale { get; set; }

        [JsonProperty("DESCRIZIONE_NOME_COMMERCIALE")]
        public string DescrizioneNomeCommerciale { get; set; }

        [JsonProperty("CODICE_AIC")]
        public string CodiceAic { get; set; }

        [JsonProperty("Spalte1")]
        public string Spalte1 { get; set; }
    }

    /// <summary>
    /// Mmg and Pls have identical members and JSON keys; they differ only in which key of Root
    /// holds them.
    /// </summary>
    public class Mmg
    {
        [JsonProperty("associazioni")]
        public System.Collections.Generic.List<Associazione> Associazioni { get; set; }
        [JsonProperty("nomiCommerciali")]
        public System.Collections.Generic.List<NomeCommerciale> NomiCommerciali { get; set; }
    }

    public class Pls
    {
        [JsonProperty("associazioni")]
        public System.Collections.Generic.List<Associazione> Associazioni { get; set; }
        [JsonProperty("nomiCommerciali")]
        public System.Collections.Generic.List<NomeCommerciale> NomiCommerciali { get; set; }
    }

    /// <summary>
    /// Top-level object with keys "mmg" and "pls"; a key missing from the JSON leaves its property
    /// null.
    /// </summary>
    public class Root
    {
        [JsonProperty("mmg")]
        public Mmg Mmg { get; set; }
        [JsonProperty("pls")]
        public Pls Pls { get; set; }
    }
}
