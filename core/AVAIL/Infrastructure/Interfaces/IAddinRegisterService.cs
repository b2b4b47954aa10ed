namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Registers add-ins.
    /// </summary>
    public interface IAddinRegisterService
    {
    }
}
