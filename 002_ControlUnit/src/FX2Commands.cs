/*
 * Holds single-byte FX2 control command codes as constants with no state, so callers pass a code
 * by name. After DEV_PROG and DEV_GET_DONE, the codes run in one unbroken block from 0xC4 to 0xCF.
 */
namespace ControlUnit
{
    /// <summary>
    /// Definition of FX2 processor control commands
    /// </summary>
    public class FX2Commands
    {
        public const byte DEV_PROG = 0xB7;
        public const byte DEV_GET_DONE = 0xB8;
        public const byte DEV_POWER_ON = 0xC4;
        public const byte DEV_POWER_OFF = 0xC5;
        public const byte DEV_CLKOUT_ON = 0xC6;
        public const byte DEV_CLKOUT_OFF = 0xC7;
        public const byte DEV_JTAG_MODE = 0xC8;
        public const byte DEV_PROGRAM_B0 = 0xC9;
        public const byte DEV_PROGRAM_B1 = 0xCA;
        public const byte DEV_IFCLK_ON = 0xCB;
        public const byte DEV_IFCLK_OFF = 0xCC;
        public const byte DEV_FIFO_MODE_16BIT = 0xCD;
        public const byte DEV_INFO = 0xCE;
        public const byte RESET_FPGA = 0xCF;

    }
}
