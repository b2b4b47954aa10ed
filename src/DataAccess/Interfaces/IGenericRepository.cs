using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Hydrogen.Net.DataAccess.Interfaces
{
    /// <summary>
    /// Reads and changes the rows of one entity type; changes are written by the client's Save.
    /// </summary>
    public interface IGenericRepository<TKey, TEntity> where TEntity : class
    {
        IEnumerable<TEntity> Get(Expression<Func<TEntity, bool>> filter = null);

        void Insert(params TEntity[] entities);

        void Delete(params TEntity[] entities);

        void Update(params TEntity[] entities);
    }
}
