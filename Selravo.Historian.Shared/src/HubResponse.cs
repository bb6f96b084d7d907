/*
 * Mutable pairing of a dataset and tagname with one data point.
 */
namespace Selravo.Historian.Shared;

public struct HubResponse
{
	public string Dataset { get; set; }
	public string Tagname { get; set; }
	public TVQ TVQ { get; set; }
}
