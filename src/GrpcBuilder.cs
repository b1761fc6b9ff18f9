/*
 * Holds the service collection that AddGrpc passes to its configure callback.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Moonlit.GrpdExtensions;

internal class GrpcBuilder : IGrpcBuilder
{
    public IServiceCollection Services { get; set; }
}
