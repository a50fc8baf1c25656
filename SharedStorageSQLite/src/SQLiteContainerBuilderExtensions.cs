/*
 * Registers SQLite storage services in an Autofac container. RegisterSQLiteStorage looks through
 * the loaded assemblies for exactly one concrete class that implements ISQLiteDatabaseProvider. It
 * registers that class under the interface, then registers the SQLite provider, update provider
 * factory and registry table provider as single instances. RegisterDatabaseUpdater passes its
 * arguments to the generic SQL updater registration with the SQLite factory and registry table
 * types filled in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.SQLite.DatabaseInitialization;
using Shared.Storage.SQLite.DatabaseRegistry;

namespace Shared.Storage.SQLite
{
    public static class SQLiteContainerBuilderExtensions
    {
        /// <summary>
        /// Static record of builders already configured, kept for the life of the process.
        /// HashSet.Add returns false for a builder seen before, so a repeated call on the same
        /// builder returns early and adds no duplicate registrations.
        /// </summary>
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        public static void RegisterSQLiteStorage(this ContainerBuilder builder)
        {
            if(!_registeredBuilders.Add(builder))
            {
                return;
            }

            // Only assemblies already loaded at call time are searched, so the assembly holding
            // the platform provider must be loaded before this runs. Dynamic assemblies are
            // skipped.
            Type[] databaseProviderTypes = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && t.ImplementsInterface<ISQLiteDatabaseProvider>())
                .ToArray();

            if(databaseProviderTypes.Length == 0)
            {
                throw new InvalidOperationException("Platform specific SQLite provider not found");
            }

            // More than one match is rejected rather than choosing one, and the message lists
            // every matching type's full name.
            if(databaseProviderTypes.Length > 1)
            {
                throw new InvalidOperationException(
                    String.Format("Multiple platform specific SQLite providers found: {0}",
                                  String.Join(", ", databaseProviderTypes.Select(t => t.FullName))));
            }

            builder.RegisterType(databaseProviderTypes.Single()).As<ISQLiteDatabaseProvider>().SingleInstance();
            builder.RegisterType<SQLiteDatabaseProvider>().SingleInstance();
            builder.RegisterType<SQLiteDatabaseUpdateProviderFactory>().SingleInstance();
            builder.RegisterType<SQLiteDatabaseRegistryTableProvider>().SingleInstance();
        }

        public static void RegisterDatabaseUpdater(
            this ContainerBuilder builder,
            Func<IComponentContext, String> getConnectionString,
            String databaseName,
            params ISqlDatabaseVersionUpdater[] updaters)
        {
            builder.RegisterSqlDatabaseUpdater<SQLiteDatabaseUpdateProviderFactory, SQLiteDatabaseRegistryTableProvider>(
                getConnectionString, databaseName, updaters);
        }
    }
}
