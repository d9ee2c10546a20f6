// Starts the stand-in for Microsoft's identity platform on loopback, at the address given or
// http://127.0.0.1:5380, until it is stopped.
using MicrosoftIdentity;

await using var standIn = await IdentityStandIn.StartAsync(args.Length > 0 ? args[0] : "http://127.0.0.1:5380");
Console.WriteLine($"Stand-in for Microsoft's identity platform listening at {standIn.Address}");
await standIn.WaitForShutdownAsync();
