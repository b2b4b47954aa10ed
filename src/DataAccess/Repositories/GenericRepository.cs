/*
 * Wraps one Entity Framework set behind filtered reads and staged inserts, deletes and updates for
 * any entity class. Changes are only staged on the shared context; nothing here saves them, so the
 * caller must save through the context.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using Hydrogen.Net.DataAccess.Interfaces;

namespace Hydrogen.Net.DataAccess.Repositories {
  internal class GenericRepository<TKey, TEntity> : IGenericRepository<TKey, TEntity> where TEntity : class {
    private readonly DbContext _context;
    private readonly DbSet<TEntity> _dbSet;

    public GenericRepository(DbContext context) {
      _context = context ?? throw new ArgumentNullException("context", "required");
      _dbSet = context.Set<TEntity>();
    }
    
    /// <summary>
    /// With a filter the query is deferred and runs when enumerated; without one the set itself is
    /// returned, so enumerating it reads every row.
    /// </summary>
    public IEnumerable<TEntity> Get(Expression<Func<TEntity, bool>> filter = null)
    {
      if (filter != null)
      {
        return _dbSet.Where(filter);
      }

      return _dbSet;
    }

    public void Insert(params TEntity[] entities) {
      _dbSet.AddRange(entities);
    }

    public void Delete(params TEntity[] entities) {
      foreach (var entity in entities) {
        // Remove needs a tracked entity, so a detached one is attached first.
        if (_context.Entry(entity).State == EntityState.Detached) {
          _dbSet.Attach(entity);
        }

        _dbSet.Remove(entity);
      }
    }

    public void Update(params TEntity[] entities) {
      foreach (var entity in entities) {
        var entry = _context.Entry(entity);
        // Marking the entry Modified makes every mapped column be written on the next save.
        entry.State = EntityState.Modified;
        entry.CurrentValues.SetValues(entity);
      }
    }
  }
}
