/*
 * Opens the avail.db SQLite file through EF6 and maps the two credential entities. The constructor
 * creates both tables before the context is used, because EF's initializer is turned off.
 */
using Common.Logging;
using System;
using System.Data.Entity;
using System.Data.SQLite;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.DataAccess.Context {
  /// <summary>
  /// The stored sign-in credentials (avail.db).
  /// </summary>
  public class AvailContext : DbContext {

    protected static ILog LOG = LogManager.GetLogger("Hydrogen.Net");

    /// <summary>
    /// Created by hand because the EF initializer does not create SQLite tables; the columns must
    /// match the mapped properties.
    /// </summary>
    private static readonly string CREATE_TABLE_STATEMENT =
      "CREATE TABLE IF NOT EXISTS local_credentials ([id] uniqueidentifier NOT NULL PRIMARY KEY, [instance_id] uniqueidentifier, [is_anonymous] bit, [email] nvarchar, [avail_user_id] uniqueidentifier, [account_id] uniqueidentifier, [namespace_id] uniqueidentifier, [access_token] nvarchar, [refresh_token] nvarchar, [expiry] datetime, [display_name] nvarchar, [claims] nvarchar);" +
      "CREATE TABLE IF NOT EXISTS plugin_credentials ([id] uniqueidentifier NOT NULL PRIMARY KEY, [access_token] nvarchar, [refresh_token] nvarchar);";

    /// <summary>
    /// GUIDs are stored as text rather than binary, and dates as Unix-epoch numbers read back as
    /// UTC. The true argument makes the context own and dispose this connection.
    /// </summary>
    public AvailContext(string filename) : base(new SQLiteConnection {
      ConnectionString = new SQLiteConnectionStringBuilder {
        DataSource = filename,
        BinaryGUID = false,
        DateTimeFormat = SQLiteDateFormats.UnixEpoch,
        DateTimeKind = DateTimeKind.Utc,
        Version = 3
      }.ConnectionString
    }, true) {
      Initialize();
    }

    protected override void OnModelCreating(DbModelBuilder modelBuilder) {
      // Tables and columns are named by the entities' attributes.
      modelBuilder.Entity<LocalCredentials>();
      modelBuilder.Entity<PluginCredentials>();
    }

    private void Initialize() {
      // A null initializer stops EF from checking or creating the schema. This setting applies to
      // every AvailContext, not only this instance.
      Database.SetInitializer<AvailContext>(null);
      // A separate connection with the same settings runs the DDL, so the context's own connection
      // is left untouched.
      var connection = new SQLiteConnection { ConnectionString = Database.Connection.ConnectionString };
      try {
        connection.Open();
        new SQLiteCommand(CREATE_TABLE_STATEMENT, connection).ExecuteNonQuery();
      } catch (Exception e) {
        // A failure here is logged and not rethrown, so the constructor still returns a context.
        LOG.Error(e);
      } finally {
        connection.Close();
      }
    }
  }
}
