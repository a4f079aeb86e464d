// The library as a caller uses it: reads "<kind> <guid> [product]" lines from standard input and
// prints each customer's entitlements.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MiriDex.Client.Entitlements;
using MiriDex.Client.Entitlements.Extensions.DependencyInjection;
using MiriDex.Contracts.Entitlements;

var builder = Host.CreateApplicationBuilder(args);
// The product given here is the registered default; with no "Product" setting it is "billing".
_ = builder.Services.AddMiriDexEntitlements(
    builder.Configuration,
    builder.Configuration["Product"] ?? "billing");

using var host = builder.Build();
// Starting the host runs the options validation registered with ValidateOnStart.
await host.StartAsync();
var provider = host.Services.GetRequiredService<IEntitlementsProvider>();

// ReadLine returns null at the end of input, and that ends the loop.
while (Console.ReadLine() is { } line)
{
    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    try
    {
        if (parts.Length is < 2 or > 3)
        {
            throw new FormatException("Expected: <kind> <guid> [product]");
        }

        // An unknown kind makes Enum.Parse throw ArgumentException, and a bad GUID makes
        // Guid.Parse throw FormatException; both are caught below. A two-part line sends an empty
        // product.
        var request = new EntitlementsRequest(
            new CustomerReference(
                Enum.Parse<CustomerReferenceKind>(parts[0], ignoreCase: true),
                Guid.Parse(parts[1])),
            parts.Length == 3 ? parts[2] : string.Empty);
        var response = await provider.GetAsync(request);
        var features = string.Join(", ", response.Features.Select(feature => $"{feature.Key}={feature.Value}"));

        // A missing expiry prints as "none"; otherwise it is written in the round-trip "O" format.
        Console.WriteLine($"{response.Status} [{features}] expires {response.ExpiresAt?.ToString("O") ?? "none"}");
    }
    catch (Exception exception) when (exception is FormatException or ArgumentException)
    {
        // Only input errors are reported here; any other exception ends the program.
        Console.WriteLine($"error: {exception.Message}");
    }
}

await host.StopAsync();
