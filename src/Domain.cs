using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain
{
    /// <summary>One of Microsoft's public signing keys: an RSA key and the identifier tokens name it by.</summary>
    public sealed class SigningKey
    {
        public SigningKey(string keyId, byte[] modulus, byte[] exponent)
        {
            KeyId = keyId;
            Modulus = modulus;
            Exponent = exponent;
        }

        /// <summary>The kid a token's header names this key by.</summary>
        public string KeyId { get; }

        /// <summary>The RSA modulus, big-endian.</summary>
        public byte[] Modulus { get; }

        /// <summary>The RSA public exponent, big-endian.</summary>
        public byte[] Exponent { get; }
    }
    /// <summary>The one spelling of a tenant or object id that this module writes and accepts back.</summary>
    public static class MicrosoftTenants
    {
        /// <summary>The lowercase, hyphenated form, as Microsoft writes ids in its tokens.</summary>
        public static string Canonical(Guid id) => id.ToString("D");

        /// <summary>True only for text already in the canonical form, so no second spelling of one id passes.</summary>
        public static bool TryParseCanonical(string? text, out Guid id)
            => Guid.TryParseExact(text, "D", out id) && text == Canonical(id);
    }
    /// <summary>The configured tenant: which of Microsoft's endpoints a sign-in goes to, and whom it admits.</summary>
    public sealed class TenantSetting
    {
        // Microsoft's own words for several tenants at once: any work account, any account, or
        // any personal account.
        private static readonly string[] Words = ["common", "organizations", "consumers"];

        // A DNS name of two labels or more, each of letters, digits and inner hyphens. \z rather
        // than $, which would let a trailing newline through into the path.
        private static readonly Regex DomainName = new(
            @"^(?=.{1,253}\z)(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z](?:[a-z0-9-]{0,61}[a-z0-9])?\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private TenantSetting(string segment, Guid? tenantId, bool isDomain)
        {
            Segment = segment;
            TenantId = tenantId;
            IsDomain = isDomain;
        }

        /// <summary>The path segment that names the tenant in each of Microsoft's addresses.</summary>
        public string Segment { get; }

        /// <summary>The tenant id, when the setting is one; only that tenant's accounts may sign in.</summary>
        public Guid? TenantId { get; }

        /// <summary>Whether the setting is a domain name, whose tenant id Microsoft's metadata gives.</summary>
        public bool IsDomain { get; }

        /// <summary>Reads a tenant id, a domain name, or common, organizations or consumers.</summary>
        public static bool TryParse(string? value, out TenantSetting? tenant)
        {
            tenant = null;
            if (value is null)
            {
                return false;
            }

            // Any spelling of a GUID is a tenant id, kept in canonical form. The empty GUID names
            // no tenant.
            if (Guid.TryParse(value, out var id))
            {
                tenant = id == Guid.Empty ? null : new TenantSetting(MicrosoftTenants.Canonical(id), id, isDomain: false);
            }
            else if (Array.IndexOf(Words, value.ToLowerInvariant()) >= 0)
            {
                tenant = new TenantSetting(value.ToLowerInvariant(), null, isDomain: false);
            }
            else if (DomainName.IsMatch(value))
            {
                tenant = new TenantSetting(value.ToLowerInvariant(), null, isDomain: true);
            }

            return tenant is not null;
        }
    }
    /// <summary>Who may sign in, and as which application.</summary>
    public sealed class SignInSettings
    {
        /// <param name="tenant">The tenant whose endpoints a sign-in goes to.</param>
        /// <param name="clientId">The application (client) id, in canonical form.</param>
        /// <param name="allowedTenants">The tenants whose accounts may sign in; empty for no limit.</param>
        public SignInSettings(TenantSetting tenant, string clientId, IReadOnlyList<Guid> allowedTenants)
        {
            Tenant = tenant;
            ClientId = clientId;
            AllowedTenants = allowedTenants;
        }

        /// <summary>The tenant whose endpoints a sign-in goes to.</summary>
        public TenantSetting Tenant { get; }

        /// <summary>The application (client) id, in canonical form.</summary>
        public string ClientId { get; }

        /// <summary>The tenants whose accounts may sign in; empty for no limit.</summary>
        public IReadOnlyList<Guid> AllowedTenants { get; }
    }
}
namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain.Exceptions
{
    /// <summary>Whose it is to act on a refused sign-in.</summary>
    public enum SignInFailureReason
    {
        /// <summary>The answer or token broke the protocol: the person's sign-in is refused and may be begun again.</summary>
        ProtocolError,

        /// <summary>Microsoft refused this application's settings: the operator's to fix.</summary>
        AppRejected,

        /// <summary>Microsoft could not be reached or did not answer: worth another try later.</summary>
        ProviderUnavailable,

        /// <summary>The account's tenant may not sign in here: the person's organisation is refused, not their request.</summary>
        TenantNotAllowed,
    }
    /// <summary>A sign-in that was refused, and whose it is to act on.</summary>
    public sealed class SignInFailedException : Exception
    {
        public SignInFailedException(SignInFailureReason reason, string message)
            : base(message)
        {
            Reason = reason;
        }

        /// <summary>Whose it is to act on the refusal.</summary>
        public SignInFailureReason Reason { get; }
    }
}
