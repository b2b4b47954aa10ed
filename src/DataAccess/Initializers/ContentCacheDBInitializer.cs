using System.Data.Entity;
using Hydrogen.Net.DataAccess.Context;

namespace Hydrogen.Net.DataAccess.Initializers
{
    /// <summary>
    /// Leaves the database as it is: the SQLite provider cannot create databases, so
    /// ContentCacheContext creates its table itself.
    /// </summary>
    public class ContentCacheDBInitializer : IDatabaseInitializer<ContentCacheContext>
    {
        public void InitializeDatabase(ContentCacheContext context)
        {
        }
    }
}
