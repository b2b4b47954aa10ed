namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// How an authorization result is shown to the user. The lower-case names are
    /// kept because callers use both spellings.
    /// </summary>
    public enum AlertTypes
    {
        none,
        error,
        warning,
        Warning,
        Information,
        Stop,
        Alert,
        Workflow,
        Sticky,
        Toast,
        Modal
    }
}
