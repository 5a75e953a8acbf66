/*
 * Runs a console demo of the client factory: the first argument is the default endpoint, later
 * arguments containing '=' are name=endpoint pairs, and any other argument is a client name to
 * look up. It registers one shared HttpClient and the default factory with the System.Text.Json
 * serializer, then prints the endpoint each named client was built with, or returns 1 with a usage
 * line when no arguments are given.
 */
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.SystemTextJson;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace GraphQL.Client.Extensions.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: <default endpoint> [name=endpoint ...] [client name ...]");
                return 1;
            }

            var externalEndPoints = args.Skip(1).Where(a => a.Contains('=')).Select(a => a.Split('=', 2))
                .Select(p => new KeyValuePair<string, string>(p[0], p[1])).ToArray();

            var services = new ServiceCollection();

            services.AddSingleton(new HttpClient());
            services.AddDefaultGraphQLClientFactory<SystemTextJsonSerializer>(args[0], (o) => { }, externalEndPoints);

            var factory = services.BuildServiceProvider().GetService<IGraphQLClientFactory>();

            foreach (var name in args.Skip(1).Where(a => !a.Contains('=')))
            {
                var client = (GraphQLHttpClient)factory.CreateGraphQLClient(name);

                Console.WriteLine($"{name} -> {client.Options.EndPoint}");
            }

            return 0;
        }
    }
}
