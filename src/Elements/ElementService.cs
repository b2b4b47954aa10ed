using AVAIL.Elements.Interfaces;

namespace AVAIL.Elements.Implementations
{
    /// <summary>
    /// The element service registered in AddAvail; nothing in this library calls it yet.
    /// </summary>
    public class ElementService : IElementService
    {
    }
}
