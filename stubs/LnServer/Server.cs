// Stand-in for the LN server (see Program.cs): the HTTP side of LN's web service
// (…/servlet/webservice, or …/<tenant>/LN/webservice behind the ION API) and of the ION API OAuth2
// endpoints the client's login calls. Listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace LnServer
{
    public sealed class Server : IDisposable
    {
        private const string SessionCookie = "LNSESSION";
        private const int TimeoutSeconds = 600;
        private const int TokenSeconds = 3600;

        private sealed class Session
        {
            public string User;
            public DateTime LastUsed;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly LnState _state;
        private readonly string _files;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, (string User, string RedirectUri)> _codes = new Dictionary<string, (string, string)>();
        private readonly Dictionary<string, (string User, DateTime Expires)> _accessTokens = new Dictionary<string, (string, DateTime)>();
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();

        public Server(string dataFile, string filesFolder)
        {
            _state = LnState.Load(dataFile);
            _files = _state.Files = filesFolder;
            Directory.CreateDirectory(_files);
        }

        public void Start(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                var path = request.Url.AbsolutePath;
                lock (_lock)
                {
                    if (path.EndsWith("/servlet/webservice") || path.EndsWith("/" + _state.Tenant + "/LN/webservice"))
                        WebService(request, body.ToArray(), response);
                    else if (path.EndsWith("/authorization.oauth2"))
                        Authorize(request, response);
                    else if (path.EndsWith("/token.oauth2"))
                        Token(request, body.ToArray(), response);
                    else if (path.EndsWith("/revoke_token.oauth2"))
                        Revoke(request, body.ToArray(), response);
                    else
                        Send(response, 404, "text/plain", "No such service: " + path);
                }
            }
            catch (Exception e)
            {
                SendError(response, 500, e.Message);
            }
            finally
            {
                response.Close();
            }
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, string text)
        {
            Send(response, status, contentType, Encoding.UTF8.GetBytes(text));
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        private static void SendXml(HttpListenerResponse response, XElement xml, int status = 200)
        {
            Send(response, status, "text/xml; charset=utf-8", xml.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>A technical error as the client reads it (ErrorResponse).</summary>
        private static void SendError(HttpListenerResponse response, int status, string message, bool disconnected = false)
        {
            SendXml(response, new XElement("error", new XElement("message", message), new XElement("disconnected", disconnected ? "true" : "false")), status);
        }

        // ---------------------------------------------------------------- web service

        private void WebService(HttpListenerRequest request, byte[] body, HttpListenerResponse response)
        {
            var method = request.QueryString["method"];
            var bearer = request.Headers["Authorization"]?.StartsWith("Bearer ") == true;
            var user = bearer ? BearerUser(request) : BasicUser(request);
            if (user == null)
            {
                SendError(response, 401, bearer ? "invalid or expired token" : "wrong username/password");
                return;
            }
            if (method == "connect")
            {
                Connect(request, user, response);
                return;
            }

            var cookie = request.Cookies[SessionCookie]?.Value ?? "";
            _sessions.TryGetValue(cookie, out var session);
            if (session != null && (session.User != user || DateTime.UtcNow - session.LastUsed > TimeSpan.FromSeconds(TimeoutSeconds)))
            {
                _sessions.Remove(cookie);
                session = null;
            }
            if (method == "disconnect")
            {
                _sessions.Remove(cookie);
                Send(response, 200, "text/plain", "");
                return;
            }
            if (session == null)
            {
                SendError(response, 500, "Session expired", true);
                return;
            }
            session.LastUsed = DateTime.UtcNow;

            switch (method)
            {
                case "ping":
                    Send(response, 200, "text/plain", "");
                    break;
                case "bdecall":
                    BdeCall(request, user, body, response);
                    break;
                case "dllcall":
                    DllCall(body, response);
                    break;
                case "file_upload":
                    var name = Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllBytes(Path.Combine(_files, name), body);
                    Send(response, 200, "text/plain", name);
                    break;
                case "file_download":
                    var file = Path.Combine(_files, Path.GetFileName(request.QueryString["filename"] ?? ""));
                    if (File.Exists(file))
                        Send(response, 200, "application/octet-stream", File.ReadAllBytes(file));
                    else
                        SendError(response, 500, "File " + request.QueryString["filename"] + " does not exist");
                    break;
                default:
                    SendError(response, 400, "Unknown method " + method);
                    break;
            }
        }

        private void Connect(HttpListenerRequest request, string user, HttpListenerResponse response)
        {
            var environment = request.QueryString["environment"];
            var company = request.QueryString["company"];
            if (environment != null && environment != _state.Environment)
            {
                SendError(response, 400, "Environment " + environment + " does not exist");
                return;
            }
            if (company != null && company != _state.Company.ToString())
            {
                SendError(response, 400, "Company " + company + " is not available");
                return;
            }
            var id = Guid.NewGuid().ToString("N");
            _sessions[id] = new Session { User = user, LastUsed = DateTime.UtcNow };
            response.AppendCookie(new Cookie(SessionCookie, id, "/"));
            SendXml(response, _state.ConnectResponse(user, TimeoutSeconds));
        }

        private void BdeCall(HttpListenerRequest request, string user, byte[] body, HttpListenerResponse response)
        {
            var bde = request.QueryString["bdename"];
            try
            {
                SendXml(response, _state.Bde(user, bde, request.QueryString["bdemethod"], XElement.Load(new MemoryStream(body))));
            }
            catch (BdeError e)
            {
                response.AddHeader("X-Dorveren-BDEException", "1");
                SendXml(response, new XElement("Result",
                    new XElement("messageCode", "standin.1"),
                    new XElement("messageType", "Error"),
                    new XElement("messageText", e.Message),
                    new XElement("messageSource", bde)));
            }
        }

        private void DllCall(byte[] body, HttpListenerResponse response)
        {
            var call = XElement.Load(new MemoryStream(body));
            var function = ((string)call.Element("method")).Trim();
            var arguments = call.Element("parameters")?.Elements().Select(e => e.Value).ToList() ?? new List<string>();
            string value;
            try
            {
                value = _state.Dll((string)call.Element("dll"), function, arguments);
            }
            catch (InvalidOperationException e)
            {
                SendXml(response, new XElement("error", new XElement("message", e.Message)));
                return;
            }
            // The return value sits in a wrapper element directly after <reply>.
            SendXml(response, value == null ? new XElement("reply")
                : new XElement("reply", new XElement("result", new XElement(function, value))));
        }

        // ---------------------------------------------------------------- authentication

        private string BasicUser(HttpListenerRequest request)
        {
            var (user, password) = BasicCredentials(request);
            return user != null && _state.CheckPassword(user, password) ? user : null;
        }

        private static (string, string) BasicCredentials(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic "))
            {
                return (null, null);
            }
            var text = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
            int colon = text.IndexOf(':');
            return colon < 0 ? (null, null) : (text.Substring(0, colon), text.Substring(colon + 1));
        }

        private string BearerUser(HttpListenerRequest request)
        {
            return _accessTokens.TryGetValue(request.Headers["Authorization"].Substring(7), out var token) && token.Expires > DateTime.UtcNow ? token.User : null;
        }

        /// <summary>The browser step of the code flow: the LN user signs in with HTTP Basic and is sent back with a code.</summary>
        private void Authorize(HttpListenerRequest request, HttpListenerResponse response)
        {
            var query = request.QueryString;
            var redirect = query["redirect_uri"];
            if (query["client_id"] != _state.ClientId || query["response_type"] != "code" || string.IsNullOrEmpty(redirect))
            {
                Send(response, 400, "text/plain", "invalid_request");
                return;
            }
            var user = BasicUser(request);
            if (user == null)
            {
                response.AddHeader("WWW-Authenticate", "Basic realm=\"LN\"");
                Send(response, 401, "text/plain", "Sign in with your LN user");
                return;
            }
            var code = Guid.NewGuid().ToString("N");
            _codes[code] = (user, redirect);
            response.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(query["state"] ?? ""));
            Send(response, 302, "text/plain", "");
        }

        private bool IsClient(HttpListenerRequest request)
        {
            var (id, secret) = BasicCredentials(request);
            return id != null && Uri.UnescapeDataString(id) == _state.ClientId && Uri.UnescapeDataString(secret) == _state.ClientSecret;
        }

        private void Token(HttpListenerRequest request, byte[] body, HttpListenerResponse response)
        {
            var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
            if (!IsClient(request))
            {
                Send(response, 401, "application/json", "{\"error\":\"invalid_client\"}");
                return;
            }
            string user = null;
            switch (form["grant_type"])
            {
                case "authorization_code":
                    if (_codes.Remove(form["code"] ?? "", out var code) && code.RedirectUri == form["redirect_uri"])
                        user = code.User;
                    break;
                case "refresh_token":
                    _refreshTokens.Remove(form["refresh_token"] ?? "", out user);
                    break;
                default:
                    Send(response, 400, "application/json", "{\"error\":\"unsupported_grant_type\"}");
                    return;
            }
            if (user == null)
            {
                Send(response, 400, "application/json", "{\"error\":\"invalid_grant\"}");
                return;
            }
            var access = Guid.NewGuid().ToString("N");
            var refresh = Guid.NewGuid().ToString("N");
            _accessTokens[access] = (user, DateTime.UtcNow.AddSeconds(TokenSeconds));
            _refreshTokens[refresh] = user;
            Send(response, 200, "application/json",
                "{\"access_token\":\"" + access + "\",\"token_type\":\"Bearer\",\"expires_in\":" + TokenSeconds + ",\"refresh_token\":\"" + refresh + "\"}");
        }

        private void Revoke(HttpListenerRequest request, byte[] body, HttpListenerResponse response)
        {
            if (!IsClient(request))
            {
                Send(response, 401, "application/json", "{\"error\":\"invalid_client\"}");
                return;
            }
            var token = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body))["token"] ?? "";
            _accessTokens.Remove(token);
            _refreshTokens.Remove(token);
            Send(response, 200, "text/plain", "");
        }
    }
}
