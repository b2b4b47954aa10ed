namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// The namespace tags are created in.
    /// </summary>
    public interface IParameterNamespace
    {
    }
}
