/*
 * A client registered with AddGrpc and AddClient resolves as one singleton that calls the server.
 */
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Moonlit.GrpdExtensions.Tests;

public class ServiceDependencyTests
{
    [Fact]
    public void AddClientRegistersOneClientOverTheConfiguredInvoker()
    {
        using var server = new TestServer(s => s.EnableAllFeature());
        // The client is registered through AddGrpc and AddClient and pointed at the test server's
        // bound address.
        var provider = new ServiceCollection()
            .AddGrpc(g => g.AddClient<EchoClient>(b => b.Connect(server.Address).EnableAllFeature()))
            .BuildServiceProvider();

        var client = provider.GetRequiredService<EchoClient>();

        // Resolving the client twice yields the same instance, so it is registered as a singleton.
        Assert.Same(client, provider.GetRequiredService<EchoClient>());
        Assert.Equal("hello client", client.Call("client"));
        // Features are enabled on both sides, so the server's null comes back to the caller as
        // null.
        Assert.Null(client.Call("null"));
    }
}
