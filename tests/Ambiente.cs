using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evralia.Tests
{
    /// <summary>
    /// What the tests share: the client certificates made by stubs/start.sh in the working folder, the
    /// stand-in server on the tests' own port with its own data folder and two-second tokens, and the
    /// test database with its changing rows cleared (the demo rows of stubs/schema.sql stay).
    /// </summary>
    public sealed class Ambiente : IDisposable
    {
        public const string Server = "http://127.0.0.1:18090";
        public static readonly string Dati = Path.Combine(Path.GetTempPath(), "evralia-tests", "data");
        private readonly Process _server;

        public Ambiente()
        {
            // Under Mono the first use of System.Web (RestSharp encodes query values through HttpUtility)
            // puts System.Web's configuration system in place, which in the test runner's AppDomain does not
            // read this App.config: let that happen now, then put the client configuration system back.
            var sistema = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var client = sistema.GetValue(null);
            System.Web.HttpUtility.UrlEncode("^");
            sistema.SetValue(null, client);

            var radice = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(radice, "stubs", "start.sh")))
            {
                radice = Path.GetDirectoryName(radice);
            }
            foreach (var cartella in new[] { Path.GetDirectoryName(Dati), "cert", "Integrazione_FSEINI" }.Where(Directory.Exists))
            {
                Directory.Delete(cartella, true);
            }
            Copia(Path.Combine(radice, "stubs", "data"), Dati);
            Copia(Path.Combine(radice, "run", "cert"), "cert");
            Sql("UPDATE vaccinazioni SET id_esterno = NULL; DELETE FROM autorizzazioni; DELETE FROM user_opzioni; " +
                "DELETE FROM tables; DELETE FROM tbl_attributi; DELETE FROM cart_virtual; DELETE FROM mn_v_prodotti");

            var dll = Path.Combine(radice, "stubs", "Server", "bin", "Release", "net10.0", "Server.dll");
            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port 18090 --data \"{Dati}\" --token-seconds 2")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _server.OutputDataReceived += (s, e) => { };
            _server.BeginOutputReadLine();
            for (int i = 0; i < 50 && !Risponde(); i++)
            {
                System.Threading.Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            _server.Kill();
        }

        private static bool Risponde()
        {
            try
            {
                new WebClient().DownloadString(Server + "/vaccini.json");
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        private static void Copia(string da, string a)
        {
            Directory.CreateDirectory(a);
            foreach (var file in Directory.GetFiles(da))
            {
                File.Copy(file, Path.Combine(a, Path.GetFileName(file)));
            }
            foreach (var sotto in Directory.GetDirectories(da))
            {
                Copia(sotto, Path.Combine(a, Path.GetFileName(sotto)));
            }
        }

        /// <summary>
        /// Runs the statements with @p0, @p1, ... as parameters and returns the first value of the last
        /// query, or null.
        /// </summary>
        public static object Sql(string sql, params object[] valori)
        {
            using (var con = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["MilleDb"].ConnectionString))
            {
                con.Open();
                using (var cmd = new NpgsqlCommand(sql, con))
                {
                    for (int i = 0; i < valori.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("p" + i, valori[i] ?? DBNull.Value);
                    }
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// GET on the stand-in server (POST of corpo when given), signed in as the demo account.
        /// </summary>
        public static JToken Leggi(string percorso, string corpo = null)
        {
            using (var web = new WebClient())
            {
                var token = web.UploadString(Server + "/auth/token", "username=medico01&password=segreta");
                web.Headers["Authorization"] = "Bearer " + token;
                return JToken.Parse(corpo == null ? web.DownloadString(Server + percorso) : web.UploadString(Server + percorso, corpo));
            }
        }

        /// <summary>
        /// Runs the call while a timer closes each message box that it shows; returns them as "caption: text".
        /// </summary>
        public static List<string> ConMessaggi(Action chiamata)
        {
            var messaggi = new List<string>();
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        var testo = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        messaggi.Add(box.Text + ": " + testo);
                        box.Close();
                    }
                };
                timer.Start();
                chiamata();
            }
            return messaggi;
        }
    }

    [CollectionDefinition("Ambiente")]
    public class AmbienteCollection : ICollectionFixture<Ambiente>
    {
    }
}
