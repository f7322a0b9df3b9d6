/*
 * Exposes the entry points of the native LORVOVIK.dll to managed code as static P/Invoke
 * declarations, plus two helpers that build bit-timing structures. A caller enumerates devices,
 * then opens a port to get a handle. It passes that handle to the other port calls, from setup and
 * filters through send, receive and status to close. Every native call returns an int, and results
 * that carry data come back through ref, out or array parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace LORVOVIK
{
    public static class BrataVanAPI
    {
        /// <summary>
        /// A bare file name, so the DLL is found through the normal Windows DLL search order rather
        /// than from a fixed folder.
        /// </summary>
        private const string DllPath = "LORVOVIK.dll";

        /// <summary>
        /// The caller allocates the array and passes its length as size; [In, Out] marshals the
        /// elements back so the native side can fill them.
        /// </summary>
        [DllImport(DllPath)]
        public static extern int cnio_enum_devices([In, Out] CNIO_DEV_INFO[] devInfo, int size);

        /// <summary>
        /// The returned handle is the hPort that all later port calls in this class take.
        /// </summary>
        [DllImport(DllPath)]
        public static extern IntPtr cnio_open(uint cnioidDevice, int portIndex);

        [DllImport(DllPath)]
        public static extern int cnio_close(IntPtr hPort);

        [DllImport(DllPath)]
        public static extern int cnio_start(IntPtr hPort);

        [DllImport(DllPath)]
        public static extern int cnio_stop(IntPtr hPort);

        [DllImport(DllPath)]
        public static extern int cnio_reset(IntPtr hPort);

        [DllImport(DllPath)]
        public static extern int cnio_init(IntPtr hPort, byte opmode, ushort wBTR0BTR1);

        [DllImport(DllPath)]
        public static extern int cnio_init_ex(IntPtr hPort, byte opmode);

        [DllImport(DllPath)]
        public static extern int cnio_set_filters_ex(IntPtr hPort, uint accCode, uint accMask);

        [DllImport(DllPath)]
        public static extern int cnio_set_filters(IntPtr hPort, uint accIDCode, uint accIDMask, byte options);

        [DllImport(DllPath)]
        public static extern int cnio_set_filters_by_range(IntPtr hPort, uint rangeFrom, uint rangeTo);

        [DllImport(DllPath)]
        public static extern int cnio_send_message(IntPtr hPort, ref CNIO_MSG msg, uint timeout);

        [DllImport(DllPath)]
        public static extern int cnio_receive_message(IntPtr hPort, ref CNIO_MSG msg, uint timeout);

        [DllImport(DllPath)]
        public static extern int cnio_send_message_ex(IntPtr hPort, ref CNIO_EX_MSG msg, uint timeout);

        [DllImport(DllPath)]
        public static extern int cnio_receive_message_ex(IntPtr hPort, ref CNIO_EX_MSG msg, uint timeout);

        [DllImport(DllPath)]
        public static extern int cnio_receive_queue(IntPtr hPort);

        [DllImport(DllPath)]
        public static extern int cnio_status(IntPtr hPort, out uint dwstatus);

        [DllImport(DllPath)]
        public static extern int cnio_clear_data_overrun(IntPtr hPort);

        [DllImport(DllPath)]
        public static extern int cnio_set_fd_iso_mode(IntPtr hPort, byte iso);

        [DllImport(DllPath)]
        public static extern int cnio_get_fd_iso_mode(IntPtr hPort, out byte iso);

        /// <summary>
        /// Both timing structures are passed by value; the two helpers below build them.
        /// </summary>
        [DllImport(DllPath)]
        public static extern int cnio_set_fd_bittiming(IntPtr hPort, MX_CC_BITTIMING nominal, MX_FD_BITTIMING data);

        [DllImport(DllPath)]
        public static extern int cnio_get_fd_bittiming(IntPtr hPort, ref MX_BITTIMING_IN out_timing);

        [DllImport(DllPath)]
        public static extern int cnio_get_error_status(IntPtr hPort, ref CanErrorStatus status);

        public static MX_CC_BITTIMING MakeCcTiming(ushort prop, ushort s1, ushort s2, byte p)
        {
            return new MX_CC_BITTIMING
            {
                prop_seg = prop,
                phase_seg1 = s1,
                phase_seg2 = s2,
                prescaler = p
            };
        }

        /// <summary>
        /// The bool becomes 1 or 0 because the structure stores the flag as a byte.
        /// </summary>
        public static MX_FD_BITTIMING MakeFdTiming(ushort prop, ushort s1, ushort s2, byte p, bool tdc_en)
        {
            return new MX_FD_BITTIMING
            {
                prop_seg = prop,
                phase_seg1 = s1,
                phase_seg2 = s2,
                prescaler = p,
                tdc_enable = tdc_en ? (byte)1 : (byte)0
            };
        }
    }
}
