/*
 * Registers the bot worker controller and manager bot service with dependency injection.
 * RegisterBotWorkerBackServices adds the scoped controller first, then the manager registration.
 * RegisterManagerBot rewrites the instance identifier and stores it in shared static state before
 * adding the singleton.
 */
using System.Text.RegularExpressions;
using BotWorker.Abstractions.IServices;
using BotWorker.ApiPlayground.Controllers;
using BotWorker.Models;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BotWorker.AspNet.Extents
{
    public static partial class ServiceCollectionExtent
    {
        public static IServiceCollection AddBotWorkerController(this IServiceCollection services)
        {
            services.AddScoped<BotWorkerController>();

            return services;
        }


        public static IServiceCollection RegisterManagerBot(this IServiceCollection services, string instanceIdentifier, Type[]? typeRetryExceptions = default, Dictionary<string, string>? defaultTags = default)
        {
            // Each non-word character becomes an underscore, so "bot-1.eu" becomes "bot_1_eu".
            instanceIdentifier = NonWordCharacterRegex().Replace(instanceIdentifier, "_");
            // This process-wide static is overwritten by every later call.
            BotWorkerVariables.InstanceIdentifier = instanceIdentifier;
            // Null tags become an empty dictionary, so the service never receives null tags.
            defaultTags = defaultTags ?? new Dictionary<string, string>();

            // The factory captures the arguments; retry exception types may still be null.
            services.AddSingleton<IManagerBotService>((serviceProvider) => new ManagerBotService(typeRetryExceptions, defaultTags));

            return services;
        }
        public static IServiceCollection RegisterBotWorkerBackServices(this IServiceCollection services, string instanceIdentifier, Type[]? typeRetryExceptions = default, Dictionary<string, string>? defaultTags = default)
        {

            return services.AddBotWorkerController().RegisterManagerBot(instanceIdentifier, typeRetryExceptions, defaultTags);
        }

        [GeneratedRegex("\\W")]
        private static partial Regex NonWordCharacterRegex();
    }
}
