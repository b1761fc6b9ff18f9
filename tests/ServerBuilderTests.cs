/*
 * GrpcServerBuilder's server, and what its interceptors send a plain client.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Grpc.Core;
using Xunit;

namespace Moonlit.GrpdExtensions.Tests;

public class ServerBuilderTests
{
    /// <summary>
    /// Features are switched on through the service builder after CreateServerBuilder, yet they
    /// still apply to the server that Build returns. A plain client then sees a null result as
    /// NotFound.
    /// </summary>
    [Fact]
    public void BuiltServerServesDefinitionWithFeaturesEnabledAfterCreation()
    {
        using var server = new TestServer(s => s.EnableAllFeature());
        var client = server.Client(c => c);

        Assert.Equal("127.0.0.1", server.Server.Ports.Single().Host);
        Assert.Equal("hello server", client.Call("server"));
        Assert.Equal(StatusCode.NotFound, Assert.Throws<RpcException>(() => client.Call("null")).StatusCode);
    }

    [Fact]
    public void ListenOnEveryAddressAddsEachIPv4HostAddressAndLoopback()
    {
        // No logger factory is given, and the server is never started; only its listen addresses
        // are inspected.
        var server = new GrpcServerBuilder(null).Listen("*", 0).Build();

        // The host's IPv4 addresses come in DNS order, followed by loopback. Assert.Equal on
        // sequences checks both the order and the count.
        var expected = Dns.GetHostEntry(Dns.GetHostName()).AddressList
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.ToString()).Append("127.0.0.1");
        Assert.Equal(expected, server.Ports.Select(p => p.Host));
    }

    [Fact]
    public void HandleExceptionTurnsFailuresIntoStatusesAndLogsEachCall()
    {
        // With HandleException only, validation failures become InvalidArgument and an
        // RpcException keeps its own status and detail. Any other exception becomes Internal with
        // a fixed detail, and its message goes only to the log.
        using var server = new TestServer(s => s.EnableHandleException());
        var client = server.Client(c => c);

        Assert.Equal("hello server", client.Call("server"));
        // This matches a whole log line. The formatter gives "call /test.Echo/Echo", and Log
        // appends a space plus an absent exception message, leaving a trailing space.
        Assert.Contains("call /test.Echo/Echo ", server.LogLines);
        Assert.Equal((StatusCode.InvalidArgument, "key is required"), TestServer.Rejected(() => client.Call("")));
        Assert.Equal((StatusCode.PermissionDenied, "denied here"), TestServer.Rejected(() => client.Call("denied")));
        Assert.Equal((StatusCode.Internal, "未知错误"), TestServer.Rejected(() => client.Call("boom")));
        Assert.Contains(server.LogLines, line => line.EndsWith("secret detail"));
    }

    [Fact]
    public void ReturnNullTurnsNullResultIntoNotFound()
    {
        using var server = new TestServer(s => s.EnableReturnNull());
        var client = server.Client(c => c);

        // ReturnNull turns a null result into NotFound with "entity not found"; a non-null reply
        // passes through unchanged.
        Assert.Equal((StatusCode.NotFound, "entity not found"), TestServer.Rejected(() => client.Call("null")));
        Assert.Equal("hello server", client.Call("server"));
    }
}
