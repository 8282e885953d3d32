// :flavor=cs:

internal struct Defines
{
	/// <summary>
	/// Module name kept as a compile-time constant visible only inside this assembly.
	/// </summary>
	public const string ModuleName = "SLAMI";
}
