// Stand-in for the maker's Melmedex.Cloud.Localization library.
using Microsoft.Extensions.Localization;

namespace Melmedex.Cloud.Localization
{
    public static class AdvancedLocalizer<T>
    {
        public static IStringLocalizer GetLocalizer(IStringLocalizerFactory factory)
        {
            return factory.Create(typeof(T));
        }
    }
}
