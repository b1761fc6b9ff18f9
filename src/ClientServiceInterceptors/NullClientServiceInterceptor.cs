/*
 * Converts the server's not-found signal back into a default result on blocking unary calls.
 */
using Grpc.Core.Interceptors;
using Grpc.Core;

namespace Moonlit.GrpdExtensions.ClientServiceInterceptors;

public class NullClientServiceInterceptor: Interceptor,IClientServiceInterceptor
{

    public override TResponse BlockingUnaryCall<TRequest, TResponse>(TRequest request,
        ClientInterceptorContext<TRequest, TResponse> context, BlockingUnaryCallContinuation<TRequest, TResponse> continuation)
    {
        try
        {
            return base.BlockingUnaryCall(request, context, continuation);
        }
        catch (RpcException e) when (e.StatusCode == StatusCode.NotFound && e.Status.Detail=="entity not found")
        {
            return default;
        }
    }


    public int Order => 100;
}
