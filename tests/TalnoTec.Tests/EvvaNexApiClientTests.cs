/*
 * Exercises the API client without a network by giving its HttpClient a handler that records each
 * request and its body, then answers with a fixed status and body. Each test builds a fresh
 * handler and calls one client method. It then asserts on the parsed result and on the method,
 * URI, headers and body the client sent. The cases cover success, error messages from the server
 * and fallback messages.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TalnoTec.Tests
{
    public class EvvaNexApiClientTests
    {
        /// <summary>Registra la richiesta ricevuta e risponde con lo stato e il corpo indicati.</summary>
        private class RecordingHandler : HttpMessageHandler
        {
            private readonly HttpStatusCode status;
            private readonly string body;
            /// <summary>
            /// These are public fields so tests can inspect the last request after the call;
            /// RequestBody stays null when the request has no content.
            /// </summary>
            public HttpRequestMessage Request;
            public string RequestBody;

            public RecordingHandler(HttpStatusCode status, string body)
            {
                this.status = status;
                this.body = body;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Request = request;
                // The body is read while the request is being sent, so tests can compare the exact
                // JSON the client serialized.
                if (request.Content != null) RequestBody = await request.Content.ReadAsStringAsync();
                // Every response carries the given body with a JSON content type, even for error
                // statuses or an empty body.
                return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            }
        }

        private static EvvaNexApiClient Client(RecordingHandler handler)
        {
            // Each client gets its own HttpClient around the handler, so a handler records only
            // the calls made through that client.
            return new EvvaNexApiClient(new HttpClient(handler));
        }

        [Fact]
        public async Task Login_ReturnsApiKeyOrServerErrorOrStatusFallback()
        {
            var ok = new RecordingHandler(HttpStatusCode.OK, "{\"api_key\":\"k1\",\"email\":\"a@b.it\"}");
            // The quote in the password checks that the JSON body escapes it as backslash-quote.
            LoginResult result = await Client(ok).LoginAsync("a@b.it", "pa\"ss");
            Assert.True(result.Success);
            Assert.Equal("k1", result.ApiKey);
            Assert.Equal(HttpMethod.Post, ok.Request.Method);
            Assert.Equal("https://api.evvanex.it/desktop/login", ok.Request.RequestUri.ToString());
            Assert.Equal("{\"email\":\"a@b.it\",\"password\":\"pa\\\"ss\"}", ok.RequestBody);

            // An error status with an Error field surfaces that message as the login error.
            result = await Client(new RecordingHandler(HttpStatusCode.Unauthorized, "{\"Error\":\"Credenziali errate\"}")).LoginAsync("a@b.it", "x");
            Assert.False(result.Success);
            Assert.Equal("Credenziali errate", result.Error);

            // With an empty body, the error falls back to a message holding the numeric status,
            // here 401.
            result = await Client(new RecordingHandler(HttpStatusCode.Unauthorized, "")).LoginAsync("a@b.it", "x");
            Assert.Equal("Login fallito (401)", result.Error);
        }

        [Fact]
        public async Task GetAccount_IsNullWhenKeyRefused()
        {
            var handler = new RecordingHandler(HttpStatusCode.Unauthorized, "{\"Error\":\"chiave non valida\"}");
            Assert.Null(await Client(handler).GetAccountAsync("bad"));
            // The key travels in the X-Api-Key header, and a refused key yields null rather than
            // an exception.
            Assert.Equal("bad", string.Join("", handler.Request.Headers.GetValues("X-Api-Key")));
        }

        [Fact]
        public async Task ListHosts_ReadsFieldsAndSkipsItemsWithoutName()
        {
            // The middle item has no name and is dropped, so three items give two hosts;
            // is_premium values 1 and 0 map to true and false, and a JSON null expire date stays
            // null.
            var handler = new RecordingHandler(HttpStatusCode.OK,
                "[{\"name\":\"casa\",\"is_premium\":1,\"expire_date\":\"2027-05-01\"},{\"is_premium\":0},{\"name\":\"ufficio\",\"is_premium\":0,\"expire_date\":null}]");
            var hosts = await Client(handler).ListHostsAsync("k1");
            Assert.Equal(2, hosts.Count);
            Assert.Equal("casa", hosts[0].Name);
            Assert.True(hosts[0].IsPremium);
            Assert.Equal("2027-05-01", hosts[0].ExpireDate);
            Assert.Equal("ufficio", hosts[1].Name);
            Assert.False(hosts[1].IsPremium);
            Assert.Null(hosts[1].ExpireDate);
        }

        [Fact]
        public async Task CreateHost_PassesOnServerError()
        {
            var handler = new RecordingHandler(HttpStatusCode.Conflict, "{\"Error\":\"Nome gia' in uso\"}");
            CreateHostResult result = await Client(handler).CreateHostAsync("k1", "casa");
            Assert.False(result.Success);
            Assert.Equal("Nome gia' in uso", result.Error);
            // The request body carries only the name field.
            Assert.Equal("{\"name\":\"casa\"}", handler.RequestBody);
        }

        [Fact]
        public async Task UpdateHostIp_PutsJsonToEscapedPathWithApiKey()
        {
            var handler = new RecordingHandler(HttpStatusCode.OK, "{}");
            // The host name is escaped in the path, so '#' becomes %23 instead of starting a
            // fragment; AbsoluteUri exposes that escaped form for comparison.
            Assert.True(await Client(handler).UpdateHostIpAsync("k1", "a#b", "1.2.3.4"));
            Assert.Equal("PUT", handler.Request.Method.Method);
            Assert.Equal("https://api.evvanex.it/desktop/hosts/a%23b", handler.Request.RequestUri.AbsoluteUri);
            Assert.Equal("k1", string.Join("", handler.Request.Headers.GetValues("X-Api-Key")));
            Assert.Equal("{\"ip_address\":\"1.2.3.4\"}", handler.RequestBody);

            // A non-success status such as 404 returns false instead of throwing.
            Assert.False(await Client(new RecordingHandler(HttpStatusCode.NotFound, "")).UpdateHostIpAsync("k1", "casa", "1.2.3.4"));
        }

        [Fact]
        public async Task GetPublicIp_TrimsIpv4AndRejectsIpv6OrJunk()
        {
            // A trailing newline is trimmed, while IPv6 or text that is not an address makes the
            // call throw instead of returning a value.
            Assert.Equal("5.6.7.8", await Client(new RecordingHandler(HttpStatusCode.OK, "5.6.7.8\n")).GetPublicIpAsync());
            await Assert.ThrowsAnyAsync<Exception>(() => Client(new RecordingHandler(HttpStatusCode.OK, "2001:db8::1\n")).GetPublicIpAsync());
            await Assert.ThrowsAnyAsync<Exception>(() => Client(new RecordingHandler(HttpStatusCode.OK, "<html>")).GetPublicIpAsync());
        }

        [Fact]
        public async Task GetUpdateInfo_ParsesVersionOrIsNull()
        {
            UpdateInfo info = await Client(new RecordingHandler(HttpStatusCode.OK,
                "{\"version\":\"1.2.0.0\",\"url\":\"https://www.evvanex.it/download\",\"notes\":\"Novita'\"}")).GetUpdateInfoAsync();
            Assert.Equal(new Version(1, 2, 0, 0), info.Version);
            Assert.Equal("https://www.evvanex.it/download", info.Url);
            Assert.Equal("Novita'", info.Notes);

            // A version string that does not parse as a Version makes the whole result null.
            Assert.Null(await Client(new RecordingHandler(HttpStatusCode.OK, "{\"version\":\"nuova\"}")).GetUpdateInfoAsync());
        }

        [Fact]
        public async Task ResolveViaDoh_KeepsOnlyARecordsAndReportsHttpErrors()
        {
            // The answer holds a CNAME (type 5) and an A record (type 1); only the A record's data
            // is kept, and the query URL asks for type A.
            var handler = new RecordingHandler(HttpStatusCode.OK,
                "{\"Status\":0,\"Answer\":[{\"name\":\"casa.evvanex.it.\",\"type\":5,\"data\":\"alias.evvanex.it.\"},{\"name\":\"alias.evvanex.it.\",\"type\":1,\"data\":\"1.2.3.4\"}]}");
            DnsLookupResult result = await Client(handler).ResolveViaDohAsync(EvvaNexApiClient.GoogleDoh, "casa.evvanex.it");
            Assert.Null(result.Error);
            Assert.Equal(new[] { "1.2.3.4" }, result.Addresses);
            Assert.Equal("https://dns.google/resolve?name=casa.evvanex.it&type=A", handler.Request.RequestUri.ToString());

            // An HTTP failure is reported as HTTP plus the status code, here 502, with an empty
            // address list rather than null.
            result = await Client(new RecordingHandler(HttpStatusCode.BadGateway, "")).ResolveViaDohAsync(EvvaNexApiClient.CloudflareDoh, "casa.evvanex.it");
            Assert.Equal("HTTP 502", result.Error);
            Assert.Empty(result.Addresses);
        }

        [Fact]
        public async Task ResolveViaPrimary_ErrorInOkBodyBecomesError()
        {
            // A 200 response whose body has an error field still counts as a failure: its text
            // becomes Error and no addresses are returned.
            var handler = new RecordingHandler(HttpStatusCode.OK, "{\"error\":\"host sconosciuto\"}");
            DnsLookupResult result = await Client(handler).ResolveViaPrimaryAsync("nessuno.evvanex.it");
            Assert.Equal("host sconosciuto", result.Error);
            Assert.Empty(result.Addresses);
            Assert.Equal("https://www.evvanex.it/dns-check-ns.php?host=nessuno.evvanex.it", handler.Request.RequestUri.ToString());
        }
    }
}
