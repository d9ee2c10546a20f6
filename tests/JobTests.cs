/*
 * Runs the plugin end to end, as a host would. Host builds in-memory settings and a
 * MicrosoftSignInPlugin aimed at the shared IdentityStandIn's address. SignInAsync then calls
 * BeginSignIn, fetches that address with a client that does not follow redirects, and passes the
 * returned code and the PKCE verifier to FinishSignInAsync. JobTests uses this path to check three
 * things: a bad setting stops construction, the authorize address carries every expected query
 * parameter, and accounts of two different tenants both finish.
 */
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.SignIn;
using Microsoft.Extensions.Configuration;
using MicrosoftIdentity;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain;

namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Tests
{
    /// <summary>The plugin as a host runs it, against the stand-in for Microsoft.</summary>
    internal static class Host
    {
        /// <summary>One stand-in for the whole run, on a free loopback port.</summary>
        public static readonly Task<IdentityStandIn> StandIn = IdentityStandIn.StartAsync();

        /// <summary>
        /// The keys sit under "integration:microsoft-signin:". The client id and secret come from
        /// IdentityStandIn's own app data, so code redemption against it succeeds. A null
        /// allowedTenants leaves that key with no value.
        /// </summary>
        public static IConfiguration Settings(IdentityStandIn standIn, string tenant, string? allowedTenants = null)
            => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["integration:microsoft-signin:tenant"] = tenant,
                ["integration:microsoft-signin:client_id"] = standIn.Data.App.ClientId,
                ["integration:microsoft-signin:client_secret"] = standIn.Data.App.ClientSecret,
                ["integration:microsoft-signin:allowed_tenants"] = allowedTenants,
            }).Build();

        /// <summary>
        /// The last argument is standIn.Address. With it, the authorize address is built under the
        /// local server's address, as the assert at 105 shows, and the later sign-in calls go there
        /// too.
        /// </summary>
        public static MicrosoftSignInPlugin Plugin(IdentityStandIn standIn, string tenant, string? allowedTenants = null)
            => new(Settings(standIn, tenant, allowedTenants), new HttpClient(), new PluginHttp(), TimeProvider.System, standIn.Address);

        /// <summary>Begins a sign-in, follows the address as a browser would, and finishes it with the code.</summary>
        public static async Task<ExternalIdentity> SignInAsync(IdentityStandIn standIn, MicrosoftSignInPlugin plugin, string loginHint)
        {
            // 32 random bytes encode to 43 base64url characters. The challenge is the base64url
            // SHA-256 of the verifier's ASCII bytes, which is the S256 PKCE method that
            // BeginSignIn advertises.
            var verifier = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
            var challenge = Base64Url.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            // The same context.Nonce is handed to FinishSignInAsync below, so the nonce in the
            // issued token matches.
            var context = new SignInChallengeContext(new Uri(standIn.Data.App.RedirectUri), "state", "nonce", challenge, loginHint);
            // Redirects are not followed. The answer's Location header points back at the redirect
            // URI, and the code is read from its query instead.
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var answer = await browser.GetAsync(plugin.BeginSignIn(context));
            // Both null-forgiving operators throw if the answer was not a redirect carrying a
            // code, so a failed authorize step surfaces here.
            var code = HttpUtility.ParseQueryString(answer.Headers.Location!.Query)["code"]!;
            return await plugin.FinishSignInAsync(code, verifier, context.RedirectUri, context.Nonce);
        }
    }

    public class JobTests
    {
        [Fact]
        public async Task AnUnusableSettingStopsThePluginNamingIt()
        {
            var standIn = await Host.StandIn;
            var settings = Host.Settings(standIn, "organizations");
            settings["integration:microsoft-signin:client_secret"] = " ";

            var error = Assert.Throws<InvalidOperationException>(() => new MicrosoftSignInPlugin(settings, new HttpClient(), new PluginHttp(), TimeProvider.System));
            Assert.Contains("client secret", error.Message);
        }

        [Fact]
        public async Task BeginsASignInAtTheConfiguredTenantsAuthorizeEndpoint()
        {
            var standIn = await Host.StandIn;
            // The redirect URI carries its own query, so the assert at 108 checks that it travels
            // as one parameter and comes back unchanged. The login hint is padded so the assert at
            // 111 can see it trimmed.
            var context = new SignInChallengeContext(new Uri("https://panel.example/back?to=a&b=c"), "the-state", "the-nonce", "the-challenge", " ada@northwind.example ");

            // The tenant is written in mixed case. The assert below expects it lowercased as the
            // first path segment, followed by oauth2/v2.0/authorize.
            var address = Host.Plugin(standIn, "Northwind.Example").BeginSignIn(context);

            Assert.Equal(new Uri(standIn.Address, "northwind.example/oauth2/v2.0/authorize").AbsoluteUri, address.GetLeftPart(UriPartial.Path));
            var query = HttpUtility.ParseQueryString(address.Query);
            Assert.Equal(standIn.Data.App.ClientId, query["client_id"]);
            Assert.Equal("https://panel.example/back?to=a&b=c", query["redirect_uri"]);
            Assert.Equal(("code", "query", "openid email profile", "select_account"), (query["response_type"], query["response_mode"], query["scope"], query["prompt"]));
            Assert.Equal(("the-state", "the-nonce", "the-challenge", "S256"), (query["state"], query["nonce"], query["code_challenge"], query["code_challenge_method"]));
            Assert.Equal("ada@northwind.example", query["login_hint"]);
        }

        [Fact]
        public async Task FinishesSignInsForAccountsOfTwoTenants()
        {
            var standIn = await Host.StandIn;
            // With "organizations" and no allowed_tenants, one plugin instance must admit accounts
            // from every tenant in the data.
            var plugin = Host.Plugin(standIn, "organizations");

            foreach (var account in standIn.Data.Accounts)
            {
                var identity = await Host.SignInAsync(standIn, plugin, account.Email);

                // The subject is the tenant id and the object id joined by a colon, matching
                // IdentityRules.
                Assert.Equal($"{account.Tenant}:{account.ObjectId}", identity.Subject);
                Assert.Equal((account.Email, account.DomainOwnerVerified), (identity.Email, identity.EmailVerified));
                Assert.Equal((account.GivenName, account.FamilyName), (identity.GivenName, identity.FamilyName));
            }

            // Confirms that the loop really crossed two tenants. It also needs at least two
            // accounts in the data.
            Assert.NotEqual(standIn.Data.Accounts[0].Tenant, standIn.Data.Accounts[1].Tenant);
        }
    }
}
