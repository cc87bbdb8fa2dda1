// Stand-in for the host's bridge: settings read from the running program's appSettings (a missing key
// gives "") and a debug log that appends each request and response to a file of the log folder.
using System;
using System.Configuration;
using System.IO;

namespace MilleBridge
{
    public class ManagerProxy
    {
        private static readonly ManagerProxy Instance = new ManagerProxy();

        public static ManagerProxy getInstance()
        {
            return Instance;
        }

        public PropertiesManager PropertiesManager { get; } = new PropertiesManager();
        public DebugLogManager DebugLogManager { get; } = new DebugLogManager();
    }

    public class PropertiesManager
    {
        public object getResourceForRegion(string sezione, string chiave, string regione)
        {
            return ConfigurationManager.AppSettings[chiave] ?? "";
        }

        public object getResourceForNation(string sezione, string chiave)
        {
            return ConfigurationManager.AppSettings[chiave] ?? "";
        }
    }

    /// <summary>
    /// Writes to DebugLog/&lt;servizio&gt;_&lt;nome&gt;&lt;estensione&gt; under the working folder.
    /// </summary>
    public class DebugLogManager
    {
        private static readonly object Lock = new object();

        public void LogRequest(string contenuto, string servizio, string nome, string estensione)
        {
            Write("REQUEST", contenuto, servizio, nome, estensione);
        }

        public void LogResponse(string contenuto, string servizio, string nome, string estensione)
        {
            Write("RESPONSE", contenuto, servizio, nome, estensione);
        }

        internal void Write(string tipo, string contenuto, string servizio, string nome, string estensione)
        {
            const string cartella = "DebugLog";
            lock (Lock)
            {
                Directory.CreateDirectory(cartella);
                File.AppendAllText(Path.Combine(cartella, servizio + "_" + nome + estensione),
                    $"--- {tipo} {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}{Environment.NewLine}{contenuto}{Environment.NewLine}");
            }
        }
    }
}
