/*
 * Drives SignInCore.FinishAsync directly with ID tokens that IdentityStandIn signs, so each token
 * check can be broken on its own. Answering serves as both the token endpoint and the signing key
 * source: it returns the given token for any code and publishes one key. Every broken token must
 * end in SignInFailedException with ProtocolError. The last test goes through the full plugin,
 * because admitting a tenant depends on the configured tenant, domain resolution and the allowed
 * list.
 */
using System.Text.Json;
using Hostpanel.Sdk.Plugins.SignIn;
using MicrosoftIdentity;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Application;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Tests
{
    public class SignInCoreTests
    {
        /// <summary>
        /// ClaimsFor writes this nonce into the token, and FinishAsync passes the same value. Only
        /// the nonce row below breaks the match.
        /// </summary>
        private const string Nonce = "the-nonce";

        /// <summary>Microsoft as the core sees it, answering any code with the token a test wrote.</summary>
        private sealed class Answering(string idToken, SigningKey key) : IMicrosoftIdentityApi, ISigningKeySource
        {
            public Task<string> RedeemCodeAsync(string code, string codeVerifier, Uri redirectUri, CancellationToken ct) => Task.FromResult(idToken);

            public Task<IReadOnlyList<SigningKey>> FetchSigningKeysAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<SigningKey>>([key]);

            /// <summary>
            /// With the "organizations" tenant there is no domain to resolve. A call here would
            /// throw NotSupportedException and fail the test rather than pass as a refusal.
            /// </summary>
            public Task<Guid> ResolveTenantIdAsync(CancellationToken ct) => throw new NotSupportedException();

            /// <summary>
            /// Any other kid gets null, which is how a token signed under an unpublished kid is
            /// looked up.
            /// </summary>
            public Task<SigningKey?> FindAsync(string keyId, CancellationToken ct) => Task.FromResult(keyId == key.KeyId ? key : null);
        }

        private static Task<ExternalIdentity> FinishAsync(IdentityStandIn standIn, string idToken)
        {
            // The published key is the RSA public key of IdentityStandIn under its own KeyId. Only
            // tokens it signs with that kid and key can verify.
            var key = new SigningKey(standIn.KeyId, standIn.PublicKey.Modulus!, standIn.PublicKey.Exponent!);
            TenantSetting.TryParse("organizations", out var tenant);
            var microsoft = new Answering(idToken, key);
            var core = new SignInCore(microsoft, microsoft, new SignInSettings(tenant!, standIn.Data.App.ClientId, []), standIn.Address, TimeProvider.System);
            return core.FinishAsync("code", "verifier", new Uri(standIn.Data.App.RedirectUri), Nonce, default);
        }

        private static async Task AssertRefusedAsync(IdentityStandIn standIn, string idToken)
        {
            var error = await Assert.ThrowsAsync<SignInFailedException>(() => FinishAsync(standIn, idToken));
            Assert.Equal(SignInFailureReason.ProtocolError, error.Reason);
        }

        [Fact]
        public async Task RefusesATokenNotSignedRs256ByAPublishedKey()
        {
            var standIn = await Host.StandIn;
            var claims = standIn.ClaimsFor(standIn.Data.Accounts[0], Nonce);
            // The forged token keeps the header and signature of the first account's token, but
            // carries the payload rewritten for the second account. The signature no longer covers
            // the payload.
            var signed = standIn.Sign(claims).Split('.');
            claims["oid"] = standIn.Data.Accounts[1].ObjectId;
            var forged = string.Join('.', signed[0], standIn.Sign(claims).Split('.')[1], signed[2]);

            await AssertRefusedAsync(standIn, forged);
            // Both tokens are signed validly, but one names a kid that FindAsync does not know,
            // and the other declares RS384 instead of RS256.
            await AssertRefusedAsync(standIn, standIn.Sign(claims, kid: "unpublished"));
            await AssertRefusedAsync(standIn, standIn.Sign(claims, alg: "RS384"));
        }

        /// <summary>
        /// Each row replaces one claim in an otherwise valid token: a different nonce, an audience
        /// without the client id, another tenant's issuer, version 1.0, an expiry far in the past,
        /// and a not-before time far in the future.
        /// </summary>
        [Theory]
        [InlineData("nonce", "\"another-nonce\"")]
        [InlineData("aud", "[\"another-client\"]")]
        [InlineData("iss", "\"https://login.microsoftonline.com/4d48cd41-8e22-4475-a835-5dcef82150d4/v2.0\"")]
        [InlineData("ver", "\"1.0\"")]
        [InlineData("exp", "1000000000")]
        [InlineData("nbf", "99999999999")]
        public async Task RefusesATokenWhoseClaimsDoNotHold(string claim, string json)
        {
            var standIn = await Host.StandIn;
            var claims = standIn.ClaimsFor(standIn.Data.Accounts[0], Nonce);
            claims[claim] = JsonSerializer.Deserialize<JsonElement>(json);

            await AssertRefusedAsync(standIn, standIn.Sign(claims));
        }

        [Fact]
        public async Task ReadsAnAudienceListHoldingTheClientId()
        {
            var standIn = await Host.StandIn;
            var claims = standIn.ClaimsFor(standIn.Data.Accounts[0], Nonce);
            // An audience list is accepted as long as one entry is the client id.
            claims["aud"] = new[] { "another-client", standIn.Data.App.ClientId };

            Assert.Equal(standIn.Data.Accounts[0].Email, (await FinishAsync(standIn, standIn.Sign(claims))).Email);
        }

        [Fact]
        public async Task AdmitsOnlyTheConfiguredAndAllowedTenants()
        {
            var standIn = await Host.StandIn;
            // The subject is "tenant:object", and a dashed GUID is 36 characters long, so
            // Subject[..36] below is the tenant id. Single requires exactly one account in the
            // second tenant.
            var (northwind, tailspin) = (standIn.Data.Tenants[0], standIn.Data.Tenants[1]);
            var grace = standIn.Data.Accounts.Single(a => a.Tenant == tailspin.Id).Email;

            // A domain is resolved through the tenant metadata, and its tenant alone admitted.
            Assert.Equal(tailspin.Id, (await Host.SignInAsync(standIn, Host.Plugin(standIn, tailspin.Domain), grace)).Subject[..36]);
            // Each configuration admits only the first tenant: by id, by domain, or as the sole
            // allowed tenant under "organizations". The second tenant's account therefore fails
            // with TenantNotAllowed, not with a protocol error.
            foreach (var plugin in new[]
            {
                Host.Plugin(standIn, northwind.Id),
                Host.Plugin(standIn, northwind.Domain),
                Host.Plugin(standIn, "organizations", allowedTenants: northwind.Id),
            })
            {
                var error = await Assert.ThrowsAsync<SignInFailedException>(() => Host.SignInAsync(standIn, plugin, grace));
                Assert.Equal(SignInFailureReason.TenantNotAllowed, error.Reason);
            }
        }
    }
}
