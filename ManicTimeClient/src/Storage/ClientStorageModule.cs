/*
 * Autofac module that maps the tag-combination list and SSL certificate exception databases to
 * their interfaces. Neither is marked SingleInstance, so each resolve creates a new instance.
 */
using ManicTime.Client.Android.TagCombinations;
using ManicTime.Client.Storage.SslCertificates;
using Autofac;

namespace ManicTime.Client.Storage
{
    public class ClientStorageModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TagCombinationListDatabase>()
                .As<ITagCombinationListDatabase>();

            builder.RegisterType<SslCertificateExceptionDatabase>()
                .As<ISslCertificateExceptionDatabase>();
        }
    }
}
