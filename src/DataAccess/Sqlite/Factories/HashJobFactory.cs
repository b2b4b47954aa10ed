/*
 * Maps one content_hash_jobs row to a HashJob, treating an in_process value of 1 as in progress
 * and any other number as not.
 */
using Hydrogen.Net.Core.Models;
using System.Data.SQLite;

namespace Hydrogen.Net.DataAccess.Sqlite.Factories {
  internal class HashJobFactory : FactoryBase<HashJob> {
    public override HashJob Create(SQLiteDataReader reader) {
      return new HashJob {
        Location = reader["location"].ToString(),
        InProcess = int.Parse(reader["in_process"].ToString()) == 1
      };
    }
  }
}
