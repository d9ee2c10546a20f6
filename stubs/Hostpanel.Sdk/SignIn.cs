// A stand-in for the host's plugin SDK, which no registry serves: only the members the plugin
// calls.
using System;

namespace Hostpanel.Sdk.Plugins.SignIn
{
    /// <summary>What the host hands a plugin to begin a sign-in; the host keeps the secrets behind it.</summary>
    public sealed class SignInChallengeContext
    {
        public SignInChallengeContext(Uri redirectUri, string state, string nonce, string codeChallenge, string? loginHint = null)
        {
            RedirectUri = redirectUri;
            State = state;
            Nonce = nonce;
            CodeChallenge = codeChallenge;
            LoginHint = loginHint;
        }

        /// <summary>Where the person comes back to the host.</summary>
        public Uri RedirectUri { get; }

        /// <summary>The value the host checks when the person comes back.</summary>
        public string State { get; }

        /// <summary>The value the id_token must carry back.</summary>
        public string Nonce { get; }

        /// <summary>The S256 PKCE challenge for the host's code verifier.</summary>
        public string CodeChallenge { get; }

        /// <summary>The account the person means to sign in with, when known.</summary>
        public string? LoginHint { get; }
    }
    /// <summary>Who a plugin says signed in.</summary>
    public sealed class ExternalIdentity
    {
        public ExternalIdentity(string subject, string? email, bool emailVerified, string? givenName, string? familyName)
        {
            Subject = subject;
            Email = email;
            EmailVerified = emailVerified;
            GivenName = givenName;
            FamilyName = familyName;
        }

        /// <summary>The account, stable for as long as it exists.</summary>
        public string Subject { get; }

        /// <summary>The account's email, when it has one.</summary>
        public string? Email { get; }

        /// <summary>Whether the email may be relied on.</summary>
        public bool EmailVerified { get; }

        /// <summary>The given name, when known.</summary>
        public string? GivenName { get; }

        /// <summary>The family name, when known.</summary>
        public string? FamilyName { get; }
    }
}
