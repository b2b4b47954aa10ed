using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Palettes
{
    /// <summary>
    /// The palette service registered in AddAvail; nothing in this library calls it yet.
    /// </summary>
    public class PaletteService : IPaletteService
    {
    }
}
