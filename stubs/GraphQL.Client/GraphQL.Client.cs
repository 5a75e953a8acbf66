// Stand-in for the GraphQL.Client packages (GraphQL.Client, its Abstractions and its System.Text.Json serializer),
// which the package registry here does not serve. It holds only what Talletro's client factory uses; it sends no queries.
using GraphQL.Client.Abstractions;
using GraphQL.Client.Abstractions.Websocket;
using System;
using System.Net.Http;

namespace GraphQL.Client.Abstractions
{
    /// <summary>
    /// Empty in this stub, whereas the library's interface declares the query, mutation and
    /// subscription methods.
    /// </summary>
    public interface IGraphQLClient
    {
    }
}

namespace GraphQL.Client.Abstractions.Websocket
{
    public interface IGraphQLWebsocketJsonSerializer
    {
    }
}

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClientOptions
    {
        public Uri EndPoint { get; set; }
        public Uri WebSocketEndPoint { get; set; }
        public string MediaType { get; set; }
        public HttpMessageHandler HttpMessageHandler { get; set; }
        public bool UseWebSocketForQueriesAndMutations { get; set; }
        public Action BackOffStrategy { get; set; }
        public Action ConfigureWebsocketOptions { get; set; }
        public Action ConfigureWebSocketConnectionInitPayload { get; set; }
        public Action OnWebsocketConnected { get; set; }
        public Action PreprocessRequest { get; set; }
    }

    public class GraphQLHttpClient : IGraphQLClient
    {
        /// <summary>
        /// This stub only stores its arguments and does no null checks, unlike the library client,
        /// which throws on null options or serializer.
        /// </summary>
        public GraphQLHttpClient(GraphQLHttpClientOptions options, IGraphQLWebsocketJsonSerializer serializer, HttpClient httpClient)
        {
            Options = options;
            JsonSerializer = serializer;
            HttpClient = httpClient;
        }

        public GraphQLHttpClientOptions Options { get; }
        public IGraphQLWebsocketJsonSerializer JsonSerializer { get; }
        public HttpClient HttpClient { get; }
    }
}

namespace GraphQL.Client.Serializer.SystemTextJson
{
    public class SystemTextJsonSerializer : IGraphQLWebsocketJsonSerializer
    {
    }
}
