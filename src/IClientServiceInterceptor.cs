/*
 * Marks the interceptors GrpcClientBuilder keeps, sorted by ascending Order before they are
 * layered.
 */
using Grpc.Core.Interceptors;
using Moonlit.DependencyInjection;
using Moonlit.GrpdExtensions.ClientServiceInterceptors;

namespace Moonlit.GrpdExtensions;

public interface IClientServiceInterceptor
{
    public int Order { get; }
   
}
