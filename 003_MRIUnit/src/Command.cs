namespace MRIUnit
{
	/// <summary>
	///  Command words to be sent to the MRIUnit.
	/// </summary>
	public class Command
	{
		/// <summary>
		/// Each constant is a complete 64-bit command word sent to the unit as is. The values are
		/// fixed by the hardware, so editing one changes what the unit does. Constants ending _0/_1
		/// or On/Off come in pairs, and each pair sets one line to its two states.
		/// </summary>
		public const ulong Set_GradAmpSoftmuteDisable_0	= 18419722475945328640UL;
		public const ulong Set_GradAmpSoftmuteDisable_1	= 18420003950922039295UL;
		public const ulong Reset_PPGCounter				= 18424226075572699136UL;
		public const ulong MixMode_1					= 18014679984458697231UL;
		public const ulong MixMode_0					= 18014679984458697216UL;
		public const ulong DAC_AD9783_SPI_Enable		= 18014398509481984001UL;
		public const ulong DAC_AD9783_SPI_Disable		= 18014398509481984000UL;
		public const ulong DAC_AD9783_SPI_Write			= 18014679984458694656UL;
		public const ulong Set_HFDac8555_AmpEnable_0	= 18392982353157816320UL;
		public const ulong Set_HFDac8555_AmpEnable_1	= 18393263828134526975UL;
		public const ulong SetPackageEnd				= 18393545303111237631UL;
		public const ulong ResetDDS						= 18393826778087948287UL;
		public const ulong Set_HFAdc_PGA_0				= 18394671203018080256UL;
		public const ulong Set_HFAdc_PGA_1				= 18394952677994790911UL;
		public const ulong Set_HFDac_PD1_0				= 18395797102924922880UL;
		public const ulong Set_HFDac_PD1_1				= 18396078577901633535UL;
		public const ulong Set_HFDac_PD2_0				= 18396078577901633536UL;
		public const ulong Set_HFDac_PD2_1				= 18396360052878344191UL;
		public const ulong ResetSystemTime				= 18389041703483867135UL;
		public const ulong SetStartPulseProgramOn		= 18397485952785186815UL;
		public const ulong SetGradAmpMuteOn				= 18394108253064658944UL;
		public const ulong SetGradAmpMuteOff			= 18394389728041369599UL;
		public const ulong SetGradAmpSleepOn			= 18394389728041369600UL;
		public const ulong SetGradAmpSleepOff			= 18394671203018080255UL;
		public const ulong ResetDataCounter				= 18375530904601755647UL;
		/// <summary>
		/// The TX2GRAD words differ only in their lowest bits: DISABLE ends in 0x00 and GRAD0 to
		/// GRAD3 end in 0x10 to 0x13. The low nibble therefore selects the gradient output.
		/// </summary>
		public const ulong TX2GRAD_DISABLE				= 18401708077435846656UL;
		public const ulong TX2GRAD_GRAD0				= 18401708077435846672UL;
		public const ulong TX2GRAD_GRAD1				= 18401708077435846673UL;
		public const ulong TX2GRAD_GRAD2				= 18401708077435846674UL;
		public const ulong TX2GRAD_GRAD3				= 18401708077435846675UL;
	}
}
