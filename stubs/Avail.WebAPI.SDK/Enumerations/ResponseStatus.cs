// Stand-in for the content server's client library (Avail.WebAPI.SDK): how a call to the server ended.
namespace Avail.WebAPI.SDK.Enumerations
{
    /// <summary>
    /// How a request to the server ended; carried by <see cref="Exceptions.AvailWebException.ResponseStatus"/>.
    /// </summary>
    public enum ResponseStatus
    {
        Completed
    }
}
