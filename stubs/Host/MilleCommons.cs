// Stand-in for the host's common utilities: the service credentials stored for a user (stand-in table
// credenziali, nothing is decrypted) and a WinForms message box kept on top.
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using DAO.Millewin;
using Utility;

namespace Eu.Dedalus.MilleCommons.Utility
{
    public class Credenziali
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public static class EncryptedCredentialsWrapper
    {
        /// <summary>
        /// The username and password stored for that service and user; empty ones when no row is stored.
        /// No certificate is stored, so it comes back null.
        /// </summary>
        public static Credenziali GetCredenziali(string servizio, bool conCertificato, string userid, out X509Certificate2 certificato, string suffisso)
        {
            certificato = null;
            using (var db = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                return db.Leggi("SELECT username, password FROM credenziali WHERE servizio = @p0 AND userid = @p1", servizio, userid)
                    .Select(r => new Credenziali { Username = r[0] as string ?? "", Password = r[1] as string ?? "" })
                    .FirstOrDefault() ?? new Credenziali { Username = "", Password = "" };
            }
        }
    }

    public static class TopMostMessageBox
    {
        public static DialogResult Show(string testo, string titolo, MessageBoxButtons pulsanti, MessageBoxIcon icona)
        {
            using (var proprietario = new Form { TopMost = true })
            {
                return MessageBox.Show(proprietario, testo, titolo, pulsanti, icona);
            }
        }
    }
}
