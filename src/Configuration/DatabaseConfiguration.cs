/*
 * Adds rows of a SQLite Settings table to a configuration. The extension method adds a
 * DatabaseConfigurationSource. When the builder builds, that source first builds a temporary
 * configuration from every other source and property of the builder, only to read
 * ConnectionStrings:Configuration. It then passes that string to a provider whose Load reads the
 * Key and Value rows into case-insensitive data. With a null or empty connection string, the
 * provider loads nothing.
 */
#region Using Directives

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

using System.Collections.Generic;

#endregion

namespace Platform.Modules.Configuration
{
    public static class DatabaseConfigurationExtensions
    {
        /// <summary>
        /// Adds the rows of the SQLite table Settings (Key, Value) from the database that
        /// ConnectionStrings:Configuration names; with no connection string, no settings.
        /// </summary>
        public static IConfigurationBuilder AddDatabaseConfiguration(this IConfigurationBuilder builder)
        {
            return builder.Add(new DatabaseConfigurationSource());
        }
    }

    public class DatabaseConfigurationSource : IConfigurationSource
    {
        /// <summary>
        /// The connection string comes from the builder's other sources, also those added after
        /// this one, such as the command line.
        /// </summary>
        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            var others = new ConfigurationBuilder();
            // The properties are copied so the other sources build as they would in the real
            // builder.
            foreach (var property in builder.Properties)
            {
                others.Properties[property.Key] = property.Value;
            }
            foreach (IConfigurationSource source in builder.Sources)
            {
                // This source is skipped, because building it inside its own Build would start the
                // same lookup again without end.
                if (source != this) others.Add(source);
            }
            // Every other source is built once here for this lookup and again when the real
            // builder builds.
            IConfigurationRoot root = others.Build();
            string connectionString = root.GetConnectionString("Configuration");
            ((System.IDisposable)root).Dispose();
            return new DatabaseConfigurationProvider(connectionString);
        }
    }

    public class DatabaseConfigurationProvider : ConfigurationProvider
    {
        private readonly string _ConnectionString;

        public DatabaseConfigurationProvider(string connectionString)
        {
            _ConnectionString = connectionString;
        }

        public override void Load()
        {
            // Keys compare case-insensitively. For example, rows 'Db:Only' and 'db:only' end up as
            // one entry, and the row read later wins.
            var data = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(_ConnectionString))
            {
                using var connection = new SqliteConnection(_ConnectionString);
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT Key, Value FROM Settings";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // A NULL Value keeps its key with a null value rather than failing in
                    // GetString.
                    data[reader.GetString(0)] = reader.IsDBNull(1) ? null : reader.GetString(1);
                }
            }
            // Data is replaced in full even when it is empty, so a Load without a connection
            // string leaves no settings from this source.
            Data = data;
        }
    }
}
