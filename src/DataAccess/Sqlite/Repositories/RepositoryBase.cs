/*
 * Base for repositories that talk to one SQLite file, opening a fresh connection per call.
 * Construction sets the database path and then runs the subclass Init, both before the subclass
 * constructor body runs. Every execute method holds a lock object passed in by the caller, so
 * repositories sharing it never run commands at the same time. Each execute method disposes the
 * command and connection it used.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Hydrogen.Net.DataAccess.Sqlite.Factories;

using Common.Logging;

namespace Hydrogen.Net.DataAccess.Sqlite.Repositories {
  public abstract class RepositoryBase<T> : IRepository {
    protected SqliteClient _client;
    protected FactoryBase<T> Factory;
    protected static readonly ILog LOG = LogManager.GetLogger(typeof(RepositoryBase<T>));

    public string DatabasePath { get; set; }

    protected abstract void SetDatabasePath();

    private object ConnectionLock { get; set; }

    public RepositoryBase(SqliteClient client, FactoryBase<T> factory, object connectionLock) {
      Factory = factory;
      _client = client;
      ConnectionLock = connectionLock;

      // Order matters: subclass Init uses DatabasePath, which SetDatabasePath must fill first.
      InitInternal();
      Init();
    }

    public SQLiteConnection GetConnection() {
      // The client builds the connection string from this repository's DatabasePath.
      return new SQLiteConnection(_client.CreateConnectionString(this));
    }

    private void InitInternal() {
      SetDatabasePath();
    }

    protected void ConnectAndExecuteNonQueryCommand(SQLiteCommand command) {
      lock (ConnectionLock) {
        using (var connection = GetConnection()) {
            command.Connection = connection;
            using (command) {
              connection.Open();
              command.ExecuteNonQuery();
            }
        } 
      }
    }

    /// <summary>
    /// Runs all commands in one transaction. An exception skips Commit, so disposing the
    /// transaction rolls it back; the exception is then logged instead of thrown.
    /// </summary>
    protected void ConnectAndExecuteMultipleNonQueryCommands(IEnumerable<SQLiteCommand> commands) {
      lock (ConnectionLock) {
        try {
          using (var connection = GetConnection()) {
            connection.Open();
            using (var transaction = connection.BeginTransaction()) {
              foreach (var command in commands) {
                command.Connection = connection;
                using (command) {
                  command.ExecuteNonQuery();
                }
              }

              transaction.Commit();
            }
          }
        } catch (Exception e) {
          LOG.Error(e.Message);
        }
      }
    }

    protected IEnumerable<T> ConnectAndExecuteQueryCommand(SQLiteCommand command) {
      IEnumerable<T> result = null;

      lock (ConnectionLock) {
        using (var connection = GetConnection()) {
          command.Connection = connection;
          using (command) {
            connection.Open();

            using (SQLiteDataReader reader = command.ExecuteReader()) {
              // CreateAll copies rows into a list, so the result is still readable after the
              // reader and connection close.
              result = Factory.CreateAll(reader);
            }
          }
        }
      }

      return result;
    }

    protected virtual void Init() {}
  }
}
