using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.SignIn;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Application.Interfaces
{
    /// <summary>Microsoft's signing keys, as the sign-in core looks them up.</summary>
    public interface ISigningKeySource
    {
        /// <summary>The key with this identifier, or null when Microsoft publishes none.</summary>
        Task<SigningKey?> FindAsync(string keyId, CancellationToken ct);
    }
    /// <summary>The calls the sign-in core makes to Microsoft.</summary>
    public interface IMicrosoftIdentityApi
    {
        /// <summary>Redeems an authorization code for its id_token.</summary>
        Task<string> RedeemCodeAsync(string code, string codeVerifier, Uri redirectUri, CancellationToken ct);

        /// <summary>Microsoft's signing keys for the configured tenant.</summary>
        Task<IReadOnlyList<SigningKey>> FetchSigningKeysAsync(CancellationToken ct);

        /// <summary>The tenant id behind the configured domain.</summary>
        Task<Guid> ResolveTenantIdAsync(CancellationToken ct);
    }
}
namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Application
{
    /// <summary>Begins a sign-in at Microsoft and finishes it: the code redeemed, its id_token checked, the identity read.</summary>
    public sealed class SignInCore
    {
        /// <summary>How many seconds the clocks here and at Microsoft may disagree by on exp and nbf.</summary>
        private const long ClockSkewSeconds = 300;

        private readonly IMicrosoftIdentityApi _api;
        private readonly ISigningKeySource _keys;
        private readonly SignInSettings _settings;
        private readonly Uri _authority;
        private readonly TimeProvider _time;

        public SignInCore(IMicrosoftIdentityApi api, ISigningKeySource keys, SignInSettings settings, Uri authority, TimeProvider time)
        {
            _api = api;
            _keys = keys;
            _settings = settings;
            _authority = authority;
            _time = time;
        }

        /// <summary>The address a person is sent to at Microsoft to begin a sign-in.</summary>
        public Uri Begin(SignInChallengeContext context)
            => AuthorizationRequest.Build(MicrosoftEndpoint.Authorize(_authority, _settings.Tenant), _settings.ClientId, context);

        /// <summary>The identity for the code a person came back with, or a <see cref="SignInFailedException"/>.</summary>
        public async Task<ExternalIdentity> FinishAsync(string code, string codeVerifier, Uri redirectUri, string nonce, CancellationToken ct)
        {
            var idToken = await _api.RedeemCodeAsync(code, codeVerifier, redirectUri, ct).ConfigureAwait(false);
            var claims = await ValidateAsync(idToken, nonce, ct).ConfigureAwait(false);
            return IdentityRules.IdentityOf(claims) ?? throw Refused("The id_token names no account.");
        }

        /// <summary>Checks the id_token's signature, then its claims, and reads them.</summary>
        private async Task<IdTokenClaims> ValidateAsync(string idToken, string nonce, CancellationToken ct)
        {
            var parts = idToken.Split('.');
            if (parts.Length != 3
                || !Base64Url.TryDecode(parts[0], out var headerBytes)
                || !Base64Url.TryDecode(parts[1], out var payloadBytes)
                || !Base64Url.TryDecode(parts[2], out var signature))
            {
                throw Refused("The id_token is not a signed JSON Web Token.");
            }

            using var header = ParseObject(headerBytes);
            // Only RS256: a token that names another algorithm, "none" included, is not one
            // Microsoft signs for this flow.
            if (Text(header.RootElement, "alg") != "RS256" || Text(header.RootElement, "kid") is not { Length: > 0 } kid)
            {
                throw Refused("The id_token is not signed with RS256 under a named key.");
            }

            var key = await _keys.FindAsync(kid, ct).ConfigureAwait(false) ?? throw Refused("The id_token is signed with a key Microsoft does not publish.");
            if (!Verify(key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature))
            {
                throw Refused("The id_token's signature does not check out.");
            }

            // Only now is the payload read as Microsoft's word.
            using var payload = ParseObject(payloadBytes);
            var root = payload.RootElement;
            // aud is one string or an array of them; anything else matches no client id.
            var audiences = root.TryGetProperty("aud", out var aud) && aud.ValueKind == JsonValueKind.Array
                ? aud.EnumerateArray().Select(a => a.ValueKind == JsonValueKind.String ? a.GetString()! : "").ToList()
                : [Text(root, "aud") ?? ""];
            var claims = new IdTokenClaims(
                Text(root, "iss") ?? "",
                audiences,
                Number(root, "exp"),
                Number(root, "nbf"),
                Text(root, "nonce"),
                Text(root, "ver"),
                Text(root, "tid"),
                Text(root, "oid"),
                Text(root, "email"),
                root.TryGetProperty("xms_edov", out var edov) && edov.ValueKind == JsonValueKind.True,
                Text(root, "given_name"),
                Text(root, "family_name"));

            await CheckAsync(claims, nonce, ct).ConfigureAwait(false);
            return claims;
        }

        private async Task CheckAsync(IdTokenClaims claims, string nonce, CancellationToken ct)
        {
            var now = _time.GetUtcNow().ToUnixTimeSeconds();
            // The issuer must be the one for the tenant the token itself names, so a token of one
            // tenant cannot pass as another's.
            if (claims.Version != "2.0"
                || claims.TenantId is null
                || claims.Issuer != $"https://login.microsoftonline.com/{claims.TenantId}/v2.0"
                || !claims.Audiences.Contains(_settings.ClientId, StringComparer.Ordinal)
                || claims.Nonce != nonce
                || claims.ExpiresAt is not { } exp
                || exp <= now - ClockSkewSeconds
                || claims.NotBefore is { } nbf && nbf > now + ClockSkewSeconds
                || !MicrosoftTenants.TryParseCanonical(claims.TenantId, out var tenantId))
            {
                throw Refused("The id_token's claims do not hold for this sign-in.");
            }

            // A configured domain names its tenant only through Microsoft's metadata.
            var configured = _settings.Tenant.IsDomain
                ? await _api.ResolveTenantIdAsync(ct).ConfigureAwait(false)
                : _settings.Tenant.TenantId;
            if (configured is not null && configured != tenantId
                || _settings.AllowedTenants.Count > 0 && !_settings.AllowedTenants.Contains(tenantId))
            {
                throw new SignInFailedException(SignInFailureReason.TenantNotAllowed, "The account's tenant may not sign in here.");
            }
        }

        private static bool Verify(SigningKey key, byte[] data, byte[] signature)
        {
            try
            {
                using var rsa = RSA.Create(new RSAParameters { Modulus = key.Modulus, Exponent = key.Exponent });
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException)
            {
                // A published key that is no RSA key verifies nothing.
                return false;
            }
        }

        private static JsonDocument ParseObject(byte[] json)
        {
            try
            {
                var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    return document;
                }

                document.Dispose();
            }
            catch (JsonException)
            {
                // Not JSON at all: refused below, as is JSON that is not an object.
            }

            throw Refused("The id_token does not hold a JSON object.");
        }

        /// <summary>A string claim, or null when it is missing or not a string.</summary>
        private static string? Text(JsonElement root, string name)
            => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        /// <summary>A time claim in whole seconds, or null when it is missing or not such a number.</summary>
        private static long? Number(JsonElement root, string name)
            => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var seconds) ? seconds : null;

        private static SignInFailedException Refused(string message)
            => new(SignInFailureReason.ProtocolError, message);
    }
}
