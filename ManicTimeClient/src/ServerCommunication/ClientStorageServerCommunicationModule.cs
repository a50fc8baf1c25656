/*
 * Autofac module that registers the server HTTP client factory and the environment-header source.
 * Each is a single instance, so every consumer in a container shares one of each.
 */
using Autofac;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.SystemInformation;
using Newtonsoft.Json;
using Shared.Storage.Databases.Timelines;
using ManicTime.Client.HttpRequestSending;
using Oblatix.ManicTime.Shared.Clock;
using ManicTime.Client.Storage.ServerCommunication;
using ManicTime.Client.ServerCommunication.V2;
using ManicTime.Client.ServerCommunication.V3;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.ServerCommunication.V2.Resources;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.ServerCommunication
{
    public class ClientStorageServerCommunicationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Because the factory is a single instance, the URL cache, retry policy and
            // request-sender cache injected into it are resolved once and reused by every
            // ServerHttpClient it creates.
            builder.RegisterType<ServerHttpClientFactory>().SingleInstance();

            builder.RegisterType<ServerHttpHeaders>().SingleInstance();
        }
    }
}
