/*
 * Turns a null unary result into a NotFound error.
 */
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Interceptors;

namespace Moonlit.GrpdExtensions.ExceptionExtensions;

internal class NullServerServiceInterceptor: Interceptor,IServerServiceInterceptor
{
    public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
        TRequest request, ServerCallContext context,
        UnaryServerMethod<TRequest, TResponse> continuation)
    {
        var result = await continuation(request, context);

        if (result == null)
        {
            // The detail text must stay equal to the string NullClientServiceInterceptor
            // matches, or clients will see this error instead of a default result.
            throw new RpcException(new Status(StatusCode.NotFound, "entity not found"));
        }

        return result;
    }

    public int Order => 100;
}
