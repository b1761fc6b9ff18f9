/*
 * Maps server statuses on blocking unary client calls back to exceptions and prints each outgoing
 * method and host to the console; asynchronous calls are not handled here.
 */
using System;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Microsoft.Extensions.Logging;
using Moonlit.DependencyInjection;

namespace Moonlit.GrpdExtensions.ClientServiceInterceptors;

public class HandleClientServiceExceptionInterceptor: Interceptor,IClientServiceInterceptor
{

    public override TResponse BlockingUnaryCall<TRequest, TResponse>(TRequest request,
        ClientInterceptorContext<TRequest, TResponse> context, BlockingUnaryCallContinuation<TRequest, TResponse> continuation)
    {
        try
        {
            Console.WriteLine("calling "+context.Method.FullName+" to "+context.Host);
            return base.BlockingUnaryCall(request, context, continuation);
        }
        catch (RpcException e) when (e.StatusCode == StatusCode.InvalidArgument)
        {
            // InvalidArgument is what the server interceptor sends for a validation failure, so
            // its detail is rethrown as the same exception type.
            throw new MoonlitValidationException(e.Status.Detail);
        }
        catch (RpcException e) when(e.StatusCode==StatusCode.Internal)
        {
            // Internal becomes a plain Exception, and codes that no filter matches, such as
            // NotFound, escape as the original RpcException.
            throw new Exception($"e.Status.Detail({e.StatusCode}), {e.Message}");
        }
        catch (RpcException e) when(e.StatusCode==StatusCode.Unimplemented)
        {
            throw new Exception($"e.Status.Detail({e.StatusCode}), {e.Message}");
        }
    }
    public int Order =>50;
}
