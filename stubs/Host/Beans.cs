// Stand-in for the host's beans and adapters: users, patients and vaccinations read from the stand-in
// tables utenti, pazienti and vaccinazioni (stubs/schema.sql) in the same database.
using System;
using System.Linq;
using Beans;
using Beans.Interface;
using DAO.Millewin;
using Utility;

namespace Beans
{
    public enum Sesso
    {
        Maschio,
        Femmina
    }

    /// <summary>
    /// A host id, held as its plain text.
    /// </summary>
    public class IdMwUser
    {
        public IdMwUser(string id)
        {
            IdStr = id;
        }

        public string IdStr { get; }
    }

    public class Utente
    {
        public IdMwUser IdMw { get; set; }
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public string CodiceFiscale { get; set; }
    }

    public class Vaccino
    {
        public string Id { get; set; }
        public IdMwUser IdPazienteMw { get; set; }
        public IdMwUser IdMedicoResponsabile { get; set; }
        public string IdEsterno { get; set; }
    }
}

namespace Beans.Interface
{
    public interface IPaziente
    {
        string Nome { get; }
        string Cognome { get; }
        string CodiceFiscale { get; }
        Sesso Sesso { get; }
        DateTime? DataNascita { get; }
    }
}

namespace MilleBridge.Adapter
{
    public class UserAdapter
    {
        private readonly DBConnectionParams _connectionParams;

        public UserAdapter(DBConnectionParams connectionParams)
        {
            _connectionParams = connectionParams;
        }

        /// <summary>
        /// Returns null when no user has that id.
        /// </summary>
        public Utente GetUserFromId(string id)
        {
            using (var db = new MilleDbStorage(_connectionParams))
            {
                return db.Leggi("SELECT userid, nome, cognome, codice_fiscale FROM utenti WHERE userid = @p0", id)
                    .Select(r => new Utente { IdMw = new IdMwUser((string)r[0]), Nome = r[1] as string, Cognome = r[2] as string, CodiceFiscale = r[3] as string })
                    .FirstOrDefault();
            }
        }
    }

    public class PazienteAdapter : IDisposable
    {
        private readonly MilleDbStorage _db;

        public PazienteAdapter(DBConnectionParams connectionParams)
        {
            _db = new MilleDbStorage(connectionParams);
        }

        /// <summary>
        /// The patient of that user with that fiscal code, or null.
        /// </summary>
        public IPaziente GetPatientFromCF(string idUser, string codiceFiscale)
        {
            return Leggi("userid = @p0 AND codice_fiscale = @p1", idUser, codiceFiscale);
        }

        public IPaziente GetPatientFromId(string id)
        {
            return Leggi("id = @p0", id);
        }

        private IPaziente Leggi(string condizione, params object[] valori)
        {
            return _db.Leggi("SELECT nome, cognome, codice_fiscale, sesso, data_nascita FROM pazienti WHERE " + condizione, valori)
                .Select(r => new Paziente
                {
                    Nome = r[0] as string,
                    Cognome = r[1] as string,
                    CodiceFiscale = r[2] as string,
                    Sesso = r[3] as string == "F" ? Sesso.Femmina : Sesso.Maschio,
                    DataNascita = r[4] as DateTime?
                })
                .FirstOrDefault();
        }

        public void Dispose()
        {
            _db.Dispose();
        }

        private class Paziente : IPaziente
        {
            public string Nome { get; set; }
            public string Cognome { get; set; }
            public string CodiceFiscale { get; set; }
            public Sesso Sesso { get; set; }
            public DateTime? DataNascita { get; set; }
        }
    }

    public class VaccinoAdapter
    {
        private readonly DBConnectionParams _connectionParams;

        public VaccinoAdapter(DBConnectionParams connectionParams)
        {
            _connectionParams = connectionParams;
        }

        /// <summary>
        /// The vaccination of that patient with that prescription id, or null.
        /// </summary>
        public Vaccino GetVaccinoByID(string id, string idPaziente)
        {
            using (var db = new MilleDbStorage(_connectionParams))
            {
                return db.Leggi("SELECT id, id_paziente, id_medico_responsabile, id_esterno FROM vaccinazioni WHERE id = @p0 AND id_paziente = @p1", id, idPaziente)
                    .Select(r => new Vaccino { Id = (string)r[0], IdPazienteMw = new IdMwUser((string)r[1]), IdMedicoResponsabile = new IdMwUser(r[2] as string), IdEsterno = r[3] as string })
                    .FirstOrDefault();
            }
        }
    }
}
