// An example host: the host's part of a sign-in and no more. It reads its configuration
// (example.json, which the command line overrides), creates the plugin, prints the address that
// begins a sign-in, reads back the address the browser returned to, checks the state, finishes the
// sign-in and prints the identity or the refusal.
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.SignIn;
using Microsoft.Extensions.Configuration;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain;
using Renrelia.Hostpanel.Plugins.MicrosoftSignIn.Domain.Exceptions;

var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "example.json"))
    .AddCommandLine(args)
    .Build();

MicrosoftSignInPlugin plugin;
try
{
    // Microsoft's own endpoints, unless --authority names another, such as the stand-in's.
    var authority = configuration["authority"] is { Length: > 0 } named ? new Uri(named) : null;
    plugin = new MicrosoftSignInPlugin(configuration, new HttpClient(), new PluginHttp(), TimeProvider.System, authority);
}
catch (InvalidOperationException e)
{
    Console.Error.WriteLine(e.Message);
    return 2;
}

// The host keeps these for the sign-in: the state it checks on the way back, the nonce the
// id_token must carry, and the PKCE verifier whose S256 hash Microsoft is shown first.
static string Secret() => Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
var (state, nonce, verifier) = (Secret(), Secret(), Secret());
var challenge = Base64Url.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
var redirectUri = new Uri(configuration["redirect_uri"]!);

Console.WriteLine("Open this address to sign in:");
Console.WriteLine(plugin.BeginSignIn(new SignInChallengeContext(redirectUri, state, nonce, challenge, configuration["login_hint"])).AbsoluteUri);
Console.WriteLine("Then paste the address the browser came back to:");

var back = Uri.TryCreate(Console.ReadLine()?.Trim(), UriKind.Absolute, out var address) ? HttpUtility.ParseQueryString(address.Query) : new();
if (back["state"] != state || back["code"] is not { } code)
{
    Console.Error.WriteLine($"That address is not this sign-in's answer{(back["error"] is { } error ? $": {error}" : ".")}");
    return 1;
}

try
{
    var identity = await plugin.FinishSignInAsync(code, verifier, redirectUri, nonce);
    Console.WriteLine($"subject: {identity.Subject}");
    Console.WriteLine($"email: {identity.Email} (verified: {identity.EmailVerified})");
    Console.WriteLine($"name: {identity.GivenName} {identity.FamilyName}");
    return 0;
}
catch (SignInFailedException e)
{
    Console.Error.WriteLine($"Sign-in refused ({e.Reason}): {e.Message}");
    return 1;
}
