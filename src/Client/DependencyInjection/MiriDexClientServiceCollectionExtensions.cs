using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MiriDex.Client.DependencyInjection;

public static class MiriDexClientServiceCollectionExtensions
{
    private const string BASE_ADDRESS_KEY = "MiriDex:BaseAddress";
    private const string API_KEY_KEY = "MiriDex:ApiKey";

    /// <summary>
    /// Reads the base address and API key when the client is created, so configuration bound
    /// after registration still applies.
    /// </summary>
    public static IServiceCollection AddMiriDexClient(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        _ = services.AddHttpClient<IMiriDexClient, MiriDexClient>(httpClient =>
        {
            httpClient.BaseAddress = new Uri(configuration[BASE_ADDRESS_KEY]!);
            httpClient.DefaultRequestHeaders.Add(
                MiriDexClient.API_KEY_HEADER,
                configuration[API_KEY_KEY]);
        });

        return services;
    }
}
