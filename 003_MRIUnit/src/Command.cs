/*
 * Holds the fixed 64-bit command words sent to the MRIUnit. Most words start with 0xFF or 0xFA,
 * followed by a selector byte, and the lower bits carry a value or fill pattern.
 */
namespace MRIUnit
{
	/// <summary>
	///  Command words to be sent to the MRIUnit.
	/// </summary>
	public class Command
	{
		/// <summary>
		/// Each _0/_1 pair shares its top 16 bits; the low 48 bits are all zeros for _0 and all
		/// ones for _1.
		/// </summary>
		public const ulong Set_GradAmpSoftmuteDisable_0	= 0xFFA0000000000000;
		public const ulong Set_GradAmpSoftmuteDisable_1	= 0xFFA0FFFFFFFFFFFF;
		public const ulong Reset_PPGCounter				= 0xFFB0000000000000;
		/// <summary>
		/// Both MixMode words are DAC_AD9783_SPI_Write with a value ORed into the low bits: 0xA0F
		/// for MixMode_1 and 0xA00 for MixMode_0.
		/// </summary>
		public const ulong MixMode_1					= 0xFA01000000000A0F;
		public const ulong MixMode_0					= 0xFA01000000000A00;
		public const ulong DAC_AD9783_SPI_Enable		= 0xFA00000000000001;
		public const ulong DAC_AD9783_SPI_Disable		= 0xFA00000000000000;
		public const ulong DAC_AD9783_SPI_Write			= 0xFA01000000000000;
		public const ulong Set_HFDac8555_AmpEnable_0	= 0xFF41000000000000;
		public const ulong Set_HFDac8555_AmpEnable_1	= 0xFF41FFFFFFFFFFFF;
		/// <summary>
		/// These single-action words have all ones in the low 48 bits and no all-zero counterpart.
		/// </summary>
		public const ulong SetPackageEnd				= 0xFF42FFFFFFFFFFFF;
		public const ulong ResetDDS						= 0xFF43FFFFFFFFFFFF;
		public const ulong Set_HFAdc_PGA_0				= 0xFF47000000000000;
		public const ulong Set_HFAdc_PGA_1				= 0xFF47FFFFFFFFFFFF;
		public const ulong Set_HFDac_PD1_0				= 0xFF4B000000000000;
		public const ulong Set_HFDac_PD1_1				= 0xFF4BFFFFFFFFFFFF;
		public const ulong Set_HFDac_PD2_0				= 0xFF4C000000000000;
		public const ulong Set_HFDac_PD2_1				= 0xFF4CFFFFFFFFFFFF;
		public const ulong ResetSystemTime				= 0xFF32FFFFFFFFFFFF;
		public const ulong SetStartPulseProgramOn		= 0xFF50FFFFFFFFFFFF;
		public const ulong SetGradAmpMuteOn				= 0xFF45000000000000;
		public const ulong SetGradAmpMuteOff			= 0xFF45FFFFFFFFFFFF;
		public const ulong SetGradAmpSleepOn			= 0xFF46000000000000;
		public const ulong SetGradAmpSleepOff			= 0xFF46FFFFFFFFFFFF;
		public const ulong ResetDataCounter				= 0xFF02FFFFFFFFFFFF;
		/// <summary>
		/// The TX2GRAD words share the 0xFF60 prefix. DISABLE has a zero low byte, while GRAD0 to
		/// GRAD3 carry 0x10 to 0x13 there.
		/// </summary>
		public const ulong TX2GRAD_DISABLE				= 0xFF60000000000000;
		public const ulong TX2GRAD_GRAD0				= 0xFF60000000000010;
		public const ulong TX2GRAD_GRAD1				= 0xFF60000000000011;
		public const ulong TX2GRAD_GRAD2				= 0xFF60000000000012;
		public const ulong TX2GRAD_GRAD3				= 0xFF60000000000013;
	}
}
