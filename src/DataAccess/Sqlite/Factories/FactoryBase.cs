/*
 * Turns SQLite reader rows into objects: subclasses map the current row in Create, and CreateAll
 * reads every remaining row into a list that stays usable after the reader closes.
 */
using System.Collections.Generic;
using System.Data.SQLite;

namespace Hydrogen.Net.DataAccess.Sqlite.Factories {
  public abstract class FactoryBase<TReturn> {
    public abstract TReturn Create(SQLiteDataReader reader);

    public IEnumerable<TReturn> CreateAll(SQLiteDataReader reader) {
      List<TReturn> result = new List<TReturn>();
      while (reader.Read()) {
        result.Add(Create(reader));
      }

      return result;
    }
  }
}
