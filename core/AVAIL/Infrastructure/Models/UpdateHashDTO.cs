namespace AVAIL.Infrastructure.Models
{
    /// <summary>
    /// New hash of the content found at a location.
    /// </summary>
    public class UpdateHashDTO
    {
        public string Location { get; set; }

        public string Hash { get; set; }
    }
}
