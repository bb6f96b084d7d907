/*
 * Identifies a tag by dataset and tagname; keys are equal only when both strings match.
 */
namespace Selravo.Connect.Selravo.Historian;
internal readonly record struct TagKey(string Dataset, string Tagname);
