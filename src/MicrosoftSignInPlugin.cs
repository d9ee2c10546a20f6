using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.SignIn;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Application;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Infrastructure;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;

namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn
{
    /// <summary>The plugin the host creates: sign-in with a Microsoft account, begun and finished.</summary>
    public sealed class MicrosoftSignInPlugin
    {
        private readonly SignInCore _core;

        /// <param name="configuration">The host's configuration, holding the integration:microsoft-signin settings.</param>
        /// <param name="http">The client every call to Microsoft goes through.</param>
        /// <param name="pluginHttp">The host's guard on those calls.</param>
        /// <param name="time">The clock tokens and cached keys are judged by.</param>
        /// <param name="authority">Where Microsoft's endpoints are; Microsoft's own unless the host names another.</param>
        public MicrosoftSignInPlugin(IConfiguration configuration, HttpClient http, PluginHttp pluginHttp, TimeProvider time, Uri? authority = null)
        {
            // A missing or unusable setting stops the plugin here, with its message.
            var options = new MicrosoftSettingsReader(configuration).Read();
            authority ??= MicrosoftEndpoint.DefaultAuthority;

            var client = new MicrosoftIdentityClient(http, pluginHttp, options, authority);
            // One cache for the plugin's lifetime, so keys are fetched once a day, not once a sign-in.
            var keys = new CachedSigningKeySource(new SigningKeyCache(time), client);
            _core = new SignInCore(client, keys, options.Settings, authority, time);
        }

        /// <summary>The address at Microsoft that begins a sign-in for this context.</summary>
        public Uri BeginSignIn(SignInChallengeContext context) => _core.Begin(context);

        /// <summary>The identity for the code the person came back with, given what the sign-in began with.</summary>
        public Task<ExternalIdentity> FinishSignInAsync(string code, string codeVerifier, Uri redirectUri, string nonce, CancellationToken ct = default)
            => _core.FinishAsync(code, codeVerifier, redirectUri, nonce, ct);
    }
}
