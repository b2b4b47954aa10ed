namespace AVAIL.Infrastructure.ExtensionMethods
{
    /// <summary>
    /// The service layer's files import this namespace but use no type of it; this declaration
    /// only makes the namespace exist.
    /// </summary>
    internal static class NamespaceAnchor
    {
    }
}
