// Build constants shared by this assembly (e.g. the core TFM).
internal static class BuildInfo
{
	/// <summary>
	/// Matches the net10.0 segment hard-coded in the module's DevPath.
	/// </summary>
	internal const string Tfm = "net10.0";
}
