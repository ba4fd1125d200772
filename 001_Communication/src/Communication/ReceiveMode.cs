/*
 * Integer codes for receive modes.
 */
namespace Communication
{
    public class ReceiveMode
    {
        /// <summary>
        /// Default and DoubleMatrix have the same value as FPGA_Firmware_20221129, so code that
        /// compares values cannot tell the three apart.
        /// </summary>
        public const int Default = FPGA_Firmware_20221129;
        public const int DoubleMatrix = FPGA_Firmware_20221129;
        public const int RawData = 4;
        public const int FPGA_Firmware_20190123 = 20190123;
        public const int FPGA_Firmware_20221129 = 20221129;
    }
}
