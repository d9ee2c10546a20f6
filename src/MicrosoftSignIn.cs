using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.SignIn;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Infrastructure.Dtos;
using Microsoft.Extensions.Configuration;
using static System.Convert;

namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Infrastructure
{
    /// <summary>A key set and when it was read from Microsoft.</summary>
    internal sealed class CachedKeySet
    {
        public CachedKeySet(Uri address, IReadOnlyDictionary<string, SigningKey> keys, DateTimeOffset fetchedAt)
        {
            Address = address;
            Keys = keys;
            FetchedAt = fetchedAt;
        }

        /// <summary>Where the key set was read from.</summary>
        public Uri Address { get; }

        /// <summary>The keys, indexed by identifier.</summary>
        public IReadOnlyDictionary<string, SigningKey> Keys { get; }

        /// <summary>When the key set was read.</summary>
        public DateTimeOffset FetchedAt { get; }
    }
    /// <summary>The sign-in core's window onto Microsoft's signing keys, backed by the shared cache.</summary>
    internal sealed class CachedSigningKeySource : ISigningKeySource
    {
        private readonly SigningKeyCache _cache;
        private readonly MicrosoftIdentityClient _client;

        public CachedSigningKeySource(SigningKeyCache cache, MicrosoftIdentityClient client)
        {
            _cache = cache;
            _client = client;
        }

        /// <summary>
        /// Null comes back when neither the cached set nor a fresh fetch holds keyId.
        /// </summary>
        public Task<SigningKey?> FindAsync(string keyId, CancellationToken ct)
            => _cache.FindAsync(_client.KeysAddress, keyId, _client.FetchSigningKeysAsync, ct);
    }
    /// <summary>Talks to Microsoft's token, key and metadata endpoints, and nothing else.</summary>
    internal sealed class MicrosoftIdentityClient : IMicrosoftIdentityApi
    {
        private const string InvalidGrant = "invalid_grant";
        private const string InvalidClient = "invalid_client";
        private const string UnauthorizedClient = "unauthorized_client";
        private const string AuthorizationCodeGrant = "authorization_code";
        private const string RsaKeyType = "RSA";
        private const string SignatureUse = "sig";
        private const int MaxKeys = 64;

        private readonly HttpClient _http;
        private readonly PluginHttp _pluginHttp;
        private readonly MicrosoftClientOptions _options;
        private readonly Uri _authority;

        public MicrosoftIdentityClient(HttpClient http, PluginHttp pluginHttp, MicrosoftClientOptions options, Uri authority)
        {
            _http = http;
            _pluginHttp = pluginHttp;
            _options = options;
            _authority = authority;
        }

        /// <summary>Where the configured tenant's signing keys are published.</summary>
        public Uri KeysAddress => MicrosoftEndpoint.Keys(_authority, _options.Settings.Tenant);

        public async Task<string> RedeemCodeAsync(string code, string codeVerifier, Uri redirectUri, CancellationToken ct)
        {
            var form = new List<KeyValuePair<string, string>>
            {
                new("client_id", _options.Settings.ClientId),
                new("scope", AuthorizationRequest.Scope),
                new("code", code),
                new("redirect_uri", redirectUri.AbsoluteUri),
                new("grant_type", AuthorizationCodeGrant),
                new("code_verifier", codeVerifier),
                new("client_secret", _options.ClientSecret),
            };

            var address = MicrosoftEndpoint.Token(_authority, _options.Settings.Tenant);
            using var request = new HttpRequestMessage(HttpMethod.Post, address)
            {
                Content = new FormUrlEncodedContent(form),
            };

            var (status, body) = await SendAsync(request, address, ct).ConfigureAwait(false);

            // Any 2xx counts as an answer, not only 200.
            if ((int)status is >= 200 and < 300)
            {
                // Parse answers null for an empty or malformed body, so a missing body and a
                // missing field both end here as a protocol error.
                var token = Parse<TokenWire>(body)?.IdToken;
                if (string.IsNullOrEmpty(token))
                {
                    throw new SignInFailedException(SignInFailureReason.ProtocolError, "Microsoft answered the code without an id_token.");
                }

                return token;
            }

            // What Microsoft refused is the operator's to act on: a bad secret is theirs to fix, a
            // bad code is sent back to the person. Nothing here echoes the id_token or the secret.
            var error = Parse<TokenErrorWire>(body);
            // The body is parsed only for its error code. It may be empty or not JSON, leaving the
            // error null.
            throw TokenFailure(status, error?.Error);
        }

        public async Task<IReadOnlyList<SigningKey>> FetchSigningKeysAsync(CancellationToken ct)
        {
            var address = KeysAddress;
            using var request = new HttpRequestMessage(HttpMethod.Get, address);

            var (status, body) = await SendAsync(request, address, ct).ConfigureAwait(false);

            // Only 200 is read. Any other status, an empty or malformed body, or a body without
            // "keys" is reported as unavailable.
            var document = status == HttpStatusCode.OK ? Parse<JwksWire>(body) : null;
            if (document?.Keys is null)
            {
                throw Unavailable("Microsoft's signing keys could not be read.");
            }

            var keys = new List<SigningKey>();
            // The cap applies to entries as listed, before any are skipped, so at most the first
            // 64 are examined and a usable key after them is never seen.
            foreach (var wire in document.Keys.Take(MaxKeys))
            {
                // A key for signing, in RSA, and nothing else.
                if (wire.KeyType != RsaKeyType || wire.Use is not null and not SignatureUse)
                {
                    continue;
                }

                // A key without an identifier cannot be found by its kid, so it is skipped.
                if (string.IsNullOrEmpty(wire.KeyId))
                {
                    continue;
                }

                // Base64Url refuses padding and the '+' and '/' alphabet, so such a key is skipped
                // rather than failing the whole set.
                if (!Base64Url.TryDecode(wire.Modulus, out var modulus) || !Base64Url.TryDecode(wire.Exponent, out var exponent))
                {
                    continue;
                }

                keys.Add(new SigningKey(wire.KeyId, modulus, exponent));
            }

            return keys;
        }

        public async Task<Guid> ResolveTenantIdAsync(CancellationToken ct)
        {
            var address = MicrosoftEndpoint.Metadata(_authority, _options.Settings.Tenant);
            using var request = new HttpRequestMessage(HttpMethod.Get, address);

            var (status, body) = await SendAsync(request, address, ct).ConfigureAwait(false);

            // An unknown domain is a setting the operator got wrong, named as such. A platform's
            // refusal to answer is retryable, and said so.
            if ((int)status is >= 400 and < 500 && status != HttpStatusCode.TooManyRequests)
            {
                throw new SignInFailedException(SignInFailureReason.AppRejected, "Microsoft does not know the configured tenant domain.");
            }

            var configuration = status == HttpStatusCode.OK ? Parse<OpenIdConfigurationWire>(body) : null;
            if (configuration?.Issuer is null)
            {
                throw Unavailable("The tenant metadata could not be read.");
            }

            // The issuer is https://login.microsoftonline.com/{tenant-id}/v2.0. Anything that is
            // not exactly that, including another domain, another path and a trailing slash, is
            // refused rather than guessed at.
            const string Prefix = "https://login.microsoftonline.com/";
            const string Suffix = "/v2.0";
            // The tenant id is the text between the two constants, Issuer[34..^5], since the
            // prefix is 34 characters and the suffix 5. A trailing slash makes the suffix test
            // fail.
            if (configuration.Issuer.StartsWith(Prefix, StringComparison.Ordinal)
                && configuration.Issuer.EndsWith(Suffix, StringComparison.Ordinal)
                && MicrosoftTenants.TryParseCanonical(configuration.Issuer[Prefix.Length..^Suffix.Length], out var tenantId))
            {
                return tenantId;
            }

            throw new SignInFailedException(SignInFailureReason.AppRejected, "The tenant metadata names no single tenant.");
        }

        private static SignInFailedException TokenFailure(HttpStatusCode status, string? error)
        {
            // These statuses count as unavailable whatever error code the body holds, so an
            // invalid_grant that arrives with a 503 is still reported as retryable.
            if ((int)status >= 500 || status == HttpStatusCode.TooManyRequests)
            {
                return Unavailable("The Microsoft token endpoint is unavailable.");
            }

            // A missing or unparsed error code falls to the generic protocol error.
            return error switch
            {
                InvalidGrant => new SignInFailedException(SignInFailureReason.ProtocolError, "Microsoft refused the authorization code."),
                InvalidClient or UnauthorizedClient => new SignInFailedException(SignInFailureReason.AppRejected, "Microsoft refused the client id or client secret."),
                _ => new SignInFailedException(SignInFailureReason.ProtocolError, "Microsoft refused the token request."),
            };
        }

        private static SignInFailedException Unavailable(string message)
        {
            return new SignInFailedException(SignInFailureReason.ProviderUnavailable, message);
        }

        private static T? Parse<T>(byte[] body) where T : class
        {
            // An empty body is treated as no answer rather than handed to the deserializer, which
            // would throw on it.
            if (body.Length == 0)
            {
                return null;
            }

            try
            {
                // A body holding only the JSON literal null also yields null. Property names must
                // match the JsonPropertyName spellings exactly, since the default options are
                // case-sensitive.
                return JsonSerializer.Deserialize<T>(body);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private async Task<(HttpStatusCode Status, byte[] Body)> SendAsync(HttpRequestMessage request, Uri address, CancellationToken ct)
        {
            // Each call builds its own request, so the Accept header is added only once.
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            try
            {
                using var response = await _pluginHttp.SendAsync(_http, request, MicrosoftEndpoint.Timeout, ct).ConfigureAwait(false);

                // The content is only read once the answer is known to come from the host asked,
                // and only as many bytes as fit.
                PluginHttp.EnsureFinalHost(response, address);
                var body = await _pluginHttp.ReadBoundedAsync(response, MicrosoftEndpoint.MaxAnswerBytes, MicrosoftEndpoint.Timeout, ct).ConfigureAwait(false);
                // The status is returned as is, and each caller decides what counts as success.
                return (response.StatusCode, body);
            }
            catch (PluginHttpException)
            {
                // A failed transport is reported with nothing of the request.
                throw Unavailable("Microsoft could not be reached.");
            }
        }
    }
    /// <summary>The signing keys this app trusts, kept for a day.</summary>
    internal sealed class SigningKeyCache
    {
        /// <summary>How long a key set is kept.</summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);

        /// <summary>How soon an unknown key earns Microsoft another visit.</summary>
        public static readonly TimeSpan MinRefreshInterval = TimeSpan.FromMinutes(5);

        private readonly TimeProvider _time;
        /// <summary>
        /// A set is replaced whole and never changed after it is built, so a reader that loads this
        /// once sees one consistent set.
        /// </summary>
        private volatile CachedKeySet? _current;
        // One refresh at a time, so a burst of sign-ins with a rotated key does not become a burst
        // of fetches: the first to reach Microsoft refreshes, and the rest read what it found.
        private readonly SemaphoreSlim _refresh = new(1, 1);

        public SigningKeyCache(TimeProvider time)
        {
            ArgumentNullException.ThrowIfNull(time);

            _time = time;
        }

        /// <summary>The key with this identifier, fetched or refreshed when it is unknown or stale.</summary>
        public async Task<SigningKey?> FindAsync(Uri address, string keyId, Func<CancellationToken, Task<IReadOnlyList<SigningKey>>> fetch, CancellationToken ct)
        {
            // A fresh set holding the key answers here without waiting on the semaphore.
            var key = Lookup(_current, address, keyId, requireFresh: true);
            if (key is not null)
            {
                return key;
            }

            // A cancelled wait throws before the semaphore is held, which is why the try begins
            // only after it.
            await _refresh.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Another sign-in may have refreshed the set while this one waited.
                var snapshot = _current;
                key = Lookup(snapshot, address, keyId, requireFresh: true);
                if (key is not null)
                {
                    return key;
                }

                // A key missing from a set younger than this was just read and Microsoft does not
                // have it: an unknown identifier does not earn another fetch. An older set does,
                // or a key that rotated in since would read as forged.
                var now = _time.GetUtcNow();
                // Only a set read from this same address holds back a fetch. A set read 3 minutes
                // ago answers a missing key with null. A set read 6 minutes ago, or one read from
                // another address, earns a new fetch.
                if (snapshot is not null && snapshot.Address == address && now - snapshot.FetchedAt < MinRefreshInterval)
                {
                    return null;
                }

                // A fetch that throws leaves the current set in place, and the semaphore is still
                // released below. A fetch that returns no keys replaces the set with an empty one,
                // which then answers every key with null until five minutes have passed.
                var keys = await fetch(ct).ConfigureAwait(false);

                var lookup = new Dictionary<string, SigningKey>(StringComparer.Ordinal);
                foreach (var candidate in keys)
                {
                    // Should an identifier repeat within one set, the first reading is the one kept.
                    lookup.TryAdd(candidate.KeyId, candidate);
                }

                // FetchedAt is the time read before the fetch began, so a slow fetch counts
                // against both the 24-hour lifetime and the five-minute refresh interval, never in
                // the set's favour.
                var fresh = new CachedKeySet(address, lookup, now);
                _current = fresh;

                // The freshness test is skipped because this set was just read; its age is
                // measured from before the fetch, not after.
                return Lookup(fresh, address, keyId, requireFresh: false);
            }
            finally
            {
                _refresh.Release();
            }
        }

        private SigningKey? Lookup(CachedKeySet? set, Uri address, string keyId, bool requireFresh)
        {
            // A set read from another keys address never answers, so keys read for one tenant
            // address are not used for another.
            if (set is null || set.Address != address)
            {
                return null;
            }

            // A set exactly 24 hours old already counts as stale.
            if (requireFresh && _time.GetUtcNow() - set.FetchedAt >= Lifetime)
            {
                return null;
            }

            return set.Keys.TryGetValue(keyId, out var key) ? key : null;
        }
    }
}
namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Infrastructure.Dtos
{
    /// <summary>Microsoft's public keys, after the fields this module reads.</summary>
    internal sealed class JwksWire
    {
        [JsonPropertyName("keys")]
        public List<JwkWire>? Keys { get; set; }
    }

    /// <summary>One key in Microsoft's key set, after the fields this module reads.</summary>
    internal sealed class JwkWire
    {
        [JsonPropertyName("kty")]
        public string? KeyType { get; set; }

        [JsonPropertyName("use")]
        public string? Use { get; set; }

        [JsonPropertyName("kid")]
        public string? KeyId { get; set; }

        [JsonPropertyName("n")]
        public string? Modulus { get; set; }

        [JsonPropertyName("e")]
        public string? Exponent { get; set; }
    }

    /// <summary>Tenant metadata, after the one field this module reads.</summary>
    internal sealed class OpenIdConfigurationWire
    {
        [JsonPropertyName("issuer")]
        public string? Issuer { get; set; }
    }

    /// <summary>OAuth 2.0 error response (RFC 6749, Section 5.2), after the one field this module reads.</summary>
    internal sealed class TokenErrorWire
    {
        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }

    /// <summary>The token endpoint's answer (RFC 6749, Section 5.1), after the one field this module reads.</summary>
    internal sealed class TokenWire
    {
        [JsonPropertyName("id_token")]
        public string? IdToken { get; set; }
    }
}
namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Infrastructure.Configuration
{
    /// <summary>Everything a sign-in needs to talk to Microsoft.</summary>
    public sealed class MicrosoftClientOptions
    {
        /// <param name="settings">Who may sign in and how.</param>
        /// <param name="clientSecret">The application's secret.</param>
        public MicrosoftClientOptions(SignInSettings settings, string clientSecret)
        {
            Settings = settings;
            ClientSecret = clientSecret;
        }

        /// <summary>Who may sign in and how.</summary>
        public SignInSettings Settings { get; }

        /// <summary>The application's secret, sent back to Microsoft to redeem a code.</summary>
        public string ClientSecret { get; }

        /// <summary>
        /// Formatting the options as a string yields only the type name, so the secret never
        /// appears that way.
        /// </summary>
        public override string ToString() => nameof(MicrosoftClientOptions);
    }
    /// <summary>The Microsoft sign-in submodule's settings in the plugin's own configuration.</summary>
    public static class MicrosoftConfigKeys
    {
        /// <summary>The tenant: a tenant id, a domain name, or one of Microsoft's own words for several of them.</summary>
        public const string Tenant = "tenant";

        /// <summary>The application's client id.</summary>
        public const string ClientId = "client_id";

        /// <summary>The application's client secret.</summary>
        public const string ClientSecret = "client_secret";

        /// <summary>Which tenants may sign in, a list of tenant ids.</summary>
        public const string AllowedTenants = "allowed_tenants";

        /// <summary>Every key this submodule reads.</summary>
        public static IReadOnlyList<string> All { get; } =
        [
            Tenant,
            ClientId,
            ClientSecret,
            AllowedTenants,
        ];
    }
    /// <summary>Where Microsoft's identity endpoints are for a tenant.</summary>
    public static class MicrosoftEndpoint
    {
        /// <summary>Microsoft's sign-in, globally.</summary>
        public static readonly Uri DefaultAuthority = new("https://login.microsoftonline.com/");

        /// <summary>How long any one call to Microsoft may take.</summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        /// <summary>The largest answer read from Microsoft.</summary>
        /// <remarks>A key set is the largest of them, and a handful of keys today; the limit is for the day Microsoft serves something larger than memory will hold.</remarks>
        public const int MaxAnswerBytes = 128 * 1024;

        /// <summary>Where a sign-in begins.</summary>
        public static Uri Authorize(Uri authority, TenantSetting tenant)
            => new(authority, $"{tenant.Segment}/oauth2/v2.0/authorize");

        /// <summary>Where a code is redeemed.</summary>
        public static Uri Token(Uri authority, TenantSetting tenant)
            => new(authority, $"{tenant.Segment}/oauth2/v2.0/token");

        /// <summary>Where the tenant's signing keys are published.</summary>
        public static Uri Keys(Uri authority, TenantSetting tenant)
            => new(authority, $"{tenant.Segment}/discovery/v2.0/keys");

        /// <summary>Where the tenant's metadata is read.</summary>
        public static Uri Metadata(Uri authority, TenantSetting tenant)
            => new(authority, $"{tenant.Segment}/v2.0/.well-known/openid-configuration");
    }
    /// <summary>Reads this submodule's settings in one pass over the configuration it is given.</summary>
    /// <remarks>
    /// Configuration is read, never watched: a missing or unusable key is an error the operator
    /// meets when the settings are read.
    /// </remarks>
    public sealed class MicrosoftSettingsReader
    {
        private const string PluginId = "microsoft-signin";
        private const int MaxAllowedTenants = 100;

        private readonly IConfiguration _configuration;

        public MicrosoftSettingsReader(IConfiguration configuration)
        {
            ArgumentNullException.ThrowIfNull(configuration);

            _configuration = configuration;
        }

        /// <summary>Reads the settings, or names the first thing that is missing or unusable.</summary>
        public MicrosoftClientOptions Read()
        {
            // The tenant names which of Microsoft's endpoints this app signs in at.
            if (!TenantSetting.TryParse(Read(MicrosoftConfigKeys.Tenant), out var tenant) || tenant is null)
            {
                throw Invalid("The tenant is missing or is not a tenant id, a domain name, common, organizations or consumers.");
            }

            // Guid.TryParse accepts several spellings, with or without hyphens or braces. The id
            // is rewritten in canonical form below, so every spelling yields the same client id.
            // Guid.Empty is refused.
            if (!Guid.TryParse(Read(MicrosoftConfigKeys.ClientId), out var clientId) || clientId == Guid.Empty)
            {
                throw Invalid("The application (client) id is missing or is not a GUID.");
            }

            // Read has already trimmed the secret and turned a blank one into null.
            var clientSecret = Read(MicrosoftConfigKeys.ClientSecret);
            if (clientSecret is null)
            {
                throw Invalid("The client secret is missing.");
            }

            var settings = new SignInSettings(tenant, MicrosoftTenants.Canonical(clientId), ReadAllowedTenants());
            return new MicrosoftClientOptions(settings, clientSecret);
        }

        private static InvalidOperationException Invalid(string message)
            => new($"Microsoft sign-in: {message}");

        private IReadOnlyList<Guid> ReadAllowedTenants()
        {
            var value = Read(MicrosoftConfigKeys.AllowedTenants);
            if (value is null)
            {
                // A missing or blank setting yields an empty list, not an error.
                return [];
            }

            var ids = new List<Guid>();
            // Separators may be mixed and repeated, and the empty entries between them are
            // dropped. Ids are compared as GUIDs, so two spellings of one tenant count once.
            foreach (var raw in value.Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Guid.TryParse(raw, out var id) || id == Guid.Empty)
                {
                    throw Invalid("An allowed tenant is not a tenant id (a GUID).");
                }

                if (!ids.Contains(id))
                {
                    ids.Add(id);
                }
            }

            // The limit counts distinct ids: 150 entries naming 50 tenants pass, while 101
            // distinct ids do not.
            if (ids.Count > MaxAllowedTenants)
            {
                throw Invalid("The allowed tenants list is too long.");
            }

            return ids;
        }

        private string? Read(string key)
        {
            // The full key is, for example, "integration:microsoft-signin:allowed_tenants".
            // Configuration keys are matched without regard to case.
            var value = _configuration[$"integration:{PluginId}:{key}"];
            // Surrounding whitespace is dropped, and a blank value reads as missing, so every
            // caller only has to test for null.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain
{
    /// <summary>Builds the address Microsoft is sent to begin a sign-in (OpenID Connect Core 1.0, Section 3.1.2.1).</summary>
    public static class AuthorizationRequest
    {
        /// <summary>The scopes asked for.</summary>
        /// <remarks>openid asks for an id_token (the only thing this module reads for identity). email and profile ask for the claims it reads from it.</remarks>
        public const string Scope = "openid email profile";

        /// <summary>The authorization code flow.</summary>
        public const string ResponseType = "code";

        /// <summary>query: the code comes back in the redirect address.</summary>
        public const string ResponseMode = "query";

        /// <summary>select_account, so the person picks the account to sign in with.</summary>
        public const string Prompt = "select_account";

        /// <summary>The address a person is sent to at Microsoft to begin a sign-in.</summary>
        public static Uri Build(Uri authorizeEndpoint, string clientId, SignInChallengeContext context)
        {
            ArgumentNullException.ThrowIfNull(authorizeEndpoint);
            ArgumentNullException.ThrowIfNull(context);

            // The code_verifier sent at redemption must hash under S256 to this challenge, so both
            // must come from the same sign-in. The nonce comes back in the id_token's nonce claim.
            var parameters = new List<KeyValuePair<string, string>>
            {
                new("client_id", clientId),
                new("response_type", ResponseType),
                new("redirect_uri", context.RedirectUri.AbsoluteUri),
                new("response_mode", ResponseMode),
                new("scope", Scope),
                new("state", context.State),
                new("nonce", context.Nonce),
                new("code_challenge", context.CodeChallenge),
                new("code_challenge_method", "S256"),
                new("prompt", Prompt),
            };

            // The login hint, when given, suggests to Microsoft which account to sign in with.
            if (!string.IsNullOrWhiteSpace(context.LoginHint))
            {
                parameters.Add(new KeyValuePair<string, string>("login_hint", context.LoginHint.Trim()));
            }

            var query = new StringBuilder();
            foreach (var (name, value) in parameters)
            {
                if (query.Length > 0)
                {
                    query.Append('&');
                }

                // Only values are escaped, since the names are fixed. A '/', '?', '&' or '='
                // inside the redirect address is percent-encoded, so it cannot split the query.
                query.Append(name).Append('=').Append(Uri.EscapeDataString(value));
            }

            // Setting Query replaces any query the authorize endpoint already carried.
            return new UriBuilder(authorizeEndpoint) { Query = query.ToString() }.Uri;
        }
    }
    /// <summary>Base64url (RFC 4648 §5): the form JSON Web Keys and PKCE challenges take.</summary>
    public static class Base64Url
    {
        /// <summary>Reads unpadded '-'/'_' base64url, rejecting anything else.</summary>
        public static bool TryDecode(string? text, out byte[] bytes)
        {
            bytes = [];
            // Padding and the '+' or '/' alphabet are refused. A length that leaves one character
            // over a multiple of four can hold no whole byte, so 5 characters never decode.
            if (string.IsNullOrEmpty(text) || text.AsSpan().IndexOfAny('=', '+', '/') >= 0 || text.Length % 4 == 1)
            {
                return false;
            }

            var padded = text.Replace('-', '+').Replace('_', '/');
            // This pads to a multiple of four: 6 characters get 2 '=' and become 8, 7 characters
            // get 1, and 8 get none.
            padded += new string('=', (4 - padded.Length % 4) % 4);

            // The buffer has room for the padded form. 8 characters give 6 bytes, though with two
            // '=' only 4 are written.
            var buffer = new byte[padded.Length / 4 * 3];
            if (!TryFromBase64String(padded, buffer, out var written))
            {
                return false;
            }

            // Only the bytes actually written are kept.
            bytes = buffer[..written];
            return true;
        }

        /// <summary>Writes unpadded '-'/'_' base64url (PKCE, RFC 7636 §4.2).</summary>
        public static string Encode(ReadOnlySpan<byte> bytes)
            => ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
    /// <summary>
    /// The decisions about a validated id_token: who it belongs to, and whether its email is one
    /// Microsoft has said may be relied on.
    /// </summary>
    public static class IdentityRules
    {
        /// <summary>
        /// The identity an id_token names, or null when it names none the process trusts: the
        /// tenant id (tid) and the object id (oid) within that tenant, joined by ':'.
        /// </summary>
        public static string? SubjectOf(IdTokenClaims claims)
        {
            ArgumentNullException.ThrowIfNull(claims);

            // An id that is not a canonical GUID is one the process is not asked to accept.
            if (!MicrosoftTenants.TryParseCanonical(claims.TenantId, out var tenantId)
                || !MicrosoftTenants.TryParseCanonical(claims.ObjectId, out var objectId))
            {
                return null;
            }

            // Each part is written back in canonical form, so one account always yields the same
            // "tid:oid" string.
            return MicrosoftTenants.Canonical(tenantId) + ":" + MicrosoftTenants.Canonical(objectId);
        }

        /// <summary>
        /// Whether Microsoft has said this id_token's email may be relied on, from the domain
        /// owner's verification.
        /// </summary>
        public static bool IsEmailVerified(IdTokenClaims claims)
        {
            ArgumentNullException.ThrowIfNull(claims);

            // An email the process cannot use is not verified, whatever the flag says.
            return EmailOf(claims) is not null && claims.EmailDomainOwnerVerified;
        }

        /// <summary>The email an id_token names, when it names one the process can use.</summary>
        public static string? EmailOf(IdTokenClaims claims)
        {
            ArgumentNullException.ThrowIfNull(claims);

            var email = claims.Email?.Trim();

            // An email longer than 254 characters, or with nothing before its '@', is not
            // reported as the identity's email at all.
            return email is null || email.Length > 254 || email.IndexOf('@', StringComparison.Ordinal) <= 0
                ? null
                : email;
        }

        /// <summary>
        /// The identity a validated id_token lets the host ask for: its subject, its email and
        /// whether it is verified, and the given and family name when Microsoft wrote them.
        /// </summary>
        public static ExternalIdentity? IdentityOf(IdTokenClaims claims)
        {
            // A null claims object throws from SubjectOf.
            var subject = SubjectOf(claims);
            if (subject is null)
            {
                return null;
            }

            return new ExternalIdentity(
                subject,
                EmailOf(claims),
                IsEmailVerified(claims),
                Blank(claims.GivenName),
                Blank(claims.FamilyName));
        }

        /// <summary>A name or null: the optional name claims are blanked, not refused.</summary>
        private static string? Blank(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
    /// <summary>
    /// The id_token after its signature has checked out: what Microsoft has said about the account.
    /// </summary>
    public sealed class IdTokenClaims
    {
        /// <param name="issuer">The iss claim, exactly as written.</param>
        /// <param name="audiences">Every aud claim, exactly as written.</param>
        /// <param name="expiresAt">The exp claim, when written at all.</param>
        /// <param name="notBefore">The nbf claim, when written at all.</param>
        /// <param name="nonce">The nonce claim, when written at all.</param>
        /// <param name="version">The ver claim, exactly as written.</param>
        /// <param name="tenantId">The tid claim, the tenant the account lives in.</param>
        /// <param name="objectId">The oid claim; together with tid it names the account within the tenant.</param>
        /// <param name="email">The email claim, when written at all.</param>
        /// <param name="emailDomainOwnerVerified">Whether the email's domain owner has verified it.</param>
        /// <param name="givenName">The given_name claim, when written at all.</param>
        /// <param name="familyName">The family_name claim, when written at all.</param>
        public IdTokenClaims(
            string issuer,
            IReadOnlyList<string> audiences,
            long? expiresAt,
            long? notBefore,
            string? nonce,
            string? version,
            string? tenantId,
            string? objectId,
            string? email,
            bool emailDomainOwnerVerified,
            string? givenName = null,
            string? familyName = null)
        {
            Issuer = issuer;
            Audiences = audiences;
            ExpiresAt = expiresAt;
            NotBefore = notBefore;
            Nonce = nonce;
            Version = version;
            TenantId = tenantId;
            ObjectId = objectId;
            Email = email;
            EmailDomainOwnerVerified = emailDomainOwnerVerified;
            GivenName = givenName;
            FamilyName = familyName;
        }

        /// <summary>The iss claim, exactly as written.</summary>
        public string Issuer { get; }

        /// <summary>Every aud claim, exactly as written.</summary>
        public IReadOnlyList<string> Audiences { get; }

        /// <summary>The exp claim, when written at all.</summary>
        public long? ExpiresAt { get; }

        /// <summary>The nbf claim, when written at all.</summary>
        public long? NotBefore { get; }

        /// <summary>The nonce claim, when written at all.</summary>
        public string? Nonce { get; }

        /// <summary>The ver claim, exactly as written.</summary>
        public string? Version { get; }

        /// <summary>The tid claim, the tenant the account lives in.</summary>
        public string? TenantId { get; }

        /// <summary>The oid claim; together with tid it names the account within the tenant.</summary>
        public string? ObjectId { get; }

        /// <summary>The email claim, when written at all.</summary>
        public string? Email { get; }

        /// <summary>Whether the email's domain owner has verified it.</summary>
        public bool EmailDomainOwnerVerified { get; }

        /// <summary>The given_name claim, when written at all.</summary>
        public string? GivenName { get; }

        /// <summary>The family_name claim, when written at all.</summary>
        public string? FamilyName { get; }
    }
}
