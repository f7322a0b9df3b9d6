using System;
using System.Runtime.InteropServices;

namespace LORVOVIK
{
    /*
     * 端口信息结构体类型定义
     * */
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct CNIO_DEV_INFO
    {
        public uint CNIOID;//设备ID

        public uint Reserved;//备用

        /// <summary>
        /// Fixed 32-byte ANSI buffers; longer names are cut to fit with room for the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string ProductName;//产品名称

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DriverName;//驱动名称

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceLocation;//设备位置
     
        public byte PortCount;//端口数量
    }

    /*
    * 端口报文的结构体类型定义
    * */
    //普通模式传输报文
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct CNIO_EX_MSG
    {
        public uint ID;
        public byte FrameType;//报文类型，包含：扩展帧类型、数据帧/远程帧类型
        public byte Length;
        /// <summary>
        /// Always marshals exactly 64 bytes, so a managed array must hold 64 entries; Length gives
        /// the used part.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Data;
    }

    /*
    * 端口报文的结构体类型定义
    * */
    //普通模式传输报文
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct CNIO_MSG
    {
        public uint ID;
        public byte FrameType;//报文类型，包含：扩展帧类型、数据帧/远程帧类型
        public byte Length;
        /// <summary>
        /// Classic frames carry at most 8 data bytes; the array must still hold exactly 8 entries
        /// to marshal.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data;
    }

    /* Struct for extended CAN bit timing parameter.
* CAN参数配置结构体
*/
    [StructLayout(LayoutKind.Sequential)]
    public struct MX_CC_BITTIMING
    {
        public ushort prop_seg;
        public ushort phase_seg1;
        public ushort phase_seg2;
        public byte prescaler;
    }

    /* Struct for BRATAVAN FD CAN bit timing parameter.
     * CAN-FD参数配置结构体
     */

    [StructLayout(LayoutKind.Sequential)]
    public struct MX_FD_BITTIMING
    {
        public ushort prop_seg;
        public ushort phase_seg1;
        public ushort phase_seg2;
        public byte prescaler;
        /// <summary>
        /// Extra flag over the classic block, so the two timing structs differ in size and cannot
        /// be swapped.
        /// </summary>
        public byte tdc_enable;
    }

    /* Bit timing input structure: nominal and data phase.
     */
    [StructLayout(LayoutKind.Sequential)]
    public struct MX_BITTIMING_IN
    {
        /// <summary>
        /// Size of this structure, expected to be filled by the caller before passing it down.
        /// </summary>
        public uint cbSize;
        /// <summary>
        /// Nominal phase is a classic-CAN timing block, data phase an FD block; field order must
        /// match the native struct, because Sequential layout is copied field by field.
        /// </summary>
        public MX_CC_BITTIMING nominal;
        public MX_FD_BITTIMING data;
    }

    /* Bus error.
    */
    [StructLayout(LayoutKind.Sequential)]
    public struct CanBusError
    {
        public byte type_code;
        public byte direction;
        public byte location_code;
    }

    public enum CanNodeState
    {
        CAN_STATE_ACTIVE = (0),
        CAN_STATE_WARNING = (1),
        CAN_STATE_PASSIVE = (2),
        CAN_STATE_BUS_OFF = (3)
    }

    /* Last Failure Type.
     */
    public enum CanLastFailureType
    {
        /** No failures.
         */
        NO_FAILURE = (0),
        /** Bus error.
         */
        BUS_ERROR = (1),
        /** Arbitration lost.
         */
        ARBITRATION_LOST = (2)
    }

    /* Arbitration Lost.
     */
    [StructLayout(LayoutKind.Sequential)]
    public struct CanArbLoss
    {
        /// <summary>
        /// Only meaningful when last_failure_type is ARBITRATION_LOST.
        /// </summary>
        public byte bit_position;
    }

    /*
     * 错误状态结构
     */
    [StructLayout(LayoutKind.Sequential)]
    public struct CanErrorStatus
    {
        public byte tx_error_count; /** < Transmit error counter. */
        public byte rx_error_count; /** < Receive error counter. */
        /// <summary>
        /// Enums marshal as int, so this field takes four bytes and is aligned after the two byte
        /// counters.
        /// </summary>
        public CanNodeState node_state; /** < State of CAN node: error-active, error-passive or bus-off */
        public CanLastFailureType last_failure_type; /** < Type of last failure. */
        /// <summary>
        /// Only meaningful when last_failure_type is BUS_ERROR.
        /// </summary>
        public CanBusError _bus_error; /** < Last bus error on the CAN bus. */
        public CanArbLoss _arb_loss; /** < Last CAN arbitration lost. */
    }
}
