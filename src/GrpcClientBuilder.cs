/*
 * Collects a target address and client interceptors, then builds a call invoker over an insecure
 * channel to that address. Connect must run before BuildChannel, and the Enable methods only queue
 * interceptors. The queued interceptors are sorted by Order and layered over the channel when the
 * invoker is built.
 */
using System.Collections.Generic;
using System.Linq;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Moonlit.DependencyInjection;
using Moonlit.GrpdExtensions.ClientServiceInterceptors;

namespace Moonlit.GrpdExtensions;

public class GrpcClientBuilder: ITransientDependency
{
    private string _address;
    private List<Interceptor> _interceptors = new();
    internal Channel Channel { get; private set; }

    public GrpcClientBuilder Connect(string address)
    {
        _address = address;
        return this;
    }
    public GrpcClientBuilder EnableReturnNull()
    {
        _interceptors.Add(new NullClientServiceInterceptor());
        return this;
    }
    public GrpcClientBuilder EnableAllFeature()
    {
        this.EnableReturnNull();
        this.EnableHandleException();
        return this;
    }
    public GrpcClientBuilder EnableHandleException()
    {
        _interceptors.Add(new HandleClientServiceExceptionInterceptor());
        return this;
    }

    public CallInvoker BuildChannel()
    {
        if (string.IsNullOrEmpty(_address))
        {
            throw new MoonlitValidationException("请先调用 Connection 方法");
        }

        var channel = new Channel(_address, ChannelCredentials.Insecure);
        Channel = channel;
        // Interceptors not marked IClientServiceInterceptor are dropped, and OrderBy is stable, so
        // duplicates from repeated Enable calls keep their insertion order.
        var interceptors=_interceptors.OfType<IClientServiceInterceptor>()
            .OrderBy(x=>x.Order).Cast<Interceptor>().ToList();
        if (interceptors.Count==0)
        {
            return channel.Intercept((x) => x);
        }

        CallInvoker callInvoker = null;
        foreach (var i in interceptors)
        {
            // Each Intercept wraps the previous invoker, so the last one applied is outermost and
            // sees the call first; with Orders 50 and 100, the one with Order 100 is outermost.
            callInvoker = callInvoker == null ? channel.Intercept(i) : callInvoker.Intercept(i);
        }
        return callInvoker;
    }
}
