/*
 * Maps ContentCacheItem records to the content_cache_item table of a SQLite file through Entity
 * Framework. The constructor builds a SQLite connection for the given file, and the context owns
 * and disposes that connection. It then makes sure the file's folder exists and creates the table
 * with raw SQL before any query runs. The model builder pins the key and column names so they
 * match that SQL.
 */
using Common.Logging;
using System;
using System.Data.Entity;
using System.Data.SQLite;
using Hydrogen.Net.Core.Models.Download;
using Hydrogen.Net.DataAccess.Initializers;

namespace Hydrogen.Net.DataAccess.Context {
  public class ContentCacheContext : DbContext {

    protected static ILog LOG = LogManager.GetLogger("Hydrogen.Net");

    /// <summary>
    /// IF NOT EXISTS lets this run on every construction without failing when the table is already
    /// there.
    /// </summary>
    private static readonly string _createTableStatement = "CREATE TABLE IF NOT EXISTS content_cache_item ([id] uniqueidentifier NOT NULL PRIMARY KEY, [sha256_hash] nvarchar, [path] nvarchar);";

    private DbSet<ContentCacheItem> ContentCache { get; set; }

    public ContentCacheContext(string filename) : base(new SQLiteConnection {
      ConnectionString = new SQLiteConnectionStringBuilder {
        DataSource = filename,
        BinaryGUID = false,
        DateTimeFormat = SQLiteDateFormats.UnixEpoch,
        DateTimeKind = DateTimeKind.Utc,
        Version = 3
      }.ConnectionString
    }, true) {
      // Without the folder the SQLite file can't be created on first open.
      System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filename));
      Initialize();
    }

    protected override void OnModelCreating(DbModelBuilder modelBuilder) {
      modelBuilder.Entity<ContentCacheItem>().HasKey(e => e.Id);
      modelBuilder.Entity<ContentCacheItem>().ToTable("content_cache_item");
      modelBuilder.Entity<ContentCacheItem>().Property(u => u.Id).HasColumnName("id");
      modelBuilder.Entity<ContentCacheItem>().Property(u => u.Path).HasColumnName("path");
      modelBuilder.Entity<ContentCacheItem>().Property(u => u.SHA256Hash).HasColumnName("sha256_hash");
    }

    protected void Initialize() {
      Database.SetInitializer(new ContentCacheDBInitializer());
      // A separate connection on the same connection string runs the raw statement outside the
      // context's own connection.
      var connection = new SQLiteConnection { ConnectionString = Database.Connection.ConnectionString };
      try {
        connection.Open();
        using (var command = new SQLiteCommand(_createTableStatement, connection)) {
          command.ExecuteNonQuery();
        }
      } catch (Exception e) {
        // A failure to create the table is logged, not thrown, so construction still succeeds.
        LOG.Error(e);
      } finally {
        connection.Close();
      }
    }
  }
}
