namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Custom
{
	/// <summary>
	/// Colour mode index of the kmMFP colour counters, numbered as the charge counters of the kmResource colour
	/// table (1 mono, 2 colour, 3 mono colour). FullColor is set by KyoceraHelpers.FixMonoColorFullColorIndex and
	/// must differ from the three others.
	/// </summary>
	public enum kmColorMode
	{
		Monochrome = 1,
		Color = 2,
		MonoColor = 3,
		FullColor = 4,
	}
}
