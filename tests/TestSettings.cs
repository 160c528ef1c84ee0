/*
 * Supplies the tests' PostgreSQL connection string, taken from the environment or a local default,
 * as a configuration or an open linq2db connection.
 */
using System;
using System.Collections.Generic;
using LinqToDB.Data;
using LinqToDB.DataProvider.PostgreSQL;
using Microsoft.Extensions.Configuration;

namespace MILENEX.Tests
{
    /// <summary>
    /// The database that .ci/run prepares; the environment variable ConnectionString overrides it.
    /// </summary>
    public static class TestSettings
    {
        /// <summary>
        /// Read once, on first use of the class.
        /// </summary>
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("ConnectionString")
            ?? "Host=localhost;Port=5432;Database=milenex;Username=milenex;Password=milenex";

        /// <summary>
        /// Each access builds a new configuration holding only this key.
        /// </summary>
        public static IConfiguration Configuration => new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["ConnectionString"] = ConnectionString })
            .Build();

        /// <summary>
        /// Each call gives a new connection, which the caller disposes.
        /// </summary>
        public static DataConnection Open() => new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), ConnectionString);
    }
}
