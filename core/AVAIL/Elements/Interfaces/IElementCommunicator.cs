namespace AVAIL.Elements.Interfaces
{
    /// <summary>
    /// The element SDK's channel to the elements.
    /// </summary>
    public interface IElementCommunicator
    {
    }
}
