/*
 * An example caller: serves a lookup table made from the key=value arguments on 127.0.0.1,
 * registers its client with AddGrpc and AddClient, and looks up every other argument through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Moonlit.GrpdExtensions.Example;

/// <summary>
/// Client for the unary method example.Lookup/Find, whose request and reply are both plain strings;
/// Lookup blocks until the reply or an error arrives.
/// </summary>
public class LookupClient : ClientBase<LookupClient>
{
    /// <summary>
    /// Main also registers this same descriptor on the server, so the client and the handler always
    /// agree on the service name, method name and marshallers.
    /// </summary>
    public static readonly Method<string, string> Find = new Method<string, string>(MethodType.Unary,
        "example.Lookup", "Find", Marshallers.StringMarshaller, Marshallers.StringMarshaller);

    public LookupClient(CallInvoker callInvoker) : base(callInvoker)
    {
    }

    private LookupClient(ClientBaseConfiguration configuration) : base(configuration)
    {
    }

    public string Lookup(string key)
    {
        return CallInvoker.BlockingUnaryCall(Find, null, new CallOptions(), key);
    }

    /// <summary>
    /// ClientBase calls NewInstance when it derives a copy with changed configuration, so the
    /// private constructor must stay.
    /// </summary>
    protected override LookupClient NewInstance(ClientBaseConfiguration configuration)
    {
        return new LookupClient(configuration);
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        var table = new Dictionary<string, string>();
        // Arguments with '=' fill the table and the rest become lookup keys. Split with a limit of
        // 2 keeps later '=' in the value: "a=b=c" gives key "a" and value "b=c". A repeated key
        // overwrites the earlier value.
        foreach (var pair in args.Where(a => a.Contains('=')).Select(a => a.Split('=', 2)))
        {
            table[pair[0]] = pair[1];
        }

        // The Connect lambda captures this variable itself, so it uses whatever port holds when it
        // runs. Port is set at Start below, before the client is first resolved.
        var port = 0;
        using var provider = new ServiceCollection()
            .AddLogging(b => b.AddConsole())
            .AddGrpc(g => g.AddClient<LookupClient>(b => b.Connect("127.0.0.1:" + port).EnableAllFeature()))
            .BuildServiceProvider();

        // Port 0 lets the system pick a free port; the real number is read from BoundPort only
        // after Start.
        var builder = new GrpcServerBuilder(provider.GetRequiredService<ILoggerFactory>()).Listen("127.0.0.1", 0);
        builder.CreateServerBuilder(ServerServiceDefinition.CreateBuilder()
            .AddMethod(LookupClient.Find, (key, context) => Find(table, key)).Build()).EnableAllFeature();
        var server = builder.Build();
        server.Start();
        // Single works because exactly one listen address was given.
        port = server.Ports.Single().BoundPort;

        var client = provider.GetRequiredService<LookupClient>();
        foreach (var key in args.Where(a => !a.Contains('=')))
        {
            try
            {
                // A null reply is printed as "null". The handler returns null for keys missing
                // from the table.
                Console.WriteLine(key + " = " + (client.Lookup(key) ?? "null"));
            }
            catch (Exception e)
            {
                // A failed lookup is printed with its exception type, and the loop goes on to the
                // next key.
                Console.WriteLine(key + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        server.ShutdownAsync().Wait();
        return 0;
    }

    private static Task<string> Find(Dictionary<string, string> table, string key)
    {
        // An empty key is rejected before the table is consulted.
        if (string.IsNullOrEmpty(key))
        {
            throw new MoonlitValidationException("key is required");
        }

        return Task.FromResult(table.TryGetValue(key, out var value) ? value : null);
    }
}
