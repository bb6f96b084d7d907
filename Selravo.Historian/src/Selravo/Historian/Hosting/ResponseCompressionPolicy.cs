using Microsoft.AspNetCore.Http;

namespace Selravo.Historian.Hosting;

/// <summary>
/// Which paths get response compression. The read-model API and i3X feeds
/// return highly compressible JSON (repeated dotted names); compressing
/// them remotely shrinks large exports, tree refreshes, and settings pages.
/// Help HTML stays raw.
/// </summary>
public static class ResponseCompressionPolicy
{
    /// <summary>
    /// StartsWithSegments matches whole segments, ignoring case by default, so "/API/x" compresses
    /// while "/apix" and anything under "/api/help" do not.
    /// </summary>
    public static bool ShouldCompress(PathString path)
        => (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/help"))
           || path.StartsWithSegments("/i3x");
}
