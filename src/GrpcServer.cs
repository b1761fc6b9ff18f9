/*
 * Assembles a Grpc.Core server from per-service builders and a list of listen endpoints.
 * GrpcServerBuilder keeps every GrpcServerServiceBuilder it hands out, so interceptors enabled on
 * them after CreateServerBuilder still apply. Build then wraps each service definition in its
 * sorted interceptors and adds one port per recorded address. Build does not start the returned
 * server.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Microsoft.Extensions.Logging;
using Moonlit.DependencyInjection;

namespace Moonlit.GrpdExtensions;


public class GrpcServerBuilder : ITransientDependency
{
    public class BindingParamInfo
    {
        public string IPAddress { get; set; }
        public int Port { get; set; }
    }
    private readonly ILoggerFactory _loggerFactory;
    private ServerCredentials _serverCredentials;
    private List<GrpcServerServiceBuilder> _serverServiceBuilders = new();
    private List<BindingParamInfo> _listenAddresses = new();

    public GrpcServerBuilder(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }
    public GrpcServerBuilder Listen(string address,int port)
    {
        if (address == "*")
        {
            var hostEntry =Dns.GetHostEntry(Dns.GetHostName());
            foreach (var i in hostEntry.AddressList
                .Where(x=>x.AddressFamily==AddressFamily.InterNetwork).Select(x=>new BindingParamInfo()
                {
                    IPAddress = x.ToString(),
                    Port = port
                }).ToList())
            {
                _listenAddresses.Add(i);
            }
            _listenAddresses.Add(new BindingParamInfo()
            {
                IPAddress = "127.0.0.1",
                Port = port
            });
        }
        else
        {
            _listenAddresses.Add(new BindingParamInfo()
            {
                IPAddress = address,
                Port = port
            });
        }
        
        return this;
    }

    public GrpcServerServiceBuilder CreateServerBuilder(ServerServiceDefinition ssd)
    {
        // The builder is recorded before it is returned, so the caller configures it in place and
        // Build picks up whatever state it has by then.
        GrpcServerServiceBuilder serviceBuilder = new GrpcServerServiceBuilder(_loggerFactory,ssd);
        this._serverServiceBuilders.Add(serviceBuilder);
        return serviceBuilder;
    }
    public Server Build()
    {
        var server = new Server();
        foreach (var i in _serverServiceBuilders)
        {
            server.Services.Add(i.Build());
        }
        // Every endpoint shares one credentials value and falls back to insecure when none is set.
        foreach (var i in _listenAddresses.Select(x=>new ServerPort(x.IPAddress,x.Port,_serverCredentials ?? ServerCredentials.Insecure)).ToList())
        {
            server.Ports.Add(i);
        }
        return server;
    }
}


public class GrpcServerServiceBuilder
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ServerServiceDefinition _serverServiceDefinition;
    private List<Interceptor>
        _interceptors = new();
     public GrpcServerServiceBuilder(ILoggerFactory loggerFactory, ServerServiceDefinition serverServiceDefinition)
    {
        _loggerFactory = loggerFactory;
        _serverServiceDefinition = serverServiceDefinition;
    }
     public GrpcServerServiceBuilder EnableAllFeature()
     {
         EnableReturnNull();
         EnableHandleException();
         return this;
     }
    public GrpcServerServiceBuilder EnableHandleException()
    {
        _interceptors.Add(new ExceptionExtensions.HandleServerServiceExceptionInterceptor(_loggerFactory.CreateLogger<ExceptionExtensions.HandleServerServiceExceptionInterceptor>()));
        return this;
    }
    public GrpcServerServiceBuilder EnableReturnNull()
    {
        _interceptors.Add(new ExceptionExtensions.NullServerServiceInterceptor());
        return this;
    }
    /// <summary>
    /// Each Intercept call wraps the previous definition, so the highest Order ends up outermost.
    /// With both features enabled, a handler that returns null first passes through the exception
    /// interceptor, which logs success, and then the null interceptor turns it into NotFound.
    /// </summary>
    internal ServerServiceDefinition Build()
    {
        ServerServiceDefinition definition = _serverServiceDefinition;
        foreach (var i in _interceptors.OfType<IServerServiceInterceptor>()
                     .OrderBy(x=>x.Order))
        {
            definition=definition.Intercept((Interceptor)i);
        }

        return definition;
    }
}
