// Stand-in for the host's gateway settings: each resource is the appSettings value of its key in the
// running program's config; a missing key gives the caller's default.
using System.Configuration;

namespace X1V1Gateway
{
    public static class X1V1GatewayUtils
    {
        public static object GetX1V1Resource(string sezione, string chiave, string regione, string predefinito)
        {
            return ConfigurationManager.AppSettings[chiave] ?? predefinito;
        }

        public static string GetEndpointByParametroChiamataAsl(string regione, string asl, string parametro)
        {
            return ConfigurationManager.AppSettings[parametro] ?? "";
        }
    }
}
