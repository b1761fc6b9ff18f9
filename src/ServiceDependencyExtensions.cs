/*
 * Registers gRPC clients in the service collection. AddGrpc hands a builder wrapping the
 * collection to a callback, where AddClient registers a singleton holder. The holder's factory
 * configures a GrpcClientBuilder, builds the invoker and constructs the client, and a separate
 * TClient registration reads the client from that holder. Disposing the holder shuts its channel down.
 */
using System;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Moonlit.DependencyInjection;

namespace Moonlit.GrpdExtensions;


public interface IGrpcBuilder
{
    IServiceCollection Services { get; set; }
}


internal class GrpcClientHolder<TClient>: ISingletonDependency, IDisposable
{
    public void Dispose()
    {
        Channel?.ShutdownAsync().Wait();
    }

    public TClient Handler { get; internal set; }
    internal Channel Channel { get; set; }
}
 
public static class ServiceDependencyExtensions
{
    public static IGrpcBuilder AddClient<TClient>(this IGrpcBuilder grpcBuilder,Action<GrpcClientBuilder> configure)
    {
        grpcBuilder.Services.AddSingleton(typeof(GrpcClientHolder<TClient>), (s) =>
        {
            var builder = s.GetService<GrpcClientBuilder>();
            configure(builder);
            var callInvoker = builder.BuildChannel();
            // TClient needs a public constructor that takes a single CallInvoker, as generated
            // gRPC clients have; otherwise creation fails the first time the client is resolved.
            var client = (TClient)Activator.CreateInstance(typeof(TClient), callInvoker);
            return new GrpcClientHolder<TClient>()
            {
                Handler = client,
                Channel = builder.Channel
            };
        });
        grpcBuilder.Services.AddSingleton(typeof(TClient), (s) =>
        {
            return s.GetRequiredService<GrpcClientHolder<TClient>>().Handler;
        });
        return grpcBuilder;
    }

    public static IServiceCollection AddGrpc(this IServiceCollection services, Action<IGrpcBuilder> configure)
    {
        services.AddTransient<GrpcClientBuilder>();
        configure(new GrpcBuilder()
        {
            Services = services
        });
        return services;
    }

}
