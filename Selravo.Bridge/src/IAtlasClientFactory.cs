/*
 * Creates a client bound to one server URL, branch and domain.
 */
namespace Selravo.Bridge;

public interface IAtlasClientFactory
{
    IAtlasClient Create(string serverBaseUrl, string branch, string domain);
}
