using Microsoft.Extensions.DependencyInjection;

namespace Pelremex.Component.Board;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddPelremexBoard(this IServiceCollection services)
    {
        // No services registered.
        return services;
    }
}
