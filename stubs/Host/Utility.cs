// Stand-in for the host's connection settings: the PostgreSQL connection string comes from the running
// program's config, connection string "MilleDb".
using System.Configuration;

namespace Utility
{
    public class DBConnectionParams
    {
        private readonly string _connectionString;

        public DBConnectionParams(string connectionString)
        {
            _connectionString = connectionString;
        }

        public string ConnectionString()
        {
            return _connectionString;
        }
    }

    public static class GenericUtils
    {
        public static string MilleDbCnnString()
        {
            return ConfigurationManager.ConnectionStrings["MilleDb"]?.ConnectionString ?? "";
        }

        public static DBConnectionParams GetParamsFromMillePs_dsn(string dsn)
        {
            return new DBConnectionParams(dsn);
        }
    }
}
