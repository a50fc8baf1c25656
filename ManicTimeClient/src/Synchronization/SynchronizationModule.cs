/*
 * Registers the synchronization types with the Autofac container. Types marked SingleInstance are
 * shared by the whole container. The others get a new instance on each resolve, which is Autofac's
 * default lifetime.
 */
using Autofac;
using ManicTime.Client.Storage.Synchronization;

namespace ManicTime.Client.Synchronization
{
    public class SynchronizationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TimelineSynchronizationFactory>().SingleInstance();
            builder.RegisterType<LocalTimelineSynchronizationDatabase>();
            builder.RegisterType<TimelineSynchronizationService>();
            builder.RegisterType<TimelineSynchronizationController>().SingleInstance();
            builder.RegisterType<LocalTimelineSynchronizationDatabase>().As<ILocalTimelineSynchronizationDatabase>();
            builder.RegisterType<WebRemoteTimelineSynchronizationDatabase>().As<IRemoteTimelineSynchronizationDatabase>();
            // A single shared instance means its async lock serializes checks from every caller.
            builder.RegisterType<TimelineMasterAndReplicaChanger>().SingleInstance();
        }
    }
}
