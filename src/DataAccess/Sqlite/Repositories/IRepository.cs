namespace Hydrogen.Net.DataAccess.Sqlite.Repositories
{
    /// <summary>
    /// A repository over one SQLite database file.
    /// </summary>
    public interface IRepository
    {
        string DatabasePath { get; }
    }
}
