/*
 * Registers the Mac SQLite provider with Autofac as one shared ISQLiteDatabaseProvider instance.
 */
using Autofac;

namespace Shared.Storage.SQLite.Mac
{
    public class SQLiteMacStorageModule : Module
    {
		protected override void Load(ContainerBuilder builder)
        {
			builder.RegisterType<MacSQLiteDatabaseProvider>()
				.As<ISQLiteDatabaseProvider>().SingleInstance();
		}
    }
}
