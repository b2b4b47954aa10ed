namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// The user's palettes.
    /// </summary>
    public interface IPaletteService
    {
    }
}
