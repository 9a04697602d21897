using System.Collections.Generic;

namespace Iris.SyncProvider.SyncServices
{
    /// <summary>
    /// Baskets of one handheld database.
    /// </summary>
    public class CollectionBaskets : List<CollectionBasket>
    {
        public bool HasUnhandledBaskets
        {
            get { return Exists(basket => !basket.Handled); }
        }
    }
}
