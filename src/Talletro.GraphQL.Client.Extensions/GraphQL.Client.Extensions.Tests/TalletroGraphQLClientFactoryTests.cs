/*
 * Tests the factory registrations by building a ServiceCollection that holds one shared
 * HttpClient, letting each test add a factory registration, and resolving IGraphQLClientFactory.
 * Created clients are cast to GraphQLHttpClient so that their options, serializer and HttpClient
 * can be inspected. Together the tests show that "gw" names the default endpoint and that names
 * match regardless of case. Unregistered names get the default endpoint with the name appended,
 * and adding a name again replaces its configuration for later clients.
 */
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.SystemTextJson;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Net.Http;
using Xunit;

namespace GraphQL.Client.Extensions.Tests
{
    public class TalletroGraphQLClientFactoryTests
    {
        /// <summary>
        /// xUnit makes a new class instance per test, so each test has its own HttpClient, and
        /// Assert.Same checks that clients receive exactly the instance registered in the
        /// container.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// The HttpClient is registered before addFactory runs. GetService returns null if
        /// addFactory registered no factory.
        /// </summary>
        private IGraphQLClientFactory Build(Action<IServiceCollection> addFactory)
        {
            var services = new ServiceCollection();

            services.AddSingleton(_httpClient);
            addFactory(services);

            return services.BuildServiceProvider().GetService<IGraphQLClientFactory>();
        }

        private static GraphQLHttpClient Client(IGraphQLClientFactory factory, string name) => (GraphQLHttpClient)factory.CreateGraphQLClient(name);

        [Fact]
        public void DefaultFactoryServesGwAndExternalServersWithTheConfiguredOptions()
        {
            // The options callback is applied to the external "Auth" client as well as to the
            // default one, as the MediaType asserts on both show.
            var factory = Build(s => s.AddDefaultGraphQLClientFactory<SystemTextJsonSerializer>("http://gw.test/graphql/",
                (o) => { o.MediaType = "application/json"; }, new KeyValuePair<string, string>("Auth", "http://auth.test/graphql")));

            var gw = Client(factory, "gw");
            var auth = Client(factory, "auth");

            Assert.Equal(new Uri("http://gw.test/graphql/"), gw.Options.EndPoint);
            Assert.Equal("application/json", gw.Options.MediaType);
            Assert.Equal(new Uri("http://auth.test/graphql"), auth.Options.EndPoint);
            Assert.Equal("application/json", auth.Options.MediaType);
            Assert.Same(_httpClient, auth.HttpClient);
            Assert.IsType<SystemTextJsonSerializer>(auth.JsonSerializer);
            // "Auth" was registered with a capital letter and "auth" reached it above, so the
            // lookup ignores case.
            Assert.Equal(new Uri("http://auth.test/graphql"), Client(factory, "Auth").Options.EndPoint);
        }

        [Fact]
        public void DefaultFactoryWithASerializerGivesThatInstanceToEveryClient()
        {
            var serializer = new SystemTextJsonSerializer();
            // This overload takes a serializer instance instead of a type, and the asserts below
            // show that same instance is used for both the default and the external client.
            var factory = Build(s => s.AddDefaultGraphQLClientFactory("http://gw.test/graphql/", serializer, (o) => { },
                new KeyValuePair<string, string>("Auth", "http://auth.test/graphql")));

            var auth = Client(factory, "auth");

            Assert.Same(serializer, Client(factory, "gw").JsonSerializer);
            Assert.Same(serializer, auth.JsonSerializer);
            Assert.Equal(new Uri("http://auth.test/graphql"), auth.Options.EndPoint);
        }

        [Fact]
        public void FactoryWithoutDefaultServesOnlyTheNamedEndPoints()
        {
            // Without a default endpoint only the listed names are served, and the options
            // callback still reaches them, as the websocket flag on "orders" shows.
            var factory = Build(s => s.AddGraphQLClientFactory<SystemTextJsonSerializer>((o) => { o.UseWebSocketForQueriesAndMutations = true; },
                new KeyValuePair<string, string>("Orders", "http://orders.test/graphql"), new KeyValuePair<string, string>("auth", "http://auth.test/graphql")));

            var orders = Client(factory, "orders");

            Assert.Equal(new Uri("http://orders.test/graphql"), orders.Options.EndPoint);
            Assert.True(orders.Options.UseWebSocketForQueriesAndMutations);
            Assert.Equal(new Uri("http://auth.test/graphql"), Client(factory, "auth").Options.EndPoint);
            // Called directly rather than through Client, because here the factory gives null for
            // "gw" instead of a client.
            Assert.Null(factory.CreateGraphQLClient("gw"));
        }

        [Fact]
        public void FactoryWithClientOptionsGivesEachNameItsOwnSerializerAndOptions()
        {
            var (ordersSerializer, ordersOptions) = (new SystemTextJsonSerializer(), new GraphQLHttpClientOptions());
            var (authSerializer, authOptions) = (new SystemTextJsonSerializer(), new GraphQLHttpClientOptions());
            // Each name carries its own serializer and options pair, and the Assert.Same checks on
            // Options show that the given options object is used as is rather than copied.
            var factory = Build(s => s.AddGraphQLClientFactory(KeyValuePair.Create("Orders", (ordersSerializer, ordersOptions)), KeyValuePair.Create("auth", (authSerializer, authOptions))));

            var orders = Client(factory, "orders");
            var auth = Client(factory, "auth");

            Assert.Same(ordersSerializer, orders.JsonSerializer);
            Assert.Same(ordersOptions, orders.Options);
            Assert.Same(authSerializer, auth.JsonSerializer);
            Assert.Same(authOptions, auth.Options);
        }

        [Fact]
        public void UnregisteredNameGetsGwEndPointWithTheNameAndGwSettings()
        {
            var handler = new HttpClientHandler();
            Action backOff = () => { }, configureWebsocket = () => { }, initPayload = () => { }, connected = () => { }, preprocess = () => { };
            // Every option gets a distinct value or delegate, so the asserts below show that each
            // one is carried from the default configuration to a client built for an unregistered
            // name.
            var factory = Build(s => s.AddDefaultGraphQLClientFactory<SystemTextJsonSerializer>("http://gw.test/graphql/", (o) =>
            {
                o.MediaType = "application/json";
                o.HttpMessageHandler = handler;
                o.WebSocketEndPoint = new Uri("ws://gw.test/graphql");
                o.UseWebSocketForQueriesAndMutations = true;
                o.BackOffStrategy = backOff;
                o.ConfigureWebsocketOptions = configureWebsocket;
                o.ConfigureWebSocketConnectionInitPayload = initPayload;
                o.OnWebsocketConnected = connected;
                o.PreprocessRequest = preprocess;
            }));

            var orders = Client(factory, "orders");

            Assert.Equal(new Uri("http://gw.test/graphql/orders"), orders.Options.EndPoint);
            Assert.Equal("application/json", orders.Options.MediaType);
            Assert.Same(handler, orders.Options.HttpMessageHandler);
            Assert.Equal(new Uri("ws://gw.test/graphql"), orders.Options.WebSocketEndPoint);
            Assert.True(orders.Options.UseWebSocketForQueriesAndMutations);
            Assert.Same(backOff, orders.Options.BackOffStrategy);
            Assert.Same(configureWebsocket, orders.Options.ConfigureWebsocketOptions);
            Assert.Same(initPayload, orders.Options.ConfigureWebSocketConnectionInitPayload);
            Assert.Same(connected, orders.Options.OnWebsocketConnected);
            Assert.Same(preprocess, orders.Options.PreprocessRequest);
            // The derived client shares the default client's serializer instance rather than
            // getting a new one per name.
            Assert.Same(Client(factory, "gw").JsonSerializer, orders.JsonSerializer);
            Assert.Same(_httpClient, orders.HttpClient);
        }

        [Fact]
        public void AddGraphQLClientConfigRegistersANameAndReplacesItWhenAddedAgain()
        {
            var serializer = new SystemTextJsonSerializer();
            // The factory is built directly here, so the provider must register
            // SystemTextJsonSerializer itself for the generic AddGraphQLClientConfig to resolve
            // it.
            var factory = new TalletroGraphQLClientFactory(new ServiceCollection().AddSingleton(_httpClient).AddTransient<SystemTextJsonSerializer>().BuildServiceProvider());

            // In the generic form the callback sets the endpoint, because no endpoint argument is
            // passed.
            factory.AddGraphQLClientConfig<SystemTextJsonSerializer>("orders", (o) => { o.EndPoint = new Uri("http://old.test/graphql"); });
            var before = Client(factory, "orders");

            // Registering "orders" again replaces its entry, yet the earlier client keeps its old
            // endpoint and serializer, so only clients created afterwards see the change.
            factory.AddGraphQLClientConfig("orders", "http://orders.test/graphql", serializer);
            var after = Client(factory, "orders");

            Assert.Equal(new Uri("http://old.test/graphql"), before.Options.EndPoint);
            Assert.IsType<SystemTextJsonSerializer>(before.JsonSerializer);
            Assert.Equal(new Uri("http://orders.test/graphql"), after.Options.EndPoint);
            Assert.Same(serializer, after.JsonSerializer);
        }
    }
}
