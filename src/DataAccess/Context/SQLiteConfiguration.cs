/*
 * Registers the SQLite ADO.NET and EF6 providers in code so EF6 can run on System.Data.SQLite. It
 * also tells EF which factory belongs to which connection type.
 */
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace Hydrogen.Net.DataAccess.Context
{
    /// <summary>
    /// EF6 over System.Data.SQLite without a config file: EF finds this configuration because it
    /// is in the same assembly as the contexts.
    /// </summary>
    public class SQLiteConfiguration : DbConfiguration
    {
        public SQLiteConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            // Provider services are registered under the plain "System.Data.SQLite" name, the
            // invariant name EF gets back for a SQLite connection.
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactoryResolver(new ProviderFactoryResolver());
        }

        private class ProviderFactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                // EF asks this resolver for the factory of a live connection. SQLite connections
                // and EF's own EntityConnection are matched, and any other connection type gets
                // null.
                if (connection is SQLiteConnection)
                    return SQLiteFactory.Instance;
                if (connection is EntityConnection)
                    return EntityProviderFactory.Instance;
                return null;
            }
        }
    }
}
