/*
 * Wraps unary server handlers so that failures reach the client as gRPC statuses and each call is
 * logged. A successful call is logged at information level after the handler completes. Other
 * kinds of call pass through the base interceptor unchanged.
 */
using System;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Microsoft.Extensions.Logging;

namespace Moonlit.GrpdExtensions.ExceptionExtensions;

internal class HandleServerServiceExceptionInterceptor: Interceptor,IServerServiceInterceptor
{
    private readonly ILogger _logger;

    public HandleServerServiceExceptionInterceptor(ILogger logger)
    {
        _logger = logger;
    }
    public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
        TRequest request, ServerCallContext context,
        UnaryServerMethod<TRequest, TResponse> continuation)
    {
        try
        {
            var result= await continuation(request, context);
            _logger.LogInformation("call "+context.Method);
            return result;
        }
        catch (RpcException exception)
        {
            // An RpcException already carries a status, so it is rethrown unchanged.
            _logger.LogWarning(exception,"get grpc error when call  $"+context.Method);
            throw;
        }
        catch (MoonlitValidationException e)
        {
            _logger.LogWarning(e,"get validation error when call  $"+context.Method);
            throw new RpcException(new Status(StatusCode.InvalidArgument, e.Message));
        }
        catch (Exception e)
        {
            // Any other exception becomes Internal with a fixed message, so its details stay only
            // in the server log.
            _logger.LogWarning(e,"get fault error when call  $"+context.Method);
            throw new RpcException(new Status(StatusCode.Internal,"未知错误"));
        }
    }

    public int Order=>50;
}
