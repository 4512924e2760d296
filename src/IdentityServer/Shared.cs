namespace IdentityServer.Core
{
    /// <summary>
    /// Marker type that names the shared localization resources.
    /// </summary>
    public class Shared
    {
    }
}
