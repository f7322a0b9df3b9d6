using System;

namespace LORVOVIK
{
    public static class Constants
    {
        /// <summary>
        /// The handle cnio_open returns when it cannot open the port.
        /// </summary>
        public static readonly IntPtr CNIO_INVALID_HANDLE_VALUE = new IntPtr(-1);
    }
}
