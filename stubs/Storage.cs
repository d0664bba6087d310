// Stand-in for the suite's SQLite storage and its GCM database (QuareFen.Storage.SQLite,
// QuareFen.Firebase.Storage): the database is made and migrated with Microsoft.Data.Sqlite, so that its
// file exists before the notifier locks it.
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Storage.SQLite.Implementation;
using QuareFen.Storage.SQLite.Migrations;

namespace QuareFen.Storage.SQLite
{
    public enum ConnectionOptions
    {
        Default
    }

    public sealed class ConnectionStringBuilder
    {
        public string GetConnectionString(string databaseFile, ConnectionOptions options) =>
            new SqliteConnectionStringBuilder { DataSource = databaseFile, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString();
    }
}

namespace QuareFen.Storage.SQLite.Implementation
{
    public sealed class SQLiteDbMigrationConnectionProvider
    {
        public SqliteConnection Open(string connectionString)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(new SqliteConnectionStringBuilder(connectionString).DataSource));
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}

namespace QuareFen.Storage.SQLite.Migrations
{
    /// <summary>A database and its migration scripts, the first script being version 1.</summary>
    public sealed record DatabaseDefinition(string ConnectionString, IReadOnlyList<string> MigrationScripts);

    public sealed class MigrationService
    {
        private readonly SQLiteDbMigrationConnectionProvider connectionProvider;
        private readonly ILogger logger;

        public MigrationService(SQLiteDbMigrationConnectionProvider connectionProvider, ILogger logger)
        {
            this.connectionProvider = connectionProvider;
            this.logger = logger;
        }

        /// <summary>Runs the scripts above the database's user_version, each in a transaction with its version.</summary>
        public void Migrate(DatabaseDefinition definition)
        {
            using var connection = connectionProvider.Open(definition.ConnectionString);
            using var versionCommand = connection.CreateCommand();
            versionCommand.CommandText = "PRAGMA user_version";
            var version = Convert.ToInt32(versionCommand.ExecuteScalar());

            for (var next = version + 1; next <= definition.MigrationScripts.Count; next++)
            {
                using var transaction = connection.BeginTransaction();
                using var command = connection.CreateCommand();
                command.CommandText = $"{definition.MigrationScripts[next - 1]}; PRAGMA user_version = {next};";
                command.ExecuteNonQuery();
                transaction.Commit();
                logger.LogInfo($"Database {connection.DataSource} migrated to version {next}.");
            }
        }
    }

    public interface IDatabaseDefinitionsProvider
    {
        IEnumerable<DatabaseDefinition> GetDefinitions();
    }

    public sealed class MigrationsExecutor
    {
        private readonly MigrationService migrationService;
        private readonly IDatabaseDefinitionsProvider definitionsProvider;

        public MigrationsExecutor(MigrationService migrationService, IDatabaseDefinitionsProvider definitionsProvider)
        {
            this.migrationService = migrationService;
            this.definitionsProvider = definitionsProvider;
        }

        public void Migrate()
        {
            foreach (var definition in definitionsProvider.GetDefinitions())
            {
                migrationService.Migrate(definition);
            }
        }
    }
}

namespace QuareFen.Firebase.Storage.Migrations
{
    public sealed class GcmMigrationsScriptLoader
    {
        public IReadOnlyList<string> Load() =>
        [
            "CREATE TABLE IF NOT EXISTS Registrations (AppId TEXT PRIMARY KEY, SenderId TEXT NOT NULL, Token TEXT NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS Keys (AppId TEXT PRIMARY KEY, PrivateKey BLOB NOT NULL, AuthSecret BLOB NOT NULL)"
        ];
    }

    public sealed class GcmDatabaseDefinitionsProvider : IDatabaseDefinitionsProvider
    {
        private readonly GcmMigrationsScriptLoader scriptLoader;
        private readonly string connectionString;

        public GcmDatabaseDefinitionsProvider(GcmMigrationsScriptLoader scriptLoader, string connectionString)
        {
            this.scriptLoader = scriptLoader;
            this.connectionString = connectionString;
        }

        public IEnumerable<DatabaseDefinition> GetDefinitions() => [new DatabaseDefinition(connectionString, scriptLoader.Load())];
    }
}

namespace QuareFen.Firebase.Storage
{
    public sealed record GcmDbContextFactory(string ConnectionString);

    /// <summary>The push client's store; plain, it holds what it is given.</summary>
    public sealed record GCMStore(GcmDbContextFactory ContextFactory, global::Firebase.Cloud.Messaging.IFirebaseLog Log);
}
