/*
 * Checks two domain helpers. Base64Url reads only strict URL-safe base64 and writes it the same
 * way. IdentityRules turns ID token claims into a subject, an email and names, and yields nothing
 * when a value is not in the form it accepts.
 */
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain;

namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Tests
{
    public class DomainTests
    {
        private const string Tenant = "f1e7ea2c-982a-44d3-8ff5-084f7654700d";
        private const string Account = "2f080137-16e2-412c-95e2-cae01a197603";

        /// <summary>
        /// "-_8" is three characters, which carry 18 bits: two whole bytes plus two zero bits.
        /// Padding and the '+' and '/' alphabet are refused. "-_8-_" is also refused, because five
        /// characters leave one over, and one character cannot finish a byte. A refused read leaves
        /// bytes empty rather than null, since Equal compares against an empty collection.
        /// </summary>
        [Theory]
        [InlineData("-_8", true)]
        [InlineData("-_8=", false)]
        [InlineData("+/8", false)]
        [InlineData("-_8-_", false)]
        public void Base64UrlReadsOnlyUnpaddedUrlSafeText(string text, bool read)
        {
            Assert.Equal(read, Base64Url.TryDecode(text, out var bytes));
            Assert.Equal(read ? [0xfb, 0xff] : [], bytes);
            Assert.Equal("-_8", Base64Url.Encode([0xfb, 0xff]));
        }

        /// <summary>
        /// Only the tenant id, email and verified flag vary. The given name is padded and the
        /// family name is blank, so the asserts can show names being trimmed and a blank name
        /// becoming null.
        /// </summary>
        private static IdTokenClaims Claims(string tenantId, string? email, bool verified)
            => new("issuer", [], null, null, null, "2.0", tenantId, Account, email, verified, " Ada ", " ");

        [Fact]
        public void IdentityRulesNameOnlyCanonicalAccountsAndUsableEmails()
        {
            // An uppercase tenant id gives no identity at all, so only the lowercase spelling can
            // form a subject.
            Assert.Null(IdentityRules.IdentityOf(Claims(Tenant.ToUpperInvariant(), null, false)));

            var identity = IdentityRules.IdentityOf(Claims(Tenant, " ada@northwind.example ", true))!;
            Assert.Equal(($"{Tenant}:{Account}", "ada@northwind.example", true), (identity.Subject, identity.Email, identity.EmailVerified));
            Assert.Equal(("Ada", null), (identity.GivenName, identity.FamilyName));

            // This address is 260 characters. It is dropped, and the verified flag falls to false
            // with it, even though the claim said true.
            identity = IdentityRules.IdentityOf(Claims(Tenant, new string('a', 250) + "@n.example", true))!;
            Assert.Equal((null, false), (identity.Email, identity.EmailVerified));
            // An address with nothing before the '@' gives no email.
            Assert.Null(IdentityRules.EmailOf(Claims(Tenant, "@northwind.example", true)));
        }
    }
}
