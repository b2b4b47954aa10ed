/*
 * Stores pending hashing jobs, keyed by file location, in a SQLite file under the program data
 * folder. The base constructor calls SetDatabasePath and then Init, which creates the table only
 * when the file did not exist before. Reads return at most 250 jobs filtered by the in-progress
 * flag. Writes go through the base class's shared lock, and bulk inserts run in one transaction.
 */
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.DataAccess.Sqlite.Factories;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace Hydrogen.Net.DataAccess.Sqlite.Repositories {
  public class HashJobRepository : RepositoryBase<HashJob> {

    public HashJobRepository(SqliteClient client, object connectionLock) : base(client, new HashJobFactory(), connectionLock) {
    }

    /// <summary>
    /// Caps every read query; both Get methods put it straight into the SQL text.
    /// </summary>
    public const int mGetLimit = 250;

    public int GetLimit {
      get {
        return mGetLimit;
      }
    }
    
    protected override void Init() {
      // Checked before any connection opens, because opening creates the file; an existing file is
      // left as it is and no table is created for it.
      bool newDatabaseFile = !File.Exists(DatabasePath);
      using (SQLiteConnection connection = GetConnection()) {
        if (newDatabaseFile) {
          InitializeDeferredHashingDatabase(connection);
        }
      }
    }

    private void InitializeDeferredHashingDatabase(SQLiteConnection connection) {
      using (var command = new SQLiteCommand(connection)) {
        connection.Open();
        command.CommandText = @"CREATE TABLE IF NOT EXISTS [content_hash_jobs] (
                                  [location] TEXT NOT NULL PRIMARY KEY,
                                  [in_process] INTEGER NOT NULL)";
        command.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Returns jobs with in_process 0, up to the limit; there is no ORDER BY, so SQLite decides
    /// which rows come back when more exist.
    /// </summary>
    public IEnumerable<HashJob> GetInactiveHashJobs() {
      var command = new SQLiteCommand($"SELECT * FROM content_hash_jobs WHERE in_process = 0 LIMIT {mGetLimit}");
      return ConnectAndExecuteQueryCommand(command);
    }
    
    public IEnumerable<HashJob> GetActiveHashJobs() {
      var command = new SQLiteCommand($"SELECT * FROM content_hash_jobs WHERE in_process = 1 LIMIT {mGetLimit};");
      return ConnectAndExecuteQueryCommand(command);
    }

    /// <summary>
    /// The row is found by location alone; a location with no row changes nothing.
    /// </summary>
    public void SetJobAsActive(HashJob job) {
      var command = new SQLiteCommand($"UPDATE content_hash_jobs SET in_process = 1 WHERE location = @location;");
      command.Parameters.AddWithValue("@location", job.Location);
      ConnectAndExecuteNonQueryCommand(command);
    }

    public void DeleteJob(HashJob job) {
      var command = new SQLiteCommand($"DELETE FROM content_hash_jobs WHERE location=@location;");
      command.Parameters.AddWithValue("@location", job.Location);
      ConnectAndExecuteNonQueryCommand(command);
    }

    public void InsertJob(HashJob job) {
      // INSERT OR REPLACE on the location key makes re-adding a job overwrite its in-progress flag
      // instead of failing.
      var command = new SQLiteCommand($"INSERT OR REPLACE INTO content_hash_jobs (location, in_process) VALUES (@location, @in_process);");
      command.Parameters.AddWithValue("@location", job.Location);
      command.Parameters.AddWithValue("@in_process", job.InProcess ? 1 : 0);
      ConnectAndExecuteNonQueryCommand(command);
    }

    /// <summary>
    /// Builds one parameterised command per job with no connection yet. The base method attaches
    /// all of them to one connection and runs them in a single transaction, so either all rows land
    /// or none do, and a failure is only logged.
    /// </summary>
    public void InsertJobs(IEnumerable<HashJob> jobs) {
      List<SQLiteCommand> commands = new List<SQLiteCommand>();
      foreach (var job in jobs) {
        var queryString = $"INSERT OR REPLACE INTO content_hash_jobs (location, in_process) VALUES (@location, @in_process);";
        LOG.Debug($"INSERT OR REPLACE INTO content_hash_jobs (location, in_process) VALUES ({(job.Location)}, {(job.InProcess)};");
        var command = new SQLiteCommand(queryString);
        command.Parameters.AddWithValue("@location", job.Location);
        command.Parameters.AddWithValue("@in_process", job.InProcess ? 1 : 0);
        commands.Add(command);
      }
      ConnectAndExecuteMultipleNonQueryCommands(commands);
    }

    protected override void SetDatabasePath() {
      // Depends on the PROGRAMDATA environment variable; the folder is created here because the
      // base constructor calls this before Init opens the file.
      DatabasePath = System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("PROGRAMDATA"), "Avail", "DefferedHashing.db");
      System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DatabasePath));
    }
  }
}
