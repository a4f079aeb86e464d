// Stand-in for the MiriDex entitlements service: runs MiriDexServiceStandIn until stopped.
// It holds no customer, so every lookup answers 404 (no entitlements).
using MiriDex.Stubs;

await using var standIn = new MiriDexServiceStandIn(args);
await standIn.RunAsync();
