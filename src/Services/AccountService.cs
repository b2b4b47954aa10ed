using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services
{
    /// <summary>
    /// The account service registered in AddAvail; nothing in this library calls it yet.
    /// </summary>
    public class AccountService : IAccountService
    {
    }
}
