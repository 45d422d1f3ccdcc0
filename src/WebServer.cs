/*
 * Serves the call log through websocket-sharp servers held in static fields and started, stopped
 * and restarted under ServerLock. Every GET or POST on either web port goes through Handle. Handle
 * answers ACME challenges and call uploads first, may redirect plain GETs to HTTPS, then checks
 * the Basic login before routing to media files, JSON API, export or static www files. ToCallItem
 * builds the rows for both the API and the broadcasts, using the display format read at each
 * request. Uploads are parsed by ReadMultipart, saved under CallUploadLock, then handed to the
 * database, notifications, transcription and streams.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using WebSocketSharp.Server;

namespace Trunking_Recorder
{
    /// <summary>
    /// The web call log: HTTP, HTTPS and the websocket live updates.
    /// One HttpServer per web port serves the page, the media files and the JSON calls; one
    /// WebSocketServer per websocket port pushes new calls and call updates to open pages.
    /// </summary>
    public static class WebServer
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Read once into a local by each /api/inprogress request; while it is null that endpoint
        /// answers an empty list.
        /// </summary>
        public static Recording Recording { get; set; }

        /// <summary>
        /// Guards the four server fields and HTTPSCert in Start, StartSecure, Stop and Restart;
        /// Broadcast and Handle read those fields without it.
        /// </summary>
        private static readonly object ServerLock = new object();
        private static HttpServer HTTPServer;
        private static HttpServer HTTPSServer;
        private static WebSocketServer WSServer;
        private static WebSocketServer WSSServer;
        /// <summary>
        /// Set only after both secure servers have started and cleared on failure or Stop, so it is
        /// non-null only while HTTPS runs.
        /// </summary>
        private static X509Certificate2 HTTPSCert;

        /// <summary>
        /// Handed to the page in its settings and checked when a websocket opens, so that only a
        /// page the web server has served (past its login) receives the live calls.
        /// </summary>
        private static readonly string SocketKey = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Maps each token to its key authorization; it is locked on itself because
        /// SetAcmeChallenge writes it and Handle reads it.
        /// </summary>
        private static readonly Dictionary<string, string> AcmeChallenges = new Dictionary<string, string>();

        /// <summary>
        /// Both websocket servers register CallSocket at this path, and Broadcast finds the
        /// sessions by the same path.
        /// </summary>
        private const string SocketPath = "/calls";

        public static X509Certificate2 GetHTTPSCert { get { return HTTPSCert; } }

        /// <summary>
        /// Starts the plain web server, then the plain websocket server; if either throws, both are
        /// stopped and cleared so no half-started pair remains, and false goes to the caller.
        /// </summary>
        public static bool Start()
        {
            lock (ServerLock)
            {
                try
                {
                    HTTPServer = CreateServer(Settings.HTTPServerPort, false);
                    HTTPServer.Start();
                    WSServer = new WebSocketServer(Settings.WebsocketPort, false);
                    WSServer.AddWebSocketService<CallSocket>(SocketPath);
                    WSServer.Start();
                    log.DebugFormat("HTTP server started on port '{0}', websocket on port '{1}'", Settings.HTTPServerPort, Settings.WebsocketPort);
                    return true;
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Error starting HTTP server: '{0}'", ex.Message);
                    StopServer(ref HTTPServer);
                    StopSocket(ref WSServer);
                    return false;
                }
            }
        }

        public static bool StartSecure()
        {
            lock (ServerLock)
            {
                try
                {
                    // The certificate is loaded before any server is created, so a wrong PFX path
                    // or password fails before a port is opened.
                    X509Certificate2 Cert = new X509Certificate2(Settings.HTTPSecureCertPFXPath, Settings.HTTPSecureCertPFXPass);
                    HTTPSServer = CreateServer(Settings.HTTPSecureServerPort, true);
                    HTTPSServer.SslConfiguration.ServerCertificate = Cert;
                    // Both secure servers share the one certificate and accept only TLS 1.2.
                    HTTPSServer.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                    HTTPSServer.Start();
                    WSSServer = new WebSocketServer(Settings.WebsocketSecurePort, true);
                    WSSServer.SslConfiguration.ServerCertificate = Cert;
                    WSSServer.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                    WSSServer.AddWebSocketService<CallSocket>(SocketPath);
                    WSSServer.Start();
                    HTTPSCert = Cert;
                    log.DebugFormat("HTTPS server started on port '{0}', websocket on port '{1}', certificate '{2}'", Settings.HTTPSecureServerPort, Settings.WebsocketSecurePort, Cert.Subject);
                    return true;
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Error starting HTTPS server: '{0}'", ex.Message);
                    StopServer(ref HTTPSServer);
                    StopSocket(ref WSSServer);
                    HTTPSCert = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Also called from Restart while ServerLock is already held; the lock is re-entrant for
        /// the same thread, so this does not block.
        /// </summary>
        public static void Stop()
        {
            lock (ServerLock)
            {
                StopServer(ref HTTPServer);
                StopServer(ref HTTPSServer);
                StopSocket(ref WSServer);
                StopSocket(ref WSSServer);
                HTTPSCert = null;
            }
        }

        /// <summary>
        /// Starts again what was running; StartSecure reads the PFX file again.
        /// </summary>
        public static void Restart()
        {
            lock (ServerLock)
            {
                // Which servers ran is read before Stop clears the fields; a server that was off
                // stays off.
                bool WasHTTP = HTTPServer != null;
                bool WasHTTPS = HTTPSServer != null;
                Stop();
                if (WasHTTP && !Start())
                {
                    log.ErrorFormat("Unable to restart HTTP server on port '{0}'", Settings.HTTPServerPort);
                }
                if (WasHTTPS && !StartSecure())
                {
                    log.ErrorFormat("Unable to restart HTTPS server on port '{0}'", Settings.HTTPSecureServerPort);
                }
            }
        }

        /// <summary>
        /// The answer to an ACME HTTP-01 challenge, served at /.well-known/acme-challenge/token on
        /// the web ports until it is replaced.
        /// </summary>
        public static void SetAcmeChallenge(string Token, string KeyAuthz)
        {
            lock (AcmeChallenges)
            {
                // A second call with the same token replaces the earlier answer.
                AcmeChallenges[Token] = KeyAuthz;
            }
        }

        /// <summary>
        /// Never throws: it runs inside the callers' database insert try blocks.
        /// </summary>
        public static void BroadcastCall(RecordingDatabase Call)
        {
            Broadcast("call", Call);
        }

        public static void BroadcastCallUpdate(RecordingDatabase Call)
        {
            Broadcast("update", Call);
        }

        private static void Broadcast(string Type, RecordingDatabase Call)
        {
            try
            {
                // Each field is read once into a local, so a Stop on another thread between the
                // null test and the send cannot change which server is used.
                WebSocketServer Plain = WSServer;
                WebSocketServer Secure = WSSServer;
                if (Plain == null && Secure == null)
                {
                    return;
                }
                // The message is serialized once and sent to both servers; type is "call" from
                // BroadcastCall or "update" from BroadcastCallUpdate.
                string Message = JsonConvert.SerializeObject(new SocketMessage { type = Type, call = ToCallItem(Call, DisplayFormat()) });
                if (Plain != null)
                {
                    Plain.WebSocketServices[SocketPath].Sessions.BroadcastAsync(Message, null);
                }
                if (Secure != null)
                {
                    Secure.WebSocketServices[SocketPath].Sessions.BroadcastAsync(Message, null);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error broadcasting call to web pages: '{0}'", ex.Message);
            }
        }

        /// <summary>
        /// The extension is given with its dot, as Path.GetExtension returns it; anything unknown
        /// is sent as application/octet-stream.
        /// </summary>
        public static string GetMimeType(string Extension)
        {
            // Null counts as no extension and the match ignores case, so ".MP3" also gives
            // audio/mpeg.
            switch ((Extension ?? "").ToLowerInvariant())
            {
                case ".mp3": return "audio/mpeg";
                case ".wav": return "audio/wav";
                case ".srt": return "text/plain";
                case ".html": return "text/html";
                case ".js": return "application/javascript";
                case ".css": return "text/css";
                case ".json": return "application/json";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Call rows as the web page holds them.
        /// </summary>
        public class CallData
        {
            /// <summary>
            /// Filled from the JSON body of an export request in ExportCalls.
            /// </summary>
            public List<CallItem> data { get; set; }
        }

        /// <summary>
        /// One row of the call log. The first 21 values after CallID are the page's columns in the
        /// order of the HTTPDefaultColumns slots; AudioFilename is the /media/ link of the audio.
        /// </summary>
        public class CallItem
        {
            public long CallID { get; set; }
            /// <summary>
            /// Milliseconds since the Unix epoch, with the stored start taken as UTC.
            /// </summary>
            public long StartTime { get; set; }
            public string Target { get; set; }
            public string TargetLabel { get; set; }
            public string Source { get; set; }
            public string SourceLabel { get; set; }
            /// <summary>
            /// Seconds, rounded to one decimal.
            /// </summary>
            public double CallLength { get; set; }
            public string VoiceType { get; set; }
            public string CallType { get; set; }
            public string Site { get; set; }
            public string SystemID { get; set; }
            public string SystemType { get; set; }
            /// <summary>
            /// Seconds into the audio file where this call begins, taken from StartPositionSec.
            /// </summary>
            public double AudioStartPos { get; set; }
            public string LCN { get; set; }
            public string Receiver { get; set; }
            public string Filename { get; set; }
            public string SiteLabel { get; set; }
            public string Frequency { get; set; }
            public string TargetTag { get; set; }
            public string SourceTag { get; set; }
            public string SystemLabel { get; set; }
            public string CallText { get; set; }
            /// <summary>
            /// Stays null when the call has no file name.
            /// </summary>
            public string AudioFilename { get; set; }
        }

        public class SocketMessage
        {
            /// <summary>
            /// Either "call" or "update", set by Broadcast.
            /// </summary>
            public string type { get; set; }
            public CallItem call { get; set; }
        }

        public class CallPage
        {
            /// <summary>
            /// The number of matching calls, capped at WebCallRowsTotalMax; data holds only the
            /// requested page.
            /// </summary>
            public int total { get; set; }
            public List<CallItem> data { get; set; }
        }

        /// <summary>
        /// Pushes nothing of its own: the server broadcasts to every open session. A session
        /// without the page's key is closed.
        /// </summary>
        public class CallSocket : WebSocketBehavior
        {
            protected override void OnOpen()
            {
                // A missing key reads as null and fails the comparison too, so that session is
                // closed as well.
                if (Context.QueryString["key"] != SocketKey)
                {
                    Context.WebSocket.Close();
                }
            }
        }

        internal static CallItem ToCallItem(RecordingDatabase Call, int Format)
        {
            // A call without talkgroup info still yields a row, built from an empty talkgroup.
            talkgroup TG = Call.TalkGroupInfo ?? new talkgroup();
            // SpecifyKind relabels the start as UTC without shifting it, so one second past the
            // epoch gives 1000. Several targets are each formatted, duplicates removed, then
            // joined with ", ". AwayFromZero rounds 2.25 s to 2.3, not 2.2.
            CallItem Item = new CallItem
            {
                CallID = Call.CallID,
                StartTime = (long)(DateTime.SpecifyKind(Call.StartTime, DateTimeKind.Utc) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds,
                Target = string.Join(", ", TG.CallTargets.Select(t => FormatID(t.targetid, Format, true)).Distinct()),
                TargetLabel = TG.targetlabellist,
                Source = FormatID(TG.sourceid, Format, false),
                SourceLabel = TG.sourcelabel,
                CallLength = Math.Round(Call.CallDuration, 1, MidpointRounding.AwayFromZero),
                VoiceType = TG.voiceservice,
                CallType = TG.calltype,
                Site = TG.siteid,
                SystemID = TG.systemid,
                SystemType = TG.systemtype,
                AudioStartPos = Call.StartPositionSec.TotalSeconds,
                LCN = TG.lcn,
                Receiver = TG.receiver,
                Filename = Call.Filename,
                SiteLabel = TG.sitelabel,
                Frequency = TG.frequency,
                TargetTag = TG.targettag,
                SourceTag = TG.sourcetag,
                SystemLabel = TG.systemlabel,
                CallText = Call.CallText
            };
            // Backslashes become slashes before escaping, so a stored "day\a b+c.mp3" becomes
            // "/media/day/a%20b%2Bc.mp3".
            if (Call.Filename != null)
            {
                // Each path segment is escaped, so "+" travels as %2B and Export's UrlDecode
                // gives it back unchanged.
                Item.AudioFilename = "/media/" + string.Join("/", Call.Filename.Replace('\\', '/').Split('/').Select(s => Uri.EscapeDataString(s)));
            }
            return Item;
        }

        /// <summary>
        /// 0 Decimal (as stored), 1 Hexadecimal, 2 Fleet. Fleet shows a talkgroup as
        /// agency-fleet and subfleet with the common 4/4/3 bit split (1234 gives "09-102"); radio
        /// IDs stay decimal there. An ID that is not a decimal number is shown as it is.
        /// </summary>
        internal static string FormatID(string ID, int Format, bool Group)
        {
            long n;
            // Null, format 0, or text with a sign, spaces or other non-digits fails
            // NumberStyles.None and is returned unchanged, so "-5" or " 12" stay as sent.
            if (ID == null || Format == 0 || !long.TryParse(ID, NumberStyles.None, CultureInfo.InvariantCulture, out n))
            {
                return ID;
            }
            if (Format == 1)
            {
                // Upper-case hexadecimal without a prefix: 1234 gives "4D2".
                return n.ToString("X");
            }
            if (Group)
            {
                // The agency is every bit above the low seven, so an ID of 12800 or more gives an
                // agency of three digits (12800 gives "100-000").
                return string.Format("{0:00}-{1:00}{2}", n >> 7, (n >> 3) & 15, n & 7);
            }
            return ID;
        }

        /// <summary>
        /// The full path of a /media/ link (or any web path) under Folder, or null when it
        /// resolves outside it.
        /// </summary>
        internal static string LocalPath(string Folder, string UrlPath)
        {
            // The path is decoded before the combine and the folder check, so an encoded ".." is
            // judged in its decoded form.
            string Relative = HttpUtility.UrlDecode(UrlPath).TrimStart('/');
            string FullPath = Path.Combine(Folder, Relative);
            // An empty relative path, meaning the folder itself, also gives null.
            if (Relative.Length == 0 || !Export.IsInsideFolder(FullPath, Folder))
            {
                return null;
            }
            return FullPath;
        }

        /// <summary>
        /// Splits a multipart/form-data body into its fields: name -> (file name or null, bytes).
        /// </summary>
        internal static Dictionary<string, KeyValuePair<string, byte[]>> ReadMultipart(byte[] Body, string ContentType)
        {
            Dictionary<string, KeyValuePair<string, byte[]>> Fields = new Dictionary<string, KeyValuePair<string, byte[]>>();
            // The boundary comes from the boundary= parameter of the Content-Type with any quotes
            // removed; with none, First throws and ReceiveCallUpload answers 400.
            string Boundary = ContentType.Split(';').Select(p => p.Trim()).First(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase)).Substring(9).Trim('"');
            byte[] Delimiter = Encoding.ASCII.GetBytes("--" + Boundary);
            int Pos = IndexOf(Body, Delimiter, 0);
            while (Pos >= 0)
            {
                int PartStart = Pos + Delimiter.Length;
                // A delimiter followed by "--" is the closing one; a delimiter too close to the
                // end of the body also stops the parse.
                if (PartStart + 2 > Body.Length || (Body[PartStart] == '-' && Body[PartStart + 1] == '-'))
                {
                    break;
                }
                // Skips the CRLF that ends the delimiter line.
                PartStart += 2;
                // The part ends at the CRLF before the next delimiter, and that CRLF is not part
                // of the data.
                int Next = IndexOf(Body, Encoding.ASCII.GetBytes("\r\n--" + Boundary), PartStart);
                int HeaderEnd = IndexOf(Body, Encoding.ASCII.GetBytes("\r\n\r\n"), PartStart);
                // A part with no blank line before the next delimiter, or a body cut short, ends
                // the parse with the fields read so far.
                if (Next < 0 || HeaderEnd < 0 || HeaderEnd > Next)
                {
                    break;
                }
                string Headers = Encoding.UTF8.GetString(Body, PartStart, HeaderEnd - PartStart);
                string Name = HeaderValue(Headers, "name");
                if (Name != null)
                {
                    // Data runs from after the blank line to just before the next delimiter's
                    // CRLF: headers ending at offset 40 and the next delimiter at 100 give 56
                    // bytes from offset 44.
                    byte[] Data = new byte[Next - (HeaderEnd + 4)];
                    Array.Copy(Body, HeaderEnd + 4, Data, 0, Data.Length);
                    // A repeated field name keeps its last part, and a part without filename gets
                    // a null file name; parts with no name are skipped.
                    Fields[Name] = new KeyValuePair<string, byte[]>(HeaderValue(Headers, "filename"), Data);
                }
                // Next points at the CRLF, so skipping two bytes lands on the next delimiter's
                // "--" for the next round.
                Pos = Next + 2;
            }
            return Fields;
        }

        /// <summary>
        /// The pattern needs ";" or a space before the key, so looking up "name" does not match
        /// inside "filename=".
        /// </summary>
        private static string HeaderValue(string Headers, string Key)
        {
            // Quoted or not: .NET's MultipartFormDataContent (under RestSharp) may leave the quotes out.
            Match m = Regex.Match(Headers, "[; ]" + Key + "=(?:\"([^\"]*)\"|([^;\r\n]*))", RegexOptions.IgnoreCase);
            // Group 1 is the quoted form, kept exactly; group 2 is the bare form, trimmed. An
            // absent key gives null.
            return m.Success ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value.Trim()) : null;
        }

        /// <summary>
        /// A plain byte-by-byte search from Start; it returns -1 when nothing is found, including
        /// when Find is longer than what is left of Data.
        /// </summary>
        private static int IndexOf(byte[] Data, byte[] Find, int Start)
        {
            for (int i = Start; i <= Data.Length - Find.Length; i++)
            {
                int j = 0;
                while (j < Find.Length && Data[i + j] == Find[j])
                {
                    j++;
                }
                if (j == Find.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// With no display format selected, IDs are shown as stored (format 0).
        /// </summary>
        private static int DisplayFormat()
        {
            ConfigureRate Format = Settings.SelectedDisplayFormat;
            return Format != null ? Format.Rate : 0;
        }

        /// <summary>
        /// GET and POST both go to Handle; Secure tells Handle which port the request came on,
        /// which decides the HTTPS redirect.
        /// </summary>
        private static HttpServer CreateServer(int Port, bool Secure)
        {
            HttpServer Server = new HttpServer(IPAddress.Any, Port, Secure);
            Server.OnGet += (sender, e) => Handle(e, Secure);
            Server.OnPost += (sender, e) => Handle(e, Secure);
            return Server;
        }

        /// <summary>
        /// Takes the field by ref so it ends up null even when Stop throws; the error is only
        /// logged.
        /// </summary>
        private static void StopServer(ref HttpServer Server)
        {
            if (Server != null)
            {
                try
                {
                    Server.Stop();
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Error stopping web server: '{0}'", ex.Message);
                }
                Server = null;
            }
        }

        private static void StopSocket(ref WebSocketServer Server)
        {
            if (Server != null)
            {
                try
                {
                    Server.Stop();
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Error stopping websocket server: '{0}'", ex.Message);
                }
                Server = null;
            }
        }

        private static void Handle(HttpRequestEventArgs e, bool Secure)
        {
            WebSocketSharp.Net.HttpListenerRequest Request = e.Request;
            WebSocketSharp.Net.HttpListenerResponse Response = e.Response;
            // The query string is cut off for routing; handlers read it from Request.QueryString.
            string UrlPath = Request.RawUrl.Split('?')[0];
            try
            {
                // Answered before the redirect and the login, so the challenge is served on the
                // plain port without credentials; 28 is the prefix length, which leaves just the
                // token.
                if (Request.HttpMethod == "GET" && UrlPath.StartsWith("/.well-known/acme-challenge/"))
                {
                    string KeyAuthz;
                    lock (AcmeChallenges)
                    {
                        AcmeChallenges.TryGetValue(UrlPath.Substring(28), out KeyAuthz);
                    }
                    if (KeyAuthz == null)
                    {
                        Reply(Response, 404, "text/plain", "Not found");
                    }
                    else
                    {
                        Reply(Response, 200, "text/plain", KeyAuthz);
                    }
                    return;
                }

                // Uploads are handled before the login because they carry their own key in the
                // form.
                if (Request.HttpMethod == "POST" && UrlPath == "/api/callupload")
                {
                    ReceiveCallUpload(Request, Response);
                    return;
                }

                // Only GETs on the plain port are redirected, and only while the HTTPS server
                // runs; any other request there goes on to the login and routing.
                if (!Secure && Request.HttpMethod == "GET" && Settings.HTTPSecureServerRedirect && HTTPSServer != null)
                {
                    // The port is left out of the URL when it is 443, the https default.
                    string Port = Settings.HTTPSecureServerPort != 443 ? ":" + Settings.HTTPSecureServerPort : "";
                    Response.Redirect(string.Format("https://{0}{1}{2}", Request.Url.Host, Port, Request.RawUrl));
                    Response.Close();
                    return;
                }

                // The viewer login guards the whole page; the admin login guards the export, the
                // one request that writes files on this computer.
                int Role = Login(Request);
                // The admin login is required only when admin is enabled; with both logins off
                // every route is open. An admin (role 2) also passes the viewer test.
                bool NeedAdmin = UrlPath == "/api/export" && Settings.HTTPServerAdminEnabled;
                if ((NeedAdmin && Role < 2) || (Settings.HTTPServerPasswordEnabled && Role < 1))
                {
                    // Replacing the headers with ChallengeHeaders makes the 401 carry
                    // WWW-Authenticate, so a browser asks for the login.
                    Response.Headers = new ChallengeHeaders();
                    Reply(Response, 401, "text/plain", "Login required");
                    return;
                }

                if (Request.HttpMethod == "POST" && UrlPath == "/api/export")
                {
                    ExportCalls(Request, Response);
                }
                else if (Request.HttpMethod != "GET")
                {
                    // Every other POST is refused here, after the login check.
                    Reply(Response, 405, "text/plain", "Method not allowed");
                }
                else if (UrlPath.StartsWith("/media/"))
                {
                    // Substring(6) keeps the slash before the rest, which LocalPath trims; a path
                    // outside the audio folder gives null and then 404.
                    SendFile(Request, Response, LocalPath(Settings.AudioOutputFolder, UrlPath.Substring(6)));
                }
                else if (UrlPath == "/api/config")
                {
                    ReplyJson(Response, PageSettings());
                }
                else if (UrlPath == "/api/calls")
                {
                    ReplyJson(Response, SearchCalls(Request.QueryString));
                }
                else if (UrlPath == "/api/favorites")
                {
                    // Each favorite group sends only its label and four fields per member.
                    ReplyJson(Response, Favorites.FavoriteGroups().Select(g => new { g.Label, Members = g.GroupMembers.Select(m => new { m.targetid, m.targetlabel, m.targettag, m.systemid }) }));
                }
                else if (UrlPath == "/api/inprogress")
                {
                    Recording Current = Recording;
                    int Format = DisplayFormat();
                    // Calls with a negative recording device number are left out.
                    List<CallItem> Calls = Current == null ? new List<CallItem>() : Current.InProgress().Where(c => c.RecordingDeviceNumber >= 0).Select(c => ToCallItem(c, Format)).ToList();
                    ReplyJson(Response, Calls);
                }
                else
                {
                    string WebFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www");
                    // "/" serves index.html from the www folder beside the program.
                    SendFile(Request, Response, LocalPath(WebFolder, UrlPath == "/" ? "/index.html" : UrlPath));
                }
            }
            catch (Exception ex)
            {
                // The 500 reply is tried in its own try because the response may already be
                // written or closed.
                log.ErrorFormat("Error answering web request '{0}': '{1}'", Request.RawUrl, ex.Message);
                try
                {
                    Reply(Response, 500, "text/plain", "Internal server error");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 0 no valid login, 1 viewer, 2 admin (the admin login also opens the viewer pages).
        /// </summary>
        private static int Login(WebSocketSharp.Net.HttpListenerRequest Request)
        {
            string Header = Request.Headers["Authorization"];
            // Only the Basic scheme is read; anything else counts as no login.
            if (Header == null || !Header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            string[] Credentials;
            try
            {
                // The split count of 2 leaves any ":" inside the password; bad Base64 gives 0.
                Credentials = Encoding.UTF8.GetString(Convert.FromBase64String(Header.Substring(6).Trim())).Split(new char[] { ':' }, 2);
            }
            catch (FormatException)
            {
                return 0;
            }
            if (Credentials.Length != 2)
            {
                return 0;
            }
            // Admin is tested first, so credentials set the same for both logins give role 2.
            // NetworkCredential turns the stored SecureString into plain text for the comparison.
            if (Settings.HTTPServerAdminEnabled && Credentials[0] == Settings.HTTPServerAdminUsername && Credentials[1] == new NetworkCredential("", Settings.HTTPServerAdminPassword).Password)
            {
                return 2;
            }
            if (Settings.HTTPServerPasswordEnabled && Credentials[0] == Settings.HTTPServerUsername && Credentials[1] == new NetworkCredential("", Settings.HTTPServerPassword).Password)
            {
                return 1;
            }
            return 0;
        }

        private static object PageSettings()
        {
            // One CSS mode for each of the 21 column slots; an unset slot uses mode 6.
            string[] Columns = new string[21];
            for (int i = 0; i < Columns.Length; i++)
            {
                ConfigureRate Mode = Settings.GetSelectedHTTPColummMode(i);
                Columns[i] = Settings.GetHTTPColummCSSMode(Mode != null ? Mode.Rate : 6);
            }
            // The page gets both websocket ports and the socket key here; this answer is behind
            // the viewer login whenever that login is on.
            return new
            {
                columns = Columns,
                theme = Settings.HTTPDefaultTheme == 1 ? "night" : "light",
                nowplaying = new { tag = Settings.HTTPNowPlayingTag, target = Settings.HTTPNowPlayingTarget, datetime = Settings.HTTPNowPlayingDateTime, source = Settings.HTTPNowPlayingSource },
                wsport = Settings.WebsocketPort,
                wssport = Settings.WebsocketSecurePort,
                wskey = SocketKey,
                rowsmax = Settings.WebCallRowsTotalMax
            };
        }

        /// <summary>
        /// Query: tg, src, sys, site (comma lists), from, to (ISO, UTC), text, start, length. The
        /// page of rows never reaches past WebCallRowsTotalMax.
        /// </summary>
        private static CallPage SearchCalls(System.Collections.Specialized.NameValueCollection Query)
        {
            int Max = Settings.WebCallRowsTotalMax;
            // A negative or unreadable start becomes 0, an unreadable length becomes 100, and the
            // length is cut so start plus length never passes Max: with Max 1000 and start 950,
            // 100 becomes 50.
            int Start = Math.Max(0, ToInt(Query["start"], 0));
            int Length = Math.Min(ToInt(Query["length"], 100), Max - Start);
            CallPage Page = new CallPage { total = 0, data = new List<CallItem>() };
            // A start at or past Max, or a length of 0 or less, returns an empty page with total 0
            // without querying.
            if (Length <= 0)
            {
                return Page;
            }
            CallCollection Calls = Database.Manager.SelectCalls(ToList(Query["tg"]), ToList(Query["src"]), ToList(Query["sys"]), ToList(Query["site"]), ToDate(Query["from"]), ToDate(Query["to"]), string.IsNullOrEmpty(Query["text"]) ? null : Query["text"], Start, Length);
            int Format = DisplayFormat();
            Page.total = Math.Min(Calls.TotalCalls, Max);
            // Rows are returned ordered by the collection's key.
            Page.data = Calls.SelectedCalls.OrderBy(c => c.Key).Select(c => ToCallItem(c.Value, Format)).ToList();
            return Page;
        }

        private static int ToInt(string Value, int Default)
        {
            int n;
            return int.TryParse(Value, out n) ? n : Default;
        }

        private static List<string> ToList(string Value)
        {
            // "1, 2,,3" gives 1, 2 and 3; null or empty text gives an empty list, never null.
            return (Value ?? "").Split(',').Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        }

        private static DateTime? ToDate(string Value)
        {
            DateTime d;
            // A time without an offset is taken as UTC, and one with an offset is converted to
            // UTC; null or unreadable text gives null.
            if (DateTime.TryParse(Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
            {
                return d;
            }
            return null;
        }

        /// <summary>
        /// Body: the picked rows as CallData JSON; query: name of the export file.
        /// </summary>
        private static void ExportCalls(WebSocketSharp.Net.HttpListenerRequest Request, WebSocketSharp.Net.HttpListenerResponse Response)
        {
            string Body;
            using (StreamReader Reader = new StreamReader(Request.InputStream, Encoding.UTF8))
            {
                Body = Reader.ReadToEnd();
            }
            // Malformed JSON makes the deserializer throw, which Handle answers with 500; an empty
            // body gives null and so 400.
            CallData Calls = JsonConvert.DeserializeObject<CallData>(Body);
            string Name = Request.QueryString["name"];
            if (Calls == null || Calls.data == null || Calls.data.Count == 0 || string.IsNullOrEmpty(Name))
            {
                Reply(Response, 400, "text/plain", "No calls picked");
                return;
            }
            Export.Results Result;
            try
            {
                // Only an InvalidOperationException from the export becomes a failed result; other
                // exceptions reach Handle.
                Result = new Export().Calls(Calls, Name, Settings.AudioOutputFolder);
            }
            catch (InvalidOperationException ex)
            {
                log.ErrorFormat("Error exporting calls: '{0}'", ex.Message);
                Result = new Export.Results { success = Export.exportsuccess.False };
            }
            ReplyJson(Response, Result);
        }

        private static void SendFile(WebSocketSharp.Net.HttpListenerRequest Request, WebSocketSharp.Net.HttpListenerResponse Response, string FullPath)
        {
            if (FullPath == null || !File.Exists(FullPath))
            {
                Reply(Response, 404, "text/plain", "Not found");
                return;
            }
            // Files still being written are open in the recorder, so they are read shared.
            byte[] Data;
            // Delete sharing also lets the file be deleted while it is being read.
            using (FileStream Stream = new FileStream(FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // The whole file is read into memory before any byte is sent.
                Data = new byte[Stream.Length];
                int Read = 0;
                while (Read < Data.Length)
                {
                    int n = Stream.Read(Data, Read, Data.Length - Read);
                    if (n == 0)
                    {
                        break;
                    }
                    Read += n;
                }
            }
            // One byte range ("bytes=a-b") so that the player can seek to a call inside a
            // shared conversation file.
            long From = 0, To = Data.Length - 1;
            int Status = 200;
            string Range = Request.Headers["Range"];
            if (Range != null && Range.StartsWith("bytes=") && Data.Length > 0)
            {
                // Only the first range of a list is used.
                string[] Bounds = Range.Substring(6).Split(',')[0].Split('-');
                long a, b;
                // "bytes=100-" serves from 100 to the end, and an end before the start or past the
                // file also runs to the end; a suffix such as "bytes=-500" or a start past the end
                // sends the whole file with 200.
                if (long.TryParse(Bounds[0], out a) && a < Data.Length)
                {
                    From = a;
                    if (Bounds.Length > 1 && long.TryParse(Bounds[1], out b) && b >= a && b < Data.Length)
                    {
                        To = b;
                    }
                    Status = 206;
                    Response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", From, To, Data.Length));
                }
            }
            Response.AddHeader("Accept-Ranges", "bytes");
            Response.StatusCode = Status;
            Response.ContentType = GetMimeType(Path.GetExtension(FullPath));
            // A 1000-byte file asked for "bytes=200-299" sends 100 bytes with "bytes
            // 200-299/1000".
            Response.ContentLength64 = Data.Length == 0 ? 0 : To - From + 1;
            if (Data.Length > 0)
            {
                Response.OutputStream.Write(Data, (int)From, (int)(To - From + 1));
            }
            Response.Close();
        }

        private static void ReplyJson(WebSocketSharp.Net.HttpListenerResponse Response, object Value)
        {
            Reply(Response, 200, "application/json", JsonConvert.SerializeObject(Value));
        }

        private static void Reply(WebSocketSharp.Net.HttpListenerResponse Response, int Status, string ContentType, string Text)
        {
            // Each reply closes the response, so each request path replies exactly once.
            byte[] Data = Encoding.UTF8.GetBytes(Text);
            Response.StatusCode = Status;
            Response.ContentType = ContentType + "; charset=utf-8";
            Response.ContentLength64 = Data.Length;
            Response.OutputStream.Write(Data, 0, Data.Length);
            Response.Close();
        }

        /// <summary>
        /// Held by ReceiveCallUpload from the duplicate check through to the reply.
        /// </summary>
        private static readonly object CallUploadLock = new object();

        // websocket-sharp refuses WWW-Authenticate through AddHeader (a restricted response header)
        private class ChallengeHeaders : WebSocketSharp.Net.WebHeaderCollection
        {
            public ChallengeHeaders()
            {
                // AddWithoutValidate skips the restricted-header check that AddHeader applies.
                AddWithoutValidate("WWW-Authenticate", "Basic realm=\"Call Log\"");
            }
        }

        /// <summary>
        /// A call sent by another program's call upload (upload type 2): multipart fields key,
        /// call (the RecordingDatabase JSON) and audio. Replies 200 with the call ID (0 when the
        /// insert was queued for a retry), 401 wrong key, 403 uploads off, 409 duplicate, 400 a
        /// call that cannot be read.
        /// </summary>
        private static void ReceiveCallUpload(WebSocketSharp.Net.HttpListenerRequest Request, WebSocketSharp.Net.HttpListenerResponse Response)
        {
            // Checked before the body is read, so a refused upload is never parsed.
            if (!Settings.APIAcceptCallUploads)
            {
                Reply(Response, 403, "text/plain", "Call uploads are not accepted");
                return;
            }
            Dictionary<string, KeyValuePair<string, byte[]>> Fields;
            RecordingDatabase CallInfo = null;
            try
            {
                byte[] Body;
                using (MemoryStream Stream = new MemoryStream())
                {
                    // The whole body is buffered before parsing.
                    Request.InputStream.CopyTo(Stream);
                    Body = Stream.ToArray();
                }
                Fields = ReadMultipart(Body, Request.ContentType);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Unable to read call upload: '{0}'", ex.Message);
                Reply(Response, 400, "text/plain", "Unreadable upload");
                return;
            }
            // The key field is decoded as UTF-8 and compared with the stored key.
            if (!Fields.ContainsKey("key") || Encoding.UTF8.GetString(Fields["key"].Value) != Settings.APICallUploadAuthKey)
            {
                log.ErrorFormat("Call upload from '{0}' refused, wrong key", Request.RemoteEndPoint);
                Reply(Response, 401, "text/plain", "Wrong key");
                return;
            }
            try
            {
                // A missing call field throws KeyNotFoundException here and, like bad JSON, leaves
                // CallInfo null for the 400 below.
                CallInfo = JsonConvert.DeserializeObject<RecordingDatabase>(Encoding.UTF8.GetString(Fields["call"].Value));
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Unable to read uploaded call: '{0}'", ex.Message);
            }
            // The audio part must have a file name, since its extension is used for the saved
            // file.
            if (CallInfo == null || CallInfo.TalkGroupInfo == null || !Fields.ContainsKey("audio") || string.IsNullOrEmpty(Fields["audio"].Key))
            {
                Reply(Response, 400, "text/plain", "Unreadable call");
                return;
            }

            // One upload at a time, as CallImport holds its lock: two copies of one call must not both pass the
            // duplicate check, and two calls of one name must not write one file
            lock (CallUploadLock)
            {
                // The recent calls were saved with a missing system ID as ""
                CallInfo.TalkGroupInfo.systemid = CallInfo.TalkGroupInfo.systemid ?? "";
                // A duplicate is refused before any file is written.
                if (IsDuplicate(CallInfo))
                {
                    Reply(Response, 409, "text/plain", "Duplicate call");
                    return;
                }

                // Labels this program already has stay; an ID it does not have yet keeps the uploaded label
                if (Settings.APICallUploadIgnoreLabelUpdates)
                {
                    Database.Manager.KeepStoredLabels(CallInfo.TalkGroupInfo, true);
                }

                // Named as an import names a call: custom naming first, then the default.
                string Extension = Path.GetExtension(Fields["audio"].Key).ToLower();
                // CreateFile with false is the custom naming; a null from it falls back to the
                // default naming, and null from both gives 500.
                string fileName = CallAudioOutput.CreateFile(CallInfo, false, Recording.IndividualFormat) ?? CallAudioOutput.CreateFile(CallInfo, true, Recording.IndividualFormat);
                if (fileName == null)
                {
                    Reply(Response, 500, "text/plain", "Unable to name the call audio");
                    return;
                }
                string FinalFileName = fileName + Extension;
                string SaveFilePath = Path.Combine(Settings.AudioOutputFolder, FinalFileName);
                // If the name is taken, a 17-digit local timestamp to the millisecond is added
                // before the extension, in the same subfolder.
                if (File.Exists(SaveFilePath))
                {
                    FinalFileName = Path.Combine(Path.GetDirectoryName(FinalFileName), string.Format("{0}_{1}{2}", Path.GetFileNameWithoutExtension(FinalFileName), TimeSynch.Now.ToString("yyyyMMddHHmmssfff"), Extension));
                    SaveFilePath = Path.Combine(Settings.AudioOutputFolder, FinalFileName);
                }
                // The name may include subfolders, which are created first.
                Directory.CreateDirectory(Path.GetDirectoryName(SaveFilePath));
                File.WriteAllBytes(SaveFilePath, Fields["audio"].Value);
                log.DebugFormat("Uploaded call saved to '{0}'", SaveFilePath);
                // The stored name is relative to the audio folder, the same way /media/ links are
                // resolved.
                CallInfo.Filename = FinalFileName;

                // Handed on as CallImport hands on an imported call.
                lock (Database.Manager.DBCallQueue)
                {
                    // Calls queued by earlier insert failures are saved first, in order; Dequeue
                    // follows only a successful insert, and the first failure stops the loop so
                    // the rest wait.
                    while (Database.Manager.DBCallQueue.Count > 0)
                    {
                        RecordingDatabase QueueCall = Database.Manager.DBCallQueue.Peek();
                        log.Debug(string.Format("Saving previous call to DB '{0}'", QueueCall.TalkGroupInfo.sourceid));
                        try
                        {
                            QueueCall.CallID = Database.Manager.InsertCall(QueueCall);
                            Notifications.AddCall(QueueCall);
                            Transcribe.AddCall(QueueCall);
                            Database.Manager.DBCallQueue.Dequeue();
                        }
                        catch (Exception ex)
                        {
                            log.Error(string.Format("Error saving queue call to Database, will retry later: {0}", ex.Message.Replace(Environment.NewLine, "-")));
                            break;
                        }
                    }
                }

                log.DebugFormat("Saving uploaded call to DB '{0}'", CallInfo.TalkGroupInfo.sourceid);
                try
                {
                    // The broadcast and notifications follow only a successful insert; on failure
                    // the call joins the retry queue, which the loop above drains on a later
                    // upload.
                    CallInfo.CallID = Database.Manager.InsertCall(CallInfo);
                    Notifications.AddCall(CallInfo);
                    Transcribe.AddCall(CallInfo);
                    BroadcastCall(CallInfo);
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Error saving call to Database, will retry later: {0}", ex.Message.Replace(Environment.NewLine, "-")));
                    lock (Database.Manager.DBCallQueue)
                    {
                        Database.Manager.DBCallQueue.Enqueue(CallInfo);
                    }
                }

                // The streams get the call whether or not the insert succeeded.
                CallStreams.AddCall(CallInfo);
                CallStreams.AddUploadCall(CallInfo);

                Reply(Response, 200, "text/plain", CallInfo.CallID.ToString());
            }
        }

        /// <summary>
        /// The duplicate test of the call import (CallImport.cs ImportCalls), against the recent
        /// calls.
        /// </summary>
        private static bool IsDuplicate(RecordingDatabase CallInfo)
        {
            if (!Settings.APIDuplicateCheckEnabled)
            {
                return false;
            }
            // The recent calls are copied into a list before the search.
            List<RecordingDatabase> RecentCalls = new List<RecordingDatabase>(Database.Manager.ListRecentCalls());
            log.DebugFormat("Recent Call list currently at '{0}'", RecentCalls.Count());
            // A candidate must match on system, target list, source, voice service and call type,
            // and also on site unless site is ignored.
            List<RecordingDatabase> Results = RecentCalls.FindAll(f => f.TalkGroupInfo.systemid == CallInfo.TalkGroupInfo.systemid
                    && f.TalkGroupInfo.targetidlist == CallInfo.TalkGroupInfo.targetidlist
                    && f.TalkGroupInfo.sourceid == CallInfo.TalkGroupInfo.sourceid
                    && f.TalkGroupInfo.voiceservice == CallInfo.TalkGroupInfo.voiceservice
                    && f.TalkGroupInfo.calltype == CallInfo.TalkGroupInfo.calltype
                    && (Settings.APIDuplicateCheckIgnoreSiteID || f.TalkGroupInfo.siteid == CallInfo.TalkGroupInfo.siteid));
            bool DuplicateFound = false;
            foreach (RecordingDatabase aRecord in Results)
            {
                TimeSpan ts = aRecord.StartTime - CallInfo.StartTime;
                var CallLengthDiff = aRecord.CallDuration - CallInfo.CallDuration;
                // Starts must be within APIDuplicateCheckOffsetMS, and durations, rounded to
                // hundredths, within the duration offset in seconds: with 500 ms, calls of 12.34 s
                // and 12.00 s differ by 0.34 and match.
                if (Math.Abs(ts.TotalMilliseconds) <= Settings.APIDuplicateCheckOffsetMS && Math.Round((Math.Abs(CallLengthDiff)), 2, MidpointRounding.AwayFromZero) <= Convert.ToDouble(Settings.APIDuplicateCheckDurationOffsetMS) / 1000)
                {
                    log.DebugFormat("Found duplicate - Existing CallID '{0}' is a duplicate, uploaded call will not be saved. Call Start Time diff = '{1}', Call length diff = '{2}'",
                        aRecord.CallID,
                        Math.Abs(ts.TotalMilliseconds),
                        Math.Round((Math.Abs(CallLengthDiff)), 2, MidpointRounding.AwayFromZero));
                    // The loop goes on after a match, so each matching record is logged.
                    DuplicateFound = true;
                }
            }
            return DuplicateFound;
        }
    }
}
