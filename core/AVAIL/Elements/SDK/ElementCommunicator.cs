using AVAIL.Elements.Interfaces;

namespace AVAIL.Elements.SDK
{
    /// <summary>
    /// Communicator of the element SDK.
    /// </summary>
    public class ElementCommunicator : IElementCommunicator
    {
    }
}
