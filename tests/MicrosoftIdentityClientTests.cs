/*
 * Exercises MicrosoftIdentityClient's handling of token, key and tenant metadata responses without
 * any network. Each client is built over a handler that returns one fixed status and body. Each
 * failure is judged by the SignInFailureReason carried on SignInFailedException. SigningKeyCache
 * is also driven on a FakeTimeProvider, to pin down three behaviours: how long it keeps a key set,
 * how long it waits before refetching for an unknown key id, and how it keeps key sets for
 * different addresses apart.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Http;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Infrastructure;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Tests
{
    public class MicrosoftIdentityClientTests
    {
        /// <summary>Answers every request with one status and body, as the host asked would.</summary>
        private sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
                => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body), RequestMessage = request });
        }

        /// <summary>
        /// The result of TryParse is not checked, so the domain must parse. A domain tenant is what
        /// lets ResolveTenantIdAsync run. The handler answers every request, so the base address is
        /// never contacted. The allowed tenant list is empty.
        /// </summary>
        private static MicrosoftIdentityClient Client(HttpStatusCode status, string body)
        {
            TenantSetting.TryParse("northwind.example", out var tenant);
            var options = new MicrosoftClientOptions(new SignInSettings(tenant!, "client", []), "secret");
            return new MicrosoftIdentityClient(new HttpClient(new Answer(status, body)), new PluginHttp(), options, new Uri("https://login.test/"));
        }

        private static async Task AssertRefusedAsync(SignInFailureReason reason, Func<Task> call)
            => Assert.Equal(reason, (await Assert.ThrowsAsync<SignInFailedException>(call)).Reason);

        /// <summary>
        /// Only 200 counts as success: 201 with a JSON body is still a protocol error, and so is an
        /// empty 200. invalid_grant points at the request and is a protocol error. invalid_client
        /// with 401 blames the app. 503 means the provider is unavailable, whatever the body says.
        /// A 400 body that is not JSON is a protocol error.
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.Created, "{\"token_type\":\"Bearer\"}", SignInFailureReason.ProtocolError)]
        [InlineData(HttpStatusCode.OK, "", SignInFailureReason.ProtocolError)]
        [InlineData(HttpStatusCode.BadRequest, "{\"error\":\"invalid_grant\"}", SignInFailureReason.ProtocolError)]
        [InlineData(HttpStatusCode.Unauthorized, "{\"error\":\"invalid_client\"}", SignInFailureReason.AppRejected)]
        [InlineData(HttpStatusCode.ServiceUnavailable, "{\"error\":\"invalid_grant\"}", SignInFailureReason.ProviderUnavailable)]
        [InlineData(HttpStatusCode.BadRequest, "<html>", SignInFailureReason.ProtocolError)]
        public Task RedeemingACodeSaysWhoseARefusalIs(HttpStatusCode status, string body, SignInFailureReason reason)
            => AssertRefusedAsync(reason, () => Client(status, body).RedeemCodeAsync("code", "verifier", new Uri("https://panel.example/back"), default));

        [Fact]
        public async Task KeepsOnlyIdentifiedRsaSigningKeys()
        {
            // Only the last entry survives. An EC key, a key marked for encryption, a key with no
            // kid and a key whose modulus is padded are each left out. A key with no "use" at all
            // is kept.
            const string body = """
                {"keys":[
                  {"kty":"EC","use":"sig","kid":"ec","n":"AQAB","e":"AQAB"},
                  {"kty":"RSA","use":"enc","kid":"enc","n":"AQAB","e":"AQAB"},
                  {"kty":"RSA","use":"sig","n":"AQAB","e":"AQAB"},
                  {"kty":"RSA","use":"sig","kid":"padded","n":"AQA=","e":"AQAB"},
                  {"kty":"RSA","kid":"good","n":"AQAB","e":"AQAB"}]}
                """;

            Assert.Equal("good", Assert.Single(await Client(HttpStatusCode.OK, body).FetchSigningKeysAsync(default)).KeyId);
            // A body with no keys array is refused as provider unavailable, rather than read as an
            // empty set.
            await AssertRefusedAsync(SignInFailureReason.ProviderUnavailable, () => Client(HttpStatusCode.OK, "{}").FetchSigningKeysAsync(default));
        }

        /// <summary>
        /// An issuer that differs from the expected one only by a trailing slash, or only by letter
        /// case, is refused as an app problem. So is a 400 invalid_tenant. A 429 answer and a body
        /// that is not JSON mean the provider is unavailable.
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.OK, "{\"issuer\":\"https://login.microsoftonline.com/f1e7ea2c-982a-44d3-8ff5-084f7654700d/v2.0/\"}", SignInFailureReason.AppRejected)]
        [InlineData(HttpStatusCode.OK, "{\"issuer\":\"https://login.microsoftonline.com/F1E7EA2C-982A-44D3-8FF5-084F7654700D/v2.0\"}", SignInFailureReason.AppRejected)]
        [InlineData(HttpStatusCode.BadRequest, "{\"error\":\"invalid_tenant\"}", SignInFailureReason.AppRejected)]
        [InlineData(HttpStatusCode.TooManyRequests, "", SignInFailureReason.ProviderUnavailable)]
        [InlineData(HttpStatusCode.OK, "not json", SignInFailureReason.ProviderUnavailable)]
        public Task ResolvesADomainOnlyFromAnExactIssuer(HttpStatusCode status, string body, SignInFailureReason reason)
            => AssertRefusedAsync(reason, () => Client(status, body).ResolveTenantIdAsync(default));

        [Fact]
        public async Task SigningKeyCacheKeepsASetADayAndRefetchesForAnUnknownKeyAfterFiveMinutes()
        {
            var time = new FakeTimeProvider();
            var cache = new SigningKeyCache(time);
            var address = new Uri("https://login.test/keys");
            // The key bytes are irrelevant here. The cache is checked only by kid, address and
            // time.
            var published = new List<SigningKey> { new("a", [1], [1]) };
            var fetches = 0;
            Task<IReadOnlyList<SigningKey>> Fetch(CancellationToken ct)
            {
                fetches++;
                // The copy means that adding "b" later does not change a set the cache already
                // holds. "b" appears only through a fresh fetch.
                return Task.FromResult<IReadOnlyList<SigningKey>>(published.ToList());
            }

            // Trace: the first fetch finds "a". At four minutes, "b" is unknown but the last fetch
            // is too recent, so the answer is null with no fetch. At five minutes, "b" triggers a
            // second fetch and "a" comes from that set. After a further Lifetime, "a" forces a
            // third fetch, and a different address gets its own fourth.
            Assert.NotNull(await cache.FindAsync(address, "a", Fetch, default));
            published.Add(new SigningKey("b", [1], [1]));
            time.Advance(TimeSpan.FromMinutes(4));
            Assert.Null(await cache.FindAsync(address, "b", Fetch, default));
            Assert.Equal(1, fetches);

            time.Advance(TimeSpan.FromMinutes(1));
            Assert.NotNull(await cache.FindAsync(address, "b", Fetch, default));
            Assert.NotNull(await cache.FindAsync(address, "a", Fetch, default));
            Assert.Equal(2, fetches);

            time.Advance(SigningKeyCache.Lifetime);
            Assert.NotNull(await cache.FindAsync(address, "a", Fetch, default));
            Assert.NotNull(await cache.FindAsync(new Uri("https://login.test/other/keys"), "a", Fetch, default));
            Assert.Equal(4, fetches);
        }
    }
}
