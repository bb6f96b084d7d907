/*
 * Event data that hands a tagname and a batch of points to subscribers, optionally flagged as
 * historical.
 */
namespace Selravo.Historian.Shared;

public class DataBufferedEventArgs (string tagname, List<TVQ> tvqs) : EventArgs
{
	public DataBufferedEventArgs (string tagname, List<TVQ> tvqs, bool isHistorical) : this (tagname, tvqs)
	{
		IsHistorical = isHistorical;
	}

	public string Tagname { get; } = tagname;
	/// <summary>
	/// Holds the list passed in, not a copy.
	/// </summary>
	public List<TVQ> TVQs { get; } = tvqs;
	public bool IsHistorical { get; init; } = false;
}
