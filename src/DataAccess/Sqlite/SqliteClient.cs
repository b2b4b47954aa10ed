/*
 * Owns the hash job repository and the lock object passed to it, and builds each repository's
 * connection string from its database path.
 */
using System.Data.SQLite;
using Hydrogen.Net.DataAccess.Sqlite.Repositories;

namespace Hydrogen.Net.DataAccess.Sqlite {
  public class SqliteClient {

    public HashJobRepository HashJobRepository { get; set; }

    private object ConnectionLock = new object();
    
    public SqliteClient() {
      HashJobRepository = new HashJobRepository(this, ConnectionLock);
    }
    
    public string CreateConnectionString(IRepository repo) {
      return $"Data Source={repo.DatabasePath};";
    }
  }
}
