// Stand-in for OpenNETCF.Desktop.Communication's RAPI class: it asks the Windows CE device
// stand-in (stubs/rapi, loaded as rapi.dll) whether a device is connected.
using System.Runtime.InteropServices;

namespace OpenNETCF.Desktop.Communication
{
    public class RAPI
    {
        [DllImport("rapi.dll")]
        private static extern int CeRapiInit();

        [DllImport("rapi.dll")]
        private static extern int CeRapiUninit();

        /// <summary>
        /// True when a device answers.
        /// </summary>
        public bool DevicePresent
        {
            get
            {
                bool present = CeRapiInit() == 0;
                CeRapiUninit();
                return present;
            }
        }
    }
}
