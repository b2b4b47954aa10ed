// The service layer's files import these Hydrogen.Net.Core namespaces without using a type from
// them (Pipeline/Extensions.cs, ChannelThumbnailProvider.cs, IndexContentService.cs). A namespace
// exists only while a type is declared in it, so each holds this one empty marker.

namespace Hydrogen.Net.Core.Interfaces.Services
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Hydrogen.Net.Core.Providers.Interfaces
{
    internal static class NamespaceAnchor
    {
    }
}
