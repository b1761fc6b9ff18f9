/*
 * Marks the interceptors a service builder applies, in ascending Order.
 */
using Grpc.Core.Interceptors;

namespace Moonlit.GrpdExtensions;

public interface IServerServiceInterceptor
{
    public int Order { get; }
   
}
