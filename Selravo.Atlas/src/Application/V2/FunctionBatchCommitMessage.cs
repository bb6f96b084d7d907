using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// One function update in a batch: which function, and the update to it.
/// </summary>
/// <remarks>
/// `Name` is bare, as the handler's request carries it; `Update` is the existing
/// request type already used by the single update path.
/// </remarks>
/// <param name="Name">The bare name of the function being updated.</param>
/// <param name="Update">The update to apply to it.</param>
public record FunctionUpdateItem(
	string Name,
	UpdateFunctionRequest Update);

/// <summary>
/// The commit message for a change to the functions definition document.
/// One function is named by the message; more than one gives the count.
/// </summary>
internal static class FunctionBatchCommitMessage
{
	/// <summary>
	/// The message for a change that adds the functions in the list.
	/// </summary>
	public static string Add(IReadOnlyList<AddFunctionRequest> items) =>
		items.Count == 1 ? "Add function " + items[0].Name : $"Add {items.Count} functions";

	/// <summary>
	/// The message for a change that updates the functions in the list.
	/// </summary>
	/// <param name="items">The batch items; one function is named in the message, more give the count.</param>
	public static string Update(IReadOnlyList<FunctionUpdateItem> items) =>
		items.Count == 1 ? "Update function " + items[0].Name : $"Update {items.Count} functions";

	/// <summary>
	/// With one name the message names it, for example "Remove function Scale"; with three it reads
	/// "Remove 3 functions". An empty list also gives the count form, "Remove 0 functions".
	/// </summary>
	public static string Remove(IReadOnlyList<string> names) =>
		names.Count == 1 ? "Remove function " + names[0] : $"Remove {names.Count} functions";
}
