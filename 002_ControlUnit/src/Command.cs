/*
 * Gathers fixed 64-bit command words as public constants, with no fields or methods, so callers
 * use each value by name, for example Command.ResetDDS. Many words come in families that share
 * their top 16 bits, and the lower bits pick the setting.
 */
using System;

namespace ControlUnit
{
    /// <summary>
    /// Simple data container used to send command words to ControlUnit.
    /// </summary>
    public class Command
    {
        #region definition of commands
        /// <summary>
        /// Each _0/_1 pair here and below keeps the same top 16 bits and differs only in the lower
        /// 48 bits: all zeros for _0 and all ones for _1.
        /// </summary>
        public const UInt64 Set_GradAmpSoftmuteDisable_0 =0xFFA0000000000000 ;
        public const UInt64 Set_GradAmpSoftmuteDisable_1 =0xFFA0FFFFFFFFFFFF ;
        public const UInt64 Reset_PPGCounter =0xFFB0000000000000 ;
        public const UInt64 DAC_X2_1 =0xF0000000010B0203;
        public const UInt64 DAC_X2_0 =0xF0000000010B0403;
        /// <summary>
        /// The two MixMode words and DAC_AD9783_SPI_Write share the top 16 bits 0xFA01. SPI_Enable
        /// and SPI_Disable share 0xFA00 and differ only in the lowest bit.
        /// </summary>
        public const UInt64 MixMode_1=0xFA01000000000A05;
        public const UInt64 MixMode_0=0xFA01000000000A00;
        public const UInt64 DAC_AD9783_SPI_Enable=0xFA00000000000001;
        public const UInt64 DAC_AD9783_SPI_Disable=0xFA00000000000000; 
        public const UInt64 DAC_AD9783_SPI_Write=0xFA01000000000000; 
        public const UInt64 Set_HFDac8555_AmpEnable_0 = 0xFF41000000000000; 
        public const UInt64 Set_HFDac8555_AmpEnable_1 = 0xFF41FFFFFFFFFFFF; 
        public const UInt64 SetPackageEnd = 0xFF42FFFFFFFFFFFF; 
        public const UInt64 ResetDDS = 0xFF43FFFFFFFFFFFF; 
        public const UInt64 Set_HFAdc_PGA_0 = 0xFF47000000000000; 
        public const UInt64 Set_HFAdc_PGA_1 = 0xFF47FFFFFFFFFFFF; 
        public const UInt64 Set_HFAdc_SHDN_0 = 0xFF49000000000000; 
        public const UInt64 Set_HFAdc_SHDN_1 = 0xFF49FFFFFFFFFFFF; 
        public const UInt64 Set_HFAdc_PD_0 = 0xFF4A000000000000; 
        public const UInt64 Set_HFAdc_PD_1 = 0xFF4AFFFFFFFFFFFF; 
        public const UInt64 Set_HFDac_PD1_0 = 0xFF4B000000000000; 
        public const UInt64 Set_HFDac_PD1_1 = 0xFF4BFFFFFFFFFFFF; 
        public const UInt64 Set_HFDac_PD2_0 = 0xFF4C000000000000; 
        public const UInt64 Set_HFDac_PD2_1 = 0xFF4CFFFFFFFFFFFF; 
        public const UInt64 Set_HFDac8555_Reset = 0xFF4D000000000000; 
        public const UInt64 Set_HFDac_PowerDown_0 = 0xFF4E000000000000; 
        public const UInt64 Set_HFDac_PowerDown_1 = 0xFF4EFFFFFFFFFFFF; 
        public const UInt64 ResetSystemTime = 0xFF32FFFFFFFFFFFF;
        public const UInt64 SetStartPulseProgramOn = 0xFF50FFFFFFFFFFFF;
        /// <summary>
        /// Differs from SetStartPulseProgramOn only in the lowest bit.
        /// </summary>
        public const UInt64 SetStartPulseProgramTrigger = 0xFF50FFFFFFFFFFFE;
        public const UInt64 SetGradAmpMuteOn = 0xFF45000000000000;
        public const UInt64 SetGradAmpMuteOff = 0xFF45FFFFFFFFFFFF;
        public const UInt64 SetGradAmpSleepOn = 0xFF46000000000000;
        public const UInt64 SetGradAmpSleepOff = 0xFF46FFFFFFFFFFFF;
        public const UInt64 ResetDataCounter = 0xFF02FFFFFFFFFFFF;
        /// <summary>
        /// The TX2GRAD words share one prefix: DISABLE ends in zero, and GRAD0 to GRAD3 end in 0x10
        /// to 0x13, one step per index.
        /// </summary>
        public const UInt64 TX2GRAD_DISABLE = 0xFF60000000000000;
        public const UInt64 TX2GRAD_GRAD0 = 0xFF60000000000010;
        public const UInt64 TX2GRAD_GRAD1 = 0xFF60000000000011;
        public const UInt64 TX2GRAD_GRAD2 = 0xFF60000000000012;
        public const UInt64 TX2GRAD_GRAD3 = 0xFF60000000000013;
        #endregion
    }
}
