using Microsoft.Extensions.DependencyInjection;

namespace Pelremex.Component.Board;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddPelremexBoard(this IServiceCollection services)
    {
        // The interop of the controls from other versions (VertexComponent, LineCompnent,
        // RectComponent, JSInvokableComponent), one per circuit.
        return services.AddScoped<BoardJsInterop>();
    }
}
