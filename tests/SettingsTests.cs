/*
 * Checks how MicrosoftSettingsReader and TenantSetting normalise configuration and what they
 * refuse. Read starts from a full set of valid but oddly written settings, overrides one key, and
 * reads the result. The reader must accept mixed-case keys, braced and dashless GUIDs, a padded
 * secret, and a tenant list with mixed separators and duplicates. When it refuses a setting, it
 * must name that setting in the exception message.
 */
using Microsoft.Extensions.Configuration;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Tests
{
    public class SettingsTests
    {
        private const string Northwind = "f1e7ea2c-982a-44d3-8ff5-084f7654700d";
        private const string Tailspin = "4d48cd41-8e22-4475-a835-5dcef82150d4";

        private static MicrosoftClientOptions Read(string key, string? value)
        {
            // The case-insensitive dictionary lets the override below replace the mixed-case
            // Tenant key instead of adding a second entry beside it.
            var settings = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
            {
                ["Integration:Microsoft-SignIn:Tenant"] = "{F1E7EA2C-982A-44D3-8FF5-084F7654700D}",
                ["integration:microsoft-signin:client_id"] = "648546EF148548EF8C75BFDA56D2A9AE",
                ["integration:microsoft-signin:client_secret"] = " secret ",
                ["integration:microsoft-signin:allowed_tenants"] = $"{Northwind};\n {Tailspin.ToUpperInvariant()},,({Northwind})",
            };
            settings[$"integration:microsoft-signin:{key}"] = value;
            return new MicrosoftSettingsReader(new ConfigurationBuilder().AddInMemoryCollection(settings).Build()).Read();
        }

        [Fact]
        public void ReadsGoodSettingsInOddSpellings()
        {
            // Setting an unknown key leaves every real setting untouched.
            var options = Read("unused", null);

            Assert.Equal(Northwind, options.Settings.Tenant.Segment);
            // The dashless 32-digit client id is stored in lowercase dashed form.
            Assert.Equal("648546ef-1485-48ef-8c75-bfda56d2a9ae", options.Settings.ClientId);
            Assert.Equal("secret", options.ClientSecret);
            Assert.Equal([Guid.Parse(Northwind), Guid.Parse(Tailspin)], options.Settings.AllowedTenants);
        }

        [Theory]
        [InlineData("tenant", null, "tenant")]
        [InlineData("client_id", "00000000-0000-0000-0000-000000000000", "client) id")]
        [InlineData("allowed_tenants", "northwind.example", "allowed tenant")]
        public void NamesAMissingOrUnusableSetting(string key, string? value, string named)
        {
            var error = Assert.Throws<InvalidOperationException>(() => Read(key, value));
            Assert.Contains(named, error.Message);
        }

        [Fact]
        public void RefusesMoreThanAHundredAllowedTenants()
        {
            // 101 distinct GUIDs is one more than the hundred the test name allows, so the count
            // is not reduced by duplicates.
            var ids = string.Join(',', Enumerable.Range(0, 101).Select(_ => Guid.NewGuid()));

            Assert.Contains("too long", Assert.Throws<InvalidOperationException>(() => Read("allowed_tenants", ids)).Message);
        }

        /// <summary>
        /// A braced GUID becomes its lowercase dashed form and sets TenantId. "Organizations" and a
        /// domain are lowercased, and only the domain counts as IsDomain. The all-zero GUID is
        /// refused. So are a slash and a trailing newline, since neither can stand as a single path
        /// segment.
        /// </summary>
        [Theory]
        [InlineData("{F1E7EA2C-982A-44D3-8FF5-084F7654700D}", Northwind, false)]
        [InlineData("Organizations", "organizations", false)]
        [InlineData("Northwind.Example", "northwind.example", true)]
        [InlineData("00000000-0000-0000-0000-000000000000", null, false)]
        [InlineData("north/wind.example", null, false)]
        [InlineData("northwind.example\n", null, false)]
        public void TenantSettingTakesOnlyWhatCanBeAPathSegment(string value, string? segment, bool isDomain)
        {
            Assert.Equal(segment is not null, TenantSetting.TryParse(value, out var tenant));
            Assert.Equal(segment, tenant?.Segment);
            Assert.Equal(isDomain, tenant?.IsDomain ?? false);
            // TenantId equals the parsed GUID only for the GUID spelling.
            Assert.Equal(segment == Northwind, tenant?.TenantId == Guid.Parse(Northwind));
        }
    }
}
