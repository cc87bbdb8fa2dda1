// Stand-in for the host's sign-in (plain stand-in): asks the stand-in server (stubs/Server) for a token
// with the username and password; a refusal throws with the HTTP status code in its message.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace MilleFSE
{
    public class JwtTokenEvralia
    {
        private readonly string _baseUrl;
        private readonly string _username;
        private readonly string _password;
        private readonly X509Certificate2 _certificato;
        private readonly Action<string> _log;
        private readonly int _timeoutMs;

        public JwtTokenEvralia(string baseUrl, string username, string password, X509Certificate2 certificato, Action<string> log, int timeoutMs)
        {
            _baseUrl = baseUrl;
            _username = username;
            _password = password;
            _certificato = certificato;
            _log = log;
            _timeoutMs = timeoutMs;
        }

        public string Get()
        {
            var handler = new WebRequestHandler();
            handler.ClientCertificates.Add(_certificato);
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(_timeoutMs) })
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", _username }, { "password", _password } });
                _log("POST " + _baseUrl + "/auth/token user=" + _username);
                var risposta = client.PostAsync(_baseUrl + "/auth/token", form).Result;
                _log((int)risposta.StatusCode + " " + risposta.ReasonPhrase);
                if (!risposta.IsSuccessStatusCode)
                {
                    throw new Exception((int)risposta.StatusCode + " " + risposta.ReasonPhrase);
                }
                return risposta.Content.ReadAsStringAsync().Result.Trim();
            }
        }
    }
}
