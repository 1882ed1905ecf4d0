// Stand-in for the RSM client API: namespaces that the testing clients import but take no member from.
// A namespace only exists in an assembly through a type, so each holds one internal marker.

namespace Melmedex.Rsm.Client
{
    internal static class NamespaceMarker { }
}

namespace Melmedex.Rsm.Client.Core.Data.Admin
{
    internal static class NamespaceMarker { }
}

namespace Melmedex.Rsm.Client.Core.Data.Transfer
{
    internal static class NamespaceMarker { }
}

namespace Melmedex.Rsm.Client.Core.Utilities
{
    internal static class NamespaceMarker { }
}

namespace Melmedex.Rsm.Client.gRPC.Utilities.Data
{
    internal static class NamespaceMarker { }
}
