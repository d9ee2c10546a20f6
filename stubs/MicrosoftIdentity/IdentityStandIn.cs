// A stand-in for Microsoft's identity platform, which is not to be had here and is not rebuilt: a
// small server on loopback with one registered app, two tenants and a few accounts of its own
// (standin.json), and an RSA key it makes when it starts. It serves the authorize, token, keys and
// metadata endpoints the plugin calls, and signs real id_tokens.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MicrosoftIdentity
{
    /// <summary>The registered app: who may ask, with which secret, and where the person is sent back.</summary>
    public sealed record App(string ClientId, string ClientSecret, string RedirectUri);

    /// <summary>A tenant, known by its id and by its domain.</summary>
    public sealed record Tenant(string Id, string Domain);

    /// <summary>An account, and what its id_token says of it.</summary>
    public sealed record Account(string Email, string Tenant, string ObjectId, string GivenName, string FamilyName, bool DomainOwnerVerified);

    /// <summary>What standin.json holds.</summary>
    public sealed record StandInData(App App, List<Tenant> Tenants, List<Account> Accounts);

    /// <summary>The stand-in server for Microsoft's identity platform.</summary>
    public sealed class IdentityStandIn : IAsyncDisposable
    {
        /// <summary>What an authorization code was given for, until it is redeemed once.</summary>
        private sealed record Grant(Account Account, string Nonce, string Challenge);

        private readonly WebApplication _app;
        private readonly RSA _key = RSA.Create(2048);
        private readonly ConcurrentDictionary<string, Grant> _codes = new();

        private IdentityStandIn(WebApplication app, StandInData data)
        {
            _app = app;
            Data = data;
            KeyId = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(8));
        }

        /// <summary>The app, tenants and accounts it knows.</summary>
        public StandInData Data { get; }

        /// <summary>The kid its key is published and named under.</summary>
        public string KeyId { get; }

        /// <summary>The public half of its signing key.</summary>
        public RSAParameters PublicKey => _key.ExportParameters(false);

        /// <summary>Where it listens, ending in '/', as an authority.</summary>
        public Uri Address => new(_app.Urls.First().TrimEnd('/') + "/");

        /// <summary>Starts it at a loopback address; port 0 takes a free one.</summary>
        public static async Task<IdentityStandIn> StartAsync(string url = "http://127.0.0.1:0")
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var json = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "standin.json"));
            var standIn = new IdentityStandIn(builder.Build(), JsonSerializer.Deserialize<StandInData>(json, JsonSerializerOptions.Web)!);

            var app = standIn._app;
            app.Urls.Add(url);
            app.MapGet("/{tenant}/oauth2/v2.0/authorize", standIn.Authorize);
            app.MapPost("/{tenant}/oauth2/v2.0/token", standIn.TokenAsync);
            app.MapGet("/{tenant}/discovery/v2.0/keys", standIn.Keys);
            app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", standIn.Metadata);
            await app.StartAsync();
            return standIn;
        }

        /// <summary>Runs until the process is told to stop.</summary>
        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await _app.DisposeAsync();
            _key.Dispose();
        }

        /// <summary>The claims of an id_token for this account, as the token endpoint writes them.</summary>
        public Dictionary<string, object?> ClaimsFor(Account account, string nonce)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return new()
            {
                ["ver"] = "2.0",
                ["iss"] = $"https://login.microsoftonline.com/{account.Tenant}/v2.0",
                ["aud"] = Data.App.ClientId,
                ["iat"] = now,
                ["nbf"] = now,
                ["exp"] = now + 3600,
                ["nonce"] = nonce,
                ["tid"] = account.Tenant,
                ["oid"] = account.ObjectId,
                ["email"] = account.Email,
                ["xms_edov"] = account.DomainOwnerVerified,
                ["given_name"] = account.GivenName,
                ["family_name"] = account.FamilyName,
            };
        }

        /// <summary>A JSON Web Token of these claims, signed RS256 with its key whatever alg and kid the header names.</summary>
        public string Sign(IDictionary<string, object?> claims, string alg = "RS256", string? kid = null)
        {
            var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { typ = "JWT", alg, kid = kid ?? KeyId }));
            var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
            var signature = _key.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return header + "." + payload + "." + Base64Url.EncodeToString(signature);
        }

        /// <summary>The tenant a path names by id or domain; common and organizations name no one tenant.</summary>
        private bool Knows(string segment, out Tenant? tenant)
        {
            tenant = Data.Tenants.FirstOrDefault(t => t.Id == segment || string.Equals(t.Domain, segment, StringComparison.OrdinalIgnoreCase));
            return tenant is not null || segment is "common" or "organizations";
        }

        private IResult Authorize(string tenant, HttpRequest request)
        {
            var query = request.Query;
            if (!Knows(tenant, out _) || query["client_id"] != Data.App.ClientId || query["redirect_uri"] != Data.App.RedirectUri
                || query["response_type"] != "code" || query["code_challenge_method"] != "S256")
            {
                return Results.BadRequest(new { error = "invalid_request" });
            }

            // The login hint picks the account; without one, the first account stands in for the
            // one a person would pick.
            var hint = query["login_hint"].ToString();
            var account = Data.Accounts.FirstOrDefault(a => hint.Length == 0 || string.Equals(a.Email, hint, StringComparison.OrdinalIgnoreCase));
            if (account is null)
            {
                return Results.BadRequest(new { error = "invalid_request" });
            }

            var code = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            _codes[code] = new Grant(account, query["nonce"].ToString(), query["code_challenge"].ToString());
            return Results.Redirect(QueryHelpers.AddQueryString(Data.App.RedirectUri, new Dictionary<string, string?>
            {
                ["code"] = code,
                ["state"] = query["state"],
            }));
        }

        private async Task<IResult> TokenAsync(string tenant, HttpRequest request)
        {
            var form = await request.ReadFormAsync();
            if (!Knows(tenant, out _) || form["client_id"] != Data.App.ClientId || form["client_secret"] != Data.App.ClientSecret)
            {
                return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
            }

            // A code is good once, for the one redirect address, and for the verifier
            // whose S256 hash is the challenge it was given with.
            var verifier = Encoding.ASCII.GetBytes(form["code_verifier"].ToString());
            if (form["grant_type"] != "authorization_code"
                || !_codes.TryRemove(form["code"].ToString(), out var grant)
                || form["redirect_uri"] != Data.App.RedirectUri
                || Base64Url.EncodeToString(SHA256.HashData(verifier)) != grant.Challenge)
            {
                return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
            }

            return Results.Json(new { token_type = "Bearer", id_token = Sign(ClaimsFor(grant.Account, grant.Nonce)) });
        }

        private IResult Keys(string tenant)
        {
            var key = PublicKey;
            return Knows(tenant, out _)
                ? Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", kid = KeyId, n = Base64Url.EncodeToString(key.Modulus), e = Base64Url.EncodeToString(key.Exponent) } } })
                : Results.BadRequest(new { error = "invalid_tenant" });
        }

        private IResult Metadata(string tenant)
        {
            // For common and organizations Microsoft writes the issuer as a template, with no one
            // tenant in it.
            return Knows(tenant, out var known)
                ? Results.Json(new { issuer = $"https://login.microsoftonline.com/{known?.Id ?? "{tenantid}"}/v2.0" })
                : Results.BadRequest(new { error = "invalid_tenant" });
        }
    }
}
