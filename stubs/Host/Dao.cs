// Stand-in for the host's data access: connections through the "Npgsql" provider that the running program
// registers, the user options in user_opzioni, and the log helper that the sign-in writes through.
using System;
using System.Collections.Generic;
using System.Data.Common;
using MilleBridge;
using Utility;

namespace DAO.Millewin
{
    public class MilleDbStorage : IDisposable
    {
        private readonly DBConnectionParams _connectionParams;
        private DbConnection _connection;

        public MilleDbStorage(DBConnectionParams connectionParams)
        {
            _connectionParams = connectionParams;
        }

        public DbProviderFactory ProviderFactory => DbProviderFactories.GetFactory("Npgsql");

        public void SetUserOpzioni(string userid, string valore, string opzione)
        {
            Esegui("INSERT INTO user_opzioni (userid, opzione, valore) VALUES (@p0, @p1, @p2) " +
                "ON CONFLICT (userid, opzione) DO UPDATE SET valore = EXCLUDED.valore", userid, opzione, valore);
        }

        /// <summary>
        /// Runs the query with its values as parameters @p0, @p1, ... and returns every row.
        /// </summary>
        internal List<object[]> Leggi(string sql, params object[] valori)
        {
            var righe = new List<object[]>();
            using (var cmd = Comando(sql, valori))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var riga = new object[reader.FieldCount];
                    reader.GetValues(riga);
                    righe.Add(riga);
                }
            }
            return righe;
        }

        private void Esegui(string sql, params object[] valori)
        {
            using (var cmd = Comando(sql, valori))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private DbCommand Comando(string sql, object[] valori)
        {
            if (_connection == null)
            {
                _connection = ProviderFactory.CreateConnection();
                _connection.ConnectionString = _connectionParams.ConnectionString();
                _connection.Open();
            }
            var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < valori.Length; i++)
            {
                var param = cmd.CreateParameter();
                param.ParameterName = "p" + i;
                param.Value = valori[i] ?? DBNull.Value;
                cmd.Parameters.Add(param);
            }
            return cmd;
        }

        public void Dispose()
        {
            _connection?.Dispose();
        }
    }

    public static class DaoTools
    {
        /// <summary>
        /// Gives a delegate that appends each message to the debug log file of that module and service.
        /// </summary>
        public static Action<string> GetLogHelper(string modulo, string servizio)
        {
            return messaggio => ManagerProxy.getInstance().DebugLogManager.Write("LOG", messaggio, servizio, modulo, ".log");
        }
    }
}
