namespace AVAIL.Elements.Interfaces
{
    /// <summary>
    /// The program's element service.
    /// </summary>
    public interface IElementService
    {
    }
}
