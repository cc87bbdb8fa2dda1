/*
 * Plain data types that Newtonsoft.Json maps to and from JSON. Consent nests Author, Period,
 * PatientInfo and a Guardian list, and ConsensiJson wraps a list of Consent under "consents".
 * InformativaJson groups an id with two value/mimetype pairs. No type holds logic, so every date
 * and code travels as whatever string the caller sets.
 */
using Evralia.SIAVR;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Evralia.FSE
{
    public class Author
    {
        public string id { get; set; }
        public string givenname { get; set; }
        public string familyname { get; set; }
        public string application { get; set; }
    }

    public class Guardian
    {
        public string givenname { get; set; }
        public string familyname { get; set; }
        public string taxcode { get; set; }
        public string role { get; set; }
        public string birthdate { get; set; }
        public string gender { get; set; }
    }

    public class Period
    {
        public string start { get; set; }
        public string end { get; set; }
    }

    public class PatientInfo
    {
        public string name { get; set; }
        public string lastname { get; set; }
        public string gender { get; set; }
        public string birthDate { get; set; }
        public string taxcode { get; set; }
    }

    public class Consent
    {
        /// <summary>
        /// When id is null the "id" key is left out of the serialized JSON instead of being written
        /// as null; when it holds a value it is written as a number.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public int? id { get; set; }
        public string patientid { get; set; }
        public string code { get; set; }
        public Author author { get; set; }
        public Period period { get; set; }
        public string status { get; set; }
        public string datetime { get; set; }
        public PatientInfo patientInfo { get; set; }
        /// <summary>
        /// Same rule as id: a null guardians list drops the key entirely, while an empty list is
        /// still written as [].
        /// </summary>
        [JsonProperty("guardians", NullValueHandling = NullValueHandling.Ignore)]
        public List<Guardian> guardians { get; set; }

        public string informationId { get; set; }
        public string action { get; set; }

    }

    public class ConsensiJson
    {
        public List<Consent> consents { get; set; }
    }

    public class Disclosure
    {
        public string value { get; set; }

        public string mimetype { get; set; }
    }

    public class ConsentModule
    {
        public string value { get; set; }

        public string mimetype { get; set; }
    }

    public class InformativaJson
    {
        public string DisclosureId { get; set; }
        public Disclosure Disclosure { get; set; }
        public ConsentModule ConsentModule { get; set; }
    }
}
