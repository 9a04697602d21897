using System;
using System.Configuration;
using System.Net;
using System.Text;

namespace Iris.SyncProvider.IrisAPIProvider
{
    /// <summary>
    /// A session with the Iris API, the portal's web API that publishes the collection's tables.
    /// Its base address is the app setting IrisApiUrl.
    /// </summary>
    public class IrisAPIConnection : IDisposable
    {
        private readonly string _userName;
        private readonly Uri _baseAddress;

        public IrisAPIConnection(string userName, int collectionid)
        {
            _userName = userName;
            _baseAddress = new Uri(ConfigurationManager.AppSettings["IrisApiUrl"]);
        }

        /// <summary>
        /// Logs in; a user the portal does not know gives a WebException.
        /// </summary>
        public void Open()
        {
            Download("login?user=" + Uri.EscapeDataString(_userName));
        }

        public IrisAPICommand CreateCommand()
        {
            return new IrisAPICommand(this);
        }

        /// <summary>
        /// Answer of the portal to a request relative to the base address.
        /// </summary>
        internal string Download(string request)
        {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return client.DownloadString(new Uri(_baseAddress, request));
            }
        }

        /// <summary>
        /// Each request stands alone, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
