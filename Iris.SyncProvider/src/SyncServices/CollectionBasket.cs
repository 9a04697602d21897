namespace Iris.SyncProvider.SyncServices
{
    /// <summary>
    /// One upload of the handheld's changed rows to the server inbox. Handled is set once the
    /// server has processed it.
    /// </summary>
    public class CollectionBasket
    {
        public int BasketId { get; set; }
        public bool Handled { get; set; }
    }
}
