using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// What is sent to set or remove a flag: the flag tag and the comments recording it.
    /// </summary>
    public class FlagDTO
    {
        public Parameter Parameter { get; set; }

        public Comment SystemComment { get; set; }

        public Comment UserComment { get; set; }
    }

    /// <summary>
    /// A flag set on a content item.
    /// </summary>
    public class Flag : IFlag
    {
        public Flag()
        {
        }

        public Flag(FlagDTO flag)
        {
            Parameter = flag?.Parameter;
            SystemComment = flag?.SystemComment;
            UserComment = flag?.UserComment;
        }

        public Parameter Parameter { get; set; }

        public Comment SystemComment { get; set; }

        public Comment UserComment { get; set; }
    }
}
