/*
 * Keeps a case-insensitive table of named GraphQL HTTP client settings and builds a
 * GraphQLHttpClient from an entry on request. The service-collection extensions fill that table at
 * startup, optionally with a "gw" default entry plus named endpoints, and then register the filled
 * factory as a singleton IGraphQLClientFactory. Every AddGraphQLClientConfig overload ends in the
 * one that stores an (options, serializer) pair under a name. When a requested name has no entry
 * but the default does, CreateGraphQLClient derives a new entry from the default, stores it, and
 * later calls find it directly.
 */
using GraphQL.Client.Abstractions;
using GraphQL.Client.Abstractions.Websocket;
using GraphQL.Client.Http;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;

namespace GraphQL.Client.Extensions
{
    /// <summary>
    /// Contract under which the extensions register the factory, so consumers ask for clients by
    /// name only.
    /// </summary>
    public interface IGraphQLClientFactory
    {
        IGraphQLClient CreateGraphQLClient(string name);
    }

    public class TalletroGraphQLClientFactory : IGraphQLClientFactory
    {
        /// <summary>
        /// Key of the fallback entry from which unknown names are derived.
        /// AddDefaultGraphQLClientFactory stores its base endpoint under it.
        /// </summary>
        public const string DefaultConfigName = "gw";

        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Maps a name to its options and serializer. The OrdinalIgnoreCase comparer makes "Orders"
        /// and "orders" one entry. Entries can also be written by CreateGraphQLClient after
        /// registration.
        /// </summary>
        private ConcurrentDictionary<string, (GraphQLHttpClientOptions, IGraphQLWebsocketJsonSerializer)> _Configures = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The provider resolves serializers for the generic overloads and the HttpClient given to
        /// each client. GetService returns null for a type that is not registered.
        /// </summary>
        public TalletroGraphQLClientFactory(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        /// <summary>
        /// Builds a new client on every call from the stored pair. Returns null when neither the
        /// name nor the default entry exists.
        /// </summary>
        public IGraphQLClient CreateGraphQLClient(string name)
        {
            if(_Configures.TryGetValue(name, out var option))
            {
                return new GraphQLHttpClient(option.Item1, option.Item2, _serviceProvider.GetService<HttpClient>());
            }
            else if(_Configures.TryGetValue(DefaultConfigName, out var defaultOption))
            {
                // Copies the listed properties from the default options into a fresh options
                // object and reuses the default serializer. The result is stored under the
                // requested name.
                AddGraphQLClientConfig(name, (option) =>
                {
                    option.ConfigureWebSocketConnectionInitPayload = defaultOption.Item1.ConfigureWebSocketConnectionInitPayload;
                    option.ConfigureWebsocketOptions = defaultOption.Item1.ConfigureWebsocketOptions;
                    option.BackOffStrategy = defaultOption.Item1.BackOffStrategy;
                    option.OnWebsocketConnected = defaultOption.Item1.OnWebsocketConnected;
                    option.HttpMessageHandler = defaultOption.Item1.HttpMessageHandler;
                    option.PreprocessRequest = defaultOption.Item1.PreprocessRequest;
                    option.UseWebSocketForQueriesAndMutations = defaultOption.Item1.UseWebSocketForQueriesAndMutations;
                    option.WebSocketEndPoint = defaultOption.Item1.WebSocketEndPoint;
                    option.MediaType = defaultOption.Item1.MediaType;
                    option.EndPoint = new Uri(defaultOption.Item1.EndPoint, new Uri(name, UriKind.Relative));
                }, defaultOption.Item2);

                // Reads back the entry just stored and builds the client from it.
                if (_Configures.TryGetValue(name, out var newOption))
                {
                    return new GraphQLHttpClient(newOption.Item1, newOption.Item2, _serviceProvider.GetService<HttpClient>());
                }
            }

            return null;
        }

        /// <summary>
        /// Stores default options with no endpoint set. The serializer comes from the provider and
        /// is null if T is not registered there.
        /// </summary>
        public void AddGraphQLClientConfig<T>(string name) where T : IGraphQLWebsocketJsonSerializer
        {
            AddGraphQLClientConfig(name, new GraphQLHttpClientOptions(), _serviceProvider.GetService<T>());
        }

        public void AddGraphQLClientConfig<T>(string name, string endPoint) where T : IGraphQLWebsocketJsonSerializer
        {
            AddGraphQLClientConfig(name, new Uri(endPoint), _serviceProvider.GetService<T>());
        }

        public void AddGraphQLClientConfig<T>(string name, Uri endPoint) where T : IGraphQLWebsocketJsonSerializer
        {
            AddGraphQLClientConfig(name, (o) => { o.EndPoint = endPoint; }, _serviceProvider.GetService<T>());
        }

        public void AddGraphQLClientConfig<T>(string name, Action<GraphQLHttpClientOptions> configOptions) where T : IGraphQLWebsocketJsonSerializer
        {
            GraphQLHttpClientOptions options = new GraphQLHttpClientOptions();

            configOptions(options);

            AddGraphQLClientConfig(name, options, _serviceProvider.GetService<T>());
        }

        /// <summary>
        /// Same as the generic form, but the caller supplies the serializer instance.
        /// </summary>
        public void AddGraphQLClientConfig(string name, IGraphQLWebsocketJsonSerializer serializer)
        {
            AddGraphQLClientConfig(name, new GraphQLHttpClientOptions(), serializer);
        }

        public void AddGraphQLClientConfig(string name, string endPoint, IGraphQLWebsocketJsonSerializer serializer)
        {
            AddGraphQLClientConfig(name, new Uri(endPoint), serializer);
        }

        public void AddGraphQLClientConfig(string name, Uri endPoint, IGraphQLWebsocketJsonSerializer serializer)
        {
            AddGraphQLClientConfig(name, (o) => { o.EndPoint = endPoint; }, serializer);
        }

        /// <summary>
        /// Runs the callback on a fresh options object before storing it, so the callback's
        /// settings are what the entry keeps.
        /// </summary>
        public void AddGraphQLClientConfig(string name, Action<GraphQLHttpClientOptions> configOptions, IGraphQLWebsocketJsonSerializer serializer)
        {
            GraphQLHttpClientOptions options = new GraphQLHttpClientOptions();

            configOptions(options);

            AddGraphQLClientConfig(name, options, serializer);
        }

        public void AddGraphQLClientConfig<T>(string name, GraphQLHttpClientOptions options) where T : IGraphQLWebsocketJsonSerializer
        {
            AddGraphQLClientConfig(name, options, _serviceProvider.GetService<T>());
        }

        /// <summary>
        /// Every other overload ends here. The indexer assignment means registering a name again
        /// replaces the earlier entry.
        /// </summary>
        public void AddGraphQLClientConfig(string name, GraphQLHttpClientOptions options, IGraphQLWebsocketJsonSerializer serializer)
        {
            _Configures[name] = (options, serializer);
        }
    }

    /// <summary>
    /// Registration helpers that build a factory, populate its table, and add it to the container
    /// as a singleton instance.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// 서브 도메인은 다른 서버로 판단 (http2)
        /// </summary>
        /// <param name="endPoint">기본 도메인 (패스 붙을 시 경로(Path) 끝이 '/' 필요)</param>
        /// <param name="externalEndPoints">서브 도메인들 (패스 붙을 시 경로(Path) 끝이 '/' 필요)</param>
        public static IServiceCollection AddDefaultGraphQLClientFactory<T>(this IServiceCollection services, string endPoint, Action<GraphQLHttpClientOptions> configOptions, params KeyValuePair<string, string>[] externalEndPoints) where T : IGraphQLWebsocketJsonSerializer
        {
            // Registers T so that the AddGraphQLClientConfig<T> calls below can resolve it from
            // the provider built next.
            services.AddTransient(typeof(T), typeof(T));

            // BuildServiceProvider captures only the registrations made so far. Services added
            // after this call, including any HttpClient, are not visible to the factory.
            var factory = new TalletroGraphQLClientFactory(services.BuildServiceProvider());

            GraphQLHttpClientOptions option = new GraphQLHttpClientOptions();

            configOptions(option);

            // Set after configOptions runs, so any endpoint assigned by the callback is
            // overwritten.
            option.EndPoint = new Uri(endPoint);

            factory.AddGraphQLClientConfig<T>(TalletroGraphQLClientFactory.DefaultConfigName, option);

            foreach (var kvp in externalEndPoints)
            {
                // Each entry gets its own options object, so entries do not share one mutable
                // instance.
                option = new GraphQLHttpClientOptions();

                configOptions(option);

                // A null value is replaced with the string "localhost" before it is parsed.
                option.EndPoint = new Uri(kvp.Value ?? "localhost");

                factory.AddGraphQLClientConfig<T>(kvp.Key.ToLower(), option);
            }

            services.AddSingleton<IGraphQLClientFactory>(factory);

            return services;
        }

        /// <summary>
        /// 서브 도메인은 다른 서버로 판단 (http2)
        /// </summary>
        public static IServiceCollection AddDefaultGraphQLClientFactory<T>(this IServiceCollection services, string endPoint, T serializer, Action<GraphQLHttpClientOptions> configOptions, params KeyValuePair<string, string>[] externalEndPoints) where T : IGraphQLWebsocketJsonSerializer
        {
            // Same flow as the overload above, except that every entry stores the serializer
            // instance passed in.
            services.AddTransient(typeof(T), typeof(T));

            var factory = new TalletroGraphQLClientFactory(services.BuildServiceProvider());

            GraphQLHttpClientOptions option = new GraphQLHttpClientOptions();

            configOptions(option);

            option.EndPoint = new Uri(endPoint);

            factory.AddGraphQLClientConfig(TalletroGraphQLClientFactory.DefaultConfigName, option, serializer);

            foreach(var kvp in externalEndPoints)
            {
                option = new GraphQLHttpClientOptions();

                configOptions(option);

                option.EndPoint = new Uri(kvp.Value ?? "localhost");

                factory.AddGraphQLClientConfig(kvp.Key.ToLower(), option, serializer);
            }

            services.AddSingleton<IGraphQLClientFactory>(factory);

            return services;
        }

        /// <summary>
        /// 서브 도메인은 다른 서버로 판단 (http2)
        /// </summary>
        /// <param name="endPoints">서브 도메인들 (패스 붙을 시 경로(Path) 끝이 '/' 필요)</param>
        public static IServiceCollection AddGraphQLClientFactory<T>(this IServiceCollection services, Action<GraphQLHttpClientOptions> configOptions, params KeyValuePair<string, string>[] endPoints) where T : IGraphQLWebsocketJsonSerializer, new()
        {
            // Creates no default entry. CreateGraphQLClient therefore returns null for any name
            // not listed here.
            services.AddTransient(typeof(T), typeof(T));

            var factory = new TalletroGraphQLClientFactory(services.BuildServiceProvider());

            foreach (var kvp in endPoints)
            {
                var option = new GraphQLHttpClientOptions();

                configOptions(option);

                // As in the default variants, configOptions runs first and this endpoint then
                // overrides it.
                option.EndPoint = new Uri(kvp.Value ?? "localhost");

                factory.AddGraphQLClientConfig<T>(kvp.Key.ToLower(), option);
            }

            services.AddSingleton<IGraphQLClientFactory>(factory);

            return services;
        }

        /// <summary>
        /// 서브 도메인은 다른 서버로 판단 (http2)
        /// </summary>
        public static IServiceCollection AddGraphQLClientFactory<T>(this IServiceCollection services, params KeyValuePair<string, (T, GraphQLHttpClientOptions)>[] clientOptions) where T : IGraphQLWebsocketJsonSerializer
        {
            services.AddTransient(typeof(T), typeof(T));

            var factory = new TalletroGraphQLClientFactory(services.BuildServiceProvider());

            foreach (var kvp in clientOptions)
            {
                // Each pair supplies its own serializer and options. They are stored as given,
                // with the key lowercased and no endpoint change.
                factory.AddGraphQLClientConfig(kvp.Key.ToLower(), kvp.Value.Item2, kvp.Value.Item1);
            }

            services.AddSingleton<IGraphQLClientFactory>(factory);

            return services;
        }
    }
}
