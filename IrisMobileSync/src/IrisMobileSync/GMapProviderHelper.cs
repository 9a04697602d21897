/*
 * Gives the DbId of the provider's first overlay when it differs from the provider's own DbId, and
 * 0 otherwise.
 */
using GMap.NET;
using GMap.NET.MapProviders;

namespace IrisMobileSync
{
    internal static class GMapProviderHelper
    {
        #region Methods

        public static int BaseProviderDbId(this GMapProvider obj)
        {
            if (obj.Overlays.Length > 0 && obj.Overlays[0].DbId != obj.DbId)
                return obj.Overlays[0].DbId;
            return 0;
        }

        #endregion Methods
    }
}
