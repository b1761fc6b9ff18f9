/*
 * The tests' own tiny string service: a handler that answers by request, a client class over a
 * CallInvoker, and a started server built with GrpcServerBuilder on 127.0.0.1 whose log is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Moonlit.GrpdExtensions.Tests;

/// <summary>
/// String client for service test.Echo. Absent shares the service name, but the test server
/// registers only Echo, which gives tests a method it cannot answer.
/// </summary>
public class EchoClient : ClientBase<EchoClient>
{
    public static readonly Method<string, string> Echo = CreateMethod("Echo");
    public static readonly Method<string, string> Absent = CreateMethod("Absent");

    public EchoClient(CallInvoker callInvoker) : base(callInvoker)
    {
    }

    private EchoClient(ClientBaseConfiguration configuration) : base(configuration)
    {
    }

    public string Call(string request, Method<string, string> method = null)
    {
        // A null method falls back to Echo.
        return CallInvoker.BlockingUnaryCall(method ?? Echo, null, new CallOptions(), request);
    }

    protected override EchoClient NewInstance(ClientBaseConfiguration configuration)
    {
        return new EchoClient(configuration);
    }

    private static Method<string, string> CreateMethod(string name)
    {
        return new Method<string, string>(MethodType.Unary, "test.Echo", name,
            Marshallers.StringMarshaller, Marshallers.StringMarshaller);
    }
}

/// <summary>
/// The server's logger factory and every logger it hands out are this one object, so log output
/// from all categories lands in LogLines.
/// </summary>
public sealed class TestServer : ILoggerFactory, ILogger
{
    /// <summary>
    /// Each entry is the formatted message, a space, and the exception's message, which is empty
    /// when there is none.
    /// </summary>
    public readonly List<string> LogLines = new();
    public readonly Server Server;

    /// <summary>
    /// configure runs before Build, so features it enables are in place on the server. The server
    /// is started here, so Address is usable once the constructor returns.
    /// </summary>
    public TestServer(Action<GrpcServerServiceBuilder> configure)
    {
        var builder = new GrpcServerBuilder(this).Listen("127.0.0.1", 0);
        configure(builder.CreateServerBuilder(ServerServiceDefinition.CreateBuilder()
            .AddMethod(EchoClient.Echo, Handle).Build()));
        Server = builder.Build();
        Server.Start();
    }

    /// <summary>
    /// One listen address means Single applies; BoundPort gives the port actually chosen for 0.
    /// </summary>
    public string Address => "127.0.0.1:" + Server.Ports.Single().BoundPort;

    public EchoClient Client(Func<GrpcClientBuilder, GrpcClientBuilder> configure)
    {
        // Each call builds a fresh channel. configure gets a builder already connected to this
        // server and must return the builder to use.
        return new EchoClient(configure(new GrpcClientBuilder().Connect(Address)).BuildChannel());
    }

    /// <summary>
    /// Asserts that the call throws RpcException and returns its code and detail, so tests can
    /// compare them as one tuple.
    /// </summary>
    public static (StatusCode, string) Rejected(Action call)
    {
        var exception = Assert.Throws<RpcException>(call);
        return (exception.StatusCode, exception.Status.Detail);
    }

    /// <summary>
    /// Each request text picks an outcome: "" fails validation, "null" replies null, and "boom"
    /// throws an exception whose message tests check stays on the server. "denied" and "missing"
    /// throw explicit statuses, and anything else echoes with "hello ".
    /// </summary>
    private static Task<string> Handle(string request, ServerCallContext context)
    {
        return request switch
        {
            "" => throw new MoonlitValidationException("key is required"),
            "null" => Task.FromResult<string>(null),
            "boom" => throw new InvalidOperationException("secret detail"),
            "denied" => throw new RpcException(new Status(StatusCode.PermissionDenied, "denied here")),
            "missing" => throw new RpcException(new Status(StatusCode.NotFound, "no such row")),
            _ => Task.FromResult("hello " + request)
        };
    }

    public ILogger CreateLogger(string categoryName) => this;

    public void AddProvider(ILoggerProvider provider)
    {
    }

    public IDisposable BeginScope<TState>(TState state) => null;

    /// <summary>
    /// Every level is enabled, so nothing the server logs is dropped.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
        Func<TState, Exception, string> formatter)
    {
        LogLines.Add(formatter(state, exception) + " " + exception?.Message);
    }

    public void Dispose()
    {
        // Blocks until shutdown completes, so each test's using block ends with the server
        // stopped.
        Server.ShutdownAsync().Wait();
    }
}
