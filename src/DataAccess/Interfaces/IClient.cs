using System.Threading.Tasks;

namespace Hydrogen.Net.DataAccess.Interfaces
{
    /// <summary>
    /// A local database client: writes the changes made through its repositories.
    /// </summary>
    public interface IClient
    {
        void Save();

        Task SaveAsync();
    }
}
