/*
 * Wraps a caller-supplied HttpClient to talk to a host-management REST API, a public-IP echo
 * service and DNS-over-HTTPS resolvers, turning each JSON reply into a small result object.
 * LoginAsync yields the API key, and callers then pass it to the account, host listing, host
 * creation and IP update calls, which send it in an X-Api-Key header. The client stores no key of
 * its own. Replies are read through ParseObject or ParseArray, which give null instead of
 * throwing. Every method except GetPublicIpAsync catches its exceptions and reports failure as
 * null, false, an empty list or an Error field.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TalnoTec
{
    /// <summary>
    /// Client per la API REST di evvanex.it, i resolver DNS over HTTPS e
    /// il servizio che ritorna l'IP pubblico del chiamante.
    /// </summary>
    public class EvvaNexApiClient
    {
        /// <summary>
        /// These public constants let callers build full host names and pick which resolver URL to
        /// pass to ResolveViaDohAsync.
        /// </summary>
        public  const string DomainSuffix    = ".evvanex.it";
        /// <summary>
        /// Either resolver URL goes in as resolverBaseUrl. Both serve the JSON answer format read
        /// by ResolveViaDohAsync.
        /// </summary>
        public  const string GoogleDoh       = "https://dns.google/resolve";
        public  const string CloudflareDoh   = "https://cloudflare-dns.com/dns-query";

        private const string ApiBaseUrl      = "https://api.evvanex.it";
        private const string WwwBaseUrl      = "https://www.evvanex.it";
        private const string IfconfigUrl     = "https://ifconfig.me/ip";

        /// <summary>
        /// The instance comes from the caller and is never disposed here, so its timeout, default
        /// headers and lifetime are the caller's concern.
        /// </summary>
        private readonly HttpClient http;

        public EvvaNexApiClient(HttpClient http)
        {
            this.http = http;
        }

        // ---------------------------------------------------------------
        // IP pubblico, versione e account
        // ---------------------------------------------------------------

        /// <summary>
        /// Ritorna l'IP pubblico del chiamante, così come visto da
        /// ifconfig.me. Lancia eccezione su errori di rete o risposta
        /// non valida.
        /// </summary>
        public async Task<string> GetPublicIpAsync()
        {
            // GetStringAsync throws on a non-success status, so HTTP errors reach the caller as
            // exceptions, just like network failures.
            string body = await http.GetStringAsync(IfconfigUrl);
            // Trim drops surrounding whitespace such as a trailing newline, which
            // IPAddress.TryParse would otherwise reject.
            string ip = body.Trim();
            IPAddress parsed;
            // Only IPv4 is accepted. An IPv6 reply such as 2001:db8::1 parses but has the
            // InterNetworkV6 family and throws, which matches the A-record-only lookups further
            // down.
            if (!IPAddress.TryParse(ip, out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
                throw new Exception("risposta non valida da ifconfig.me");
            return ip;
        }

        /// <summary>
        /// Ritorna versione, URL di download e note della versione
        /// disponibile. Ritorna null se il server non risponde o la
        /// risposta non è interpretabile.
        /// </summary>
        public async Task<UpdateInfo> GetUpdateInfoAsync()
        {
            // Network errors, HTTP errors (GetStringAsync throws on them) and conversion errors
            // all collapse to null, so callers cannot tell a missing version from an unreachable
            // server.
            try
            {
                string body = await http.GetStringAsync(ApiBaseUrl + "/desktop/version");
                Dictionary<string, object> d = ParseObject(body);
                if (d == null || !d.ContainsKey("version")) return null;
                Version v;
                // Version.TryParse needs two to four numeric parts. For example, 1.4.2 parses,
                // while 1 or v1.4 fail and yield null.
                if (!Version.TryParse(Convert.ToString(d["version"]), out v)) return null;
                // The url and notes fields are optional and stay null when the reply lacks them.
                return new UpdateInfo
                {
                    Version = v,
                    Url   = d.ContainsKey("url")   ? Convert.ToString(d["url"])   : null,
                    Notes = d.ContainsKey("notes") ? Convert.ToString(d["notes"]) : null
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Verifica la chiave API e ritorna info account, oppure null
        /// se la chiave non è valida o c'è un errore di rete.
        /// </summary>
        public async Task<AccountInfo> GetAccountAsync(string apiKey)
        {
            try
            {
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, ApiBaseUrl + "/desktop/account");
                // The key is sent only in this header. Nothing is cached between calls.
                req.Headers.Add("X-Api-Key", apiKey);
                HttpResponseMessage resp = await http.SendAsync(req);
                // Any non-2xx status, including a rejected key, gives null, the same result as a
                // network error.
                if (!resp.IsSuccessStatusCode) return null;
                string body = await resp.Content.ReadAsStringAsync();
                Dictionary<string, object> d = ParseObject(body);
                if (d == null) return null;
                // A missing hosts_count gives 0. A non-numeric value makes Convert.ToInt32 throw,
                // and the whole call then returns null.
                return new AccountInfo
                {
                    Email      = d.ContainsKey("email")       ? Convert.ToString(d["email"])       : null,
                    HostsCount = d.ContainsKey("hosts_count") ? Convert.ToInt32(d["hosts_count"])  : 0
                };
            }
            catch
            {
                return null;
            }
        }

        // ---------------------------------------------------------------
        // Login e gestione host
        // ---------------------------------------------------------------

        /// <summary>
        /// Login con email e password, restituisce la chiave API.
        /// </summary>
        public async Task<LoginResult> LoginAsync(string email, string password)
        {
            try
            {
                // The JSON body is built by concatenation, with both values passed through
                // JsonEscape so an embedded quote cannot end the string early.
                string payload = "{\"email\":\"" + JsonEscape(email) + "\",\"password\":\"" + JsonEscape(password) + "\"}";
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, ApiBaseUrl + "/desktop/login");
                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                HttpResponseMessage resp = await http.SendAsync(req);
                // The body is read before the status check because error replies also carry a JSON
                // message.
                string body = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    Dictionary<string, object> err = ParseObject(body);
                    // The server's Error field, with a capital E, is preferred. Without it the
                    // status code is shown instead, e.g. Login fallito (401).
                    string e = err != null && err.ContainsKey("Error")
                        ? Convert.ToString(err["Error"])
                        : "Login fallito (" + (int) resp.StatusCode + ")";
                    return new LoginResult { Success = false, Error = e };
                }

                Dictionary<string, object> d = ParseObject(body);
                if (d == null || !d.ContainsKey("api_key"))
                    return new LoginResult { Success = false, Error = "Risposta del server non valida" };

                // If the reply omits email, the address the user typed is returned instead.
                return new LoginResult
                {
                    Success = true,
                    ApiKey  = Convert.ToString(d["api_key"]),
                    Email   = d.ContainsKey("email") ? Convert.ToString(d["email"]) : email
                };
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result prefixed with the network-error text. This
                // includes the NullReferenceException from JsonEscape when email or password is
                // null.
                return new LoginResult { Success = false, Error = "Errore di rete: " + ex.Message };
            }
        }

        /// <summary>
        /// Lista hostname dell'account. Ritorna lista vuota in caso di
        /// errore o nessun host.
        /// </summary>
        public async Task<List<HostSummary>> ListHostsAsync(string apiKey)
        {
            // The list is created before the try, so the catch can still return whatever was
            // collected before an exception.
            List<HostSummary> result = new List<HostSummary>();
            try
            {
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, ApiBaseUrl + "/desktop/hosts");
                req.Headers.Add("X-Api-Key", apiKey);
                HttpResponseMessage resp = await http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return result;
                string body = await resp.Content.ReadAsStringAsync();

                object[] arr = ParseArray(body);
                if (arr == null) return result;
                foreach (object item in arr)
                {
                    Dictionary<string, object> h = item as Dictionary<string, object>;
                    // Entries that are not objects or lack a name are skipped rather than failing
                    // the whole list.
                    if (h == null || !h.ContainsKey("name")) continue;
                    // is_premium counts only when it converts to exactly 1, and a boolean true
                    // also converts to 1. A JSON null expire_date is checked explicitly because
                    // Convert.ToString(null) would give an empty string, not null.
                    result.Add(new HostSummary
                    {
                        Name      = Convert.ToString(h["name"]),
                        IsPremium = h.ContainsKey("is_premium") && Convert.ToInt32(h["is_premium"]) == 1,
                        ExpireDate = h.ContainsKey("expire_date") && h["expire_date"] != null
                            ? Convert.ToString(h["expire_date"]) : null
                    });
                }
            }
            catch
            {
                // ritorna quella parziale
            }
            // Non-2xx replies, a non-array body and exceptions all yield an empty or partial list,
            // never null.
            return result;
        }

        /// <summary>
        /// Crea un host con il nome indicato. Ritorna il risultato
        /// dell'operazione.
        /// </summary>
        public async Task<CreateHostResult> CreateHostAsync(string apiKey, string name)
        {
            try
            {
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, ApiBaseUrl + "/desktop/hosts");
                req.Headers.Add("X-Api-Key", apiKey);
                string payload = "{\"name\":\"" + JsonEscape(name) + "\"}";
                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                HttpResponseMessage resp = await http.SendAsync(req);
                // The body is read even on success, but only the status code decides the outcome.
                string body = await resp.Content.ReadAsStringAsync();
                if (resp.IsSuccessStatusCode)
                    return new CreateHostResult { Success = true };

                // Error text is extracted the same way as in LoginAsync, falling back to the
                // status code, e.g. Impossibile creare l'host (409).
                Dictionary<string, object> err = ParseObject(body);
                string e = err != null && err.ContainsKey("Error")
                    ? Convert.ToString(err["Error"])
                    : "Impossibile creare l'host (" + (int) resp.StatusCode + ")";
                return new CreateHostResult { Success = false, Error = e };
            }
            catch (Exception ex)
            {
                return new CreateHostResult { Success = false, Error = "Errore di rete: " + ex.Message };
            }
        }

        /// <summary>
        /// Aggiorna l'IP di un host.
        /// </summary>
        public async Task<bool> UpdateHostIpAsync(string apiKey, string hostname, string ip)
        {
            try
            {
                // The hostname goes into the path, so it is percent-escaped; "a b.evvanex.it"
                // becomes "a%20b.evvanex.it".
                string url = ApiBaseUrl + "/desktop/hosts/" + Uri.EscapeDataString(hostname);
                // The body carries only ip_address, because the host is identified by the path.
                string payload = "{\"ip_address\":\"" + ip + "\"}";
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Put, url);
                req.Headers.Add("X-Api-Key", apiKey);
                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                HttpResponseMessage resp = await http.SendAsync(req);
                // Only the status code matters. The reply body is never read, and any exception
                // gives false.
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Risoluzione FQDN
        // ---------------------------------------------------------------

        /// <summary>
        /// Risoluzione via resolver DoH pubblico (Google o Cloudflare),
        /// solo record A.
        /// </summary>
        public async Task<DnsLookupResult> ResolveViaDohAsync(string resolverBaseUrl, string fqdn)
        {
            try
            {
                // For example, the fqdn home.example gives ?name=home.example&type=A appended to
                // the resolver URL.
                string url = resolverBaseUrl + "?name=" + Uri.EscapeDataString(fqdn) + "&type=A";
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
                // Asks for the JSON answer format instead of binary DNS wire format.
                req.Headers.Add("Accept", "application/dns-json");
                HttpResponseMessage resp = await http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                    return new DnsLookupResult { Error = "HTTP " + (int) resp.StatusCode };
                string body = await resp.Content.ReadAsStringAsync();
                Dictionary<string, object> d = ParseObject(body);
                if (d == null) return new DnsLookupResult { Error = "risposta non leggibile" };

                List<string> addrs = new List<string>();
                if (d.ContainsKey("Answer"))
                {
                    object[] ans = d["Answer"] as object[];
                    if (ans != null)
                    {
                        foreach (object a in ans)
                        {
                            Dictionary<string, object> rec = a as Dictionary<string, object>;
                            // Answer can also hold CNAME records (type 5) along an alias chain.
                            // Only type 1 (A) entries are kept, so an alias yields just the final
                            // addresses.
                            if (rec != null && rec.ContainsKey("data") && rec.ContainsKey("type") && Convert.ToInt32(rec["type"]) == 1)
                                addrs.Add(Convert.ToString(rec["data"]));
                        }
                    }
                }
                // A name with no Answer section, e.g. one that does not exist, returns an empty
                // list with no Error. The Status field is not inspected.
                return new DnsLookupResult { Addresses = addrs };
            }
            catch (Exception ex)
            {
                return new DnsLookupResult { Error = ex.Message };
            }
        }

        /// <summary>
        /// Risoluzione via lo stesso endpoint usato dalla pagina web dei
        /// check DNS: dns-check-ns.php.
        /// </summary>
        public async Task<DnsLookupResult> ResolveViaPrimaryAsync(string fqdn)
        {
            try
            {
                // This endpoint is called with a plain GET and no API key, and the host goes in
                // the query string.
                string url = WwwBaseUrl + "/dns-check-ns.php?host=" + Uri.EscapeDataString(fqdn);
                HttpResponseMessage resp = await http.GetAsync(url);
                if (!resp.IsSuccessStatusCode)
                    return new DnsLookupResult { Error = "HTTP " + (int) resp.StatusCode };
                string body = await resp.Content.ReadAsStringAsync();
                Dictionary<string, object> d = ParseObject(body);
                if (d == null) return new DnsLookupResult { Error = "risposta non leggibile" };
                // This reply uses a lowercase error key, unlike the Error key read from the API
                // replies.
                if (d.ContainsKey("error"))
                    return new DnsLookupResult { Error = Convert.ToString(d["error"]) };

                List<string> addrs = new List<string>();
                if (d.ContainsKey("addresses"))
                {
                    object[] arr = d["addresses"] as object[];
                    if (arr != null)
                    {
                        // Each element is converted to a string as it stands, with no record-type
                        // filter like the one in ResolveViaDohAsync.
                        foreach (object a in arr) addrs.Add(Convert.ToString(a));
                    }
                }
                return new DnsLookupResult { Addresses = addrs };
            }
            catch (Exception ex)
            {
                return new DnsLookupResult { Error = ex.Message };
            }
        }

        // ---------------------------------------------------------------
        // Piccoli helper interni
        // ---------------------------------------------------------------

        private static Dictionary<string, object> ParseObject(string json)
        {
            // Returns null when the text is not valid JSON or its top level is not an object, e.g.
            // an array or a bare number.
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                return ser.DeserializeObject(json) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        /// <summary>
        /// This is the counterpart for replies whose top level is a JSON array, and an object gives
        /// null here. ListHostsAsync is its only caller.
        /// </summary>
        private static object[] ParseArray(string json)
        {
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                return ser.DeserializeObject(json) as object[];
            }
            catch { return null; }
        }

        /// <summary>
        /// Backslashes are doubled first so that the backslashes added before quotes are not
        /// doubled again. The text a"b becomes a\"b, and a\b becomes a\\b. A null input throws.
        /// </summary>
        private static string JsonEscape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
