/*
 * GrpcClientBuilder's invoker, and what its interceptors make of the server's statuses.
 */
using System;
using System.IO;
using Grpc.Core;
using Xunit;

namespace Moonlit.GrpdExtensions.Tests;

public class ClientBuilderTests
{
    /// <summary>
    /// Without Connect, BuildChannel fails with the validation message asserted here. After
    /// Connect, a builder with no features still reaches the server.
    /// </summary>
    [Fact]
    public void BuildChannelNeedsConnectAndCallsTheAddress()
    {
        var missing = Assert.Throws<MoonlitValidationException>(() => new GrpcClientBuilder().BuildChannel());
        Assert.Equal("请先调用 Connection 方法", missing.Message);

        using var server = new TestServer(s => { });
        Assert.Equal("hello client", server.Client(c => c).Call("client"));
    }

    [Fact]
    public void HandleExceptionTurnsStatusesIntoExceptionsAndPrintsEachCall()
    {
        using var server = new TestServer(s => s.EnableAllFeature());
        var client = server.Client(c => c.EnableHandleException());
        // Console.Out is swapped to capture the line the client prints for each call. The finally
        // block restores it even if the call throws.
        var console = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try
        {
            Assert.Equal("hello client", client.Call("client"));
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Contains("calling /test.Echo/Echo to ", printed.ToString());
        // The server's validation failure comes back as MoonlitValidationException carrying the
        // same message.
        Assert.Equal("key is required", Assert.Throws<MoonlitValidationException>(() => client.Call("")).Message);
        // Any other server failure surfaces as a plain Exception whose message names the Internal
        // status but not the server-side exception text.
        var fault = Assert.Throws<Exception>(() => client.Call("boom"));
        Assert.Contains("Internal", fault.Message);
        Assert.DoesNotContain("secret detail", fault.Message);
        // Absent is not registered on the server, and that call also ends in a plain Exception.
        Assert.Throws<Exception>(() => client.Call("", EchoClient.Absent));
        // HandleException alone leaves the server's NotFound for a null result as an RpcException.
        Assert.Equal(StatusCode.NotFound, Assert.Throws<RpcException>(() => client.Call("null")).StatusCode);
    }

    [Fact]
    public void ReturnNullTurnsEntityNotFoundIntoNull()
    {
        using var server = new TestServer(s => s.EnableAllFeature());
        var client = server.Client(c => c.EnableReturnNull());

        Assert.Null(client.Call("null"));
        Assert.Null(server.Client(c => c.EnableAllFeature()).Call("null"));
        // Only the server's own null result is turned into null. A NotFound with the other detail,
        // "no such row", is still thrown.
        Assert.Equal((StatusCode.NotFound, "no such row"), TestServer.Rejected(() => client.Call("missing")));
    }
}
