namespace Selravo.Atlas.Infrastructure.McpTools;

using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Infrastructure.Persistence.Validation;
using Selravo.Core.Domain.Abstractions;

/// <summary>
/// Renders the result of a batch of type creations for MCP, as JSON.
/// </summary>
public static class BatchToolResponse {
	/// <summary>
	/// One created type, in its caller position. A NAMED record shape rather than a
	/// ValueTuple: this serializes straight onto the wire and a tuple's synthesised
	/// <c>Item1</c>/<c>Item2</c> names are not a contract.
	/// </summary>
	public sealed record Item(int Index, string Uri, string Name);

	/// <param name="action">The action label, e.g. <c>"CreateTypes"</c>.</param>
	/// <param name="items">Items in caller order, zipped with the repository result.</param>
	public static string Success(string action, IEnumerable<Item> items) {
		// Materialised once, so that count and items come from the same enumeration and a lazy
		// source is not enumerated twice.
		var list = items.ToList();
		return System.Text.Json.JsonSerializer.Serialize(new {
			action,
			count = list.Count,
			validated = true,
			items = list.Select(i => new {
				index = i.Index,
				uri = i.Uri,
				name = i.Name
			})
		});
	}

	/// <summary>
	/// Renders a failed batch. Validation failures are grouped by the item they
	/// concern so the caller learns WHICH item to fix, not just that one of them
	/// was wrong.
	/// </summary>
	public static string Failure(Error error, int itemCount) {
		// BatchItemError means "about item N of the batch".
		if (error is BatchItemError indexed && indexed.Inner is FunctionValidationError functionFailure) {
			// This is the one error shape that carries a full validation result, so every
			// violation is reported, each pinned to the failing item's index.
			return IndexedValidationFailure(indexed.Index, functionFailure.Result, itemCount);
		}

		// Any other error is rendered as a single synthetic violation, keeping the payload shape
		// identical to the validation cases so callers parse just one format.
		var payload = new {
			action = "BatchFailed",
			committed = false,
			itemCount,
			violationsCount = 1,
			violations = new[] {
				new {
					// The item index is null when the error does not say which batch item it
					// concerns.
					item = error is BatchItemError e ? (int?)e.Index : null,
					ruleId = error.Key,
					severity = "Error",
					filePath = (string?)null,
					jsonPointer = (string?)null,
					instanceId = (string?)null,
					message = error.Message,
					suggestion = (string?)null,
					occurrences = 1
				}
			}
		};

		// The response is a plain-text "ERROR:" sentence followed by the JSON, so a caller must
		// strip the prefix before parsing.
		return $"ERROR: Batch rejected — nothing was committed. " +
			System.Text.Json.JsonSerializer.Serialize(payload);
	}

	private static string IndexedValidationFailure(int index, ValidationResult result, int itemCount) {
		// The count is the total of occurrences, not of distinct violations. For example, two
		// violations occurring 3 and 1 times give 4.
		var violations = result.Violations.Sum(v => v.Occurrences);

		var payload = new {
			action = "BatchFailed",
			committed = false,
			itemCount,
			violationsCount = violations,
			violations = result.Violations.Select(v => new {
				item = (int?)index,
				ruleId = v.RuleId,
				severity = v.Severity.ToString(),
				filePath = v.FilePath,
				jsonPointer = v.JsonPointer,
				instanceId = v.InstanceId,
				message = v.Message,
				suggestion = v.Suggestion,
				occurrences = v.Occurrences
			})
		};

		return $"ERROR: Batch rejected — nothing was committed " +
			$"({violations} validation violation(s)). " +
			System.Text.Json.JsonSerializer.Serialize(payload);
	}

	/// <summary>
	/// Renders a rejected batch. The batch was validated as one combined layer, so
	/// each violation is attributed to an item by matching its subject against the
	/// requested names.
	/// </summary>
	/// <param name="result">The validator's ruling, for the combined layer.</param>
	/// <param name="itemNames">The <c>TypeName</c> of each batch item, in order.</param>
	public static string ValidationFailure(ValidationResult result, IReadOnlyList<string> itemNames) {
		// This counts occurrences, as the indexed case does. For example, violations occurring 2
		// and 2 times report "(4 validation violation(s))".
		var violations = result.Violations.Sum(v => v.Occurrences);

		var payload = new {
			action = "BatchFailed",
			committed = false,
			itemCount = itemNames.Count,
			violationsCount = violations,
			violations = result.Violations.Select(v => new {
				item = AttributeToItem(v, itemNames),
				ruleId = v.RuleId,
				severity = v.Severity.ToString(),
				filePath = v.FilePath,
				jsonPointer = v.JsonPointer,
				instanceId = v.InstanceId,
				message = v.Message,
				suggestion = v.Suggestion,
				occurrences = v.Occurrences
			})
		};

		return $"ERROR: Batch rejected — nothing was committed " +
			$"({violations} validation violation(s)). " +
			System.Text.Json.JsonSerializer.Serialize(payload);
	}

	/// <summary>
	/// Find the batch item a violation is about, or <c>null</c> when it cannot
	/// be pinned to exactly one.
	/// </summary>
	private static int? AttributeToItem(ValidationViolation violation, IReadOnlyList<string> itemNames) {
		// Sources are tried from most to least precise: the pointer's subject first, then the
		// instance id, and the message text last.
		var subject = SubjectLocalName(violation.JsonPointer);
		if (subject is not null) {
			var matched = IndexOf(itemNames, subject);
			if (matched is not null) {
				return matched;
			}
		}

		if (violation.InstanceId is not null) {
			var matchedId = IndexOf(itemNames, violation.InstanceId);
			if (matchedId is not null) {
				return matchedId;
			}
		}

		// Names quoted in the message count only when they point at exactly one distinct item. A
		// message quoting two different batch items yields null rather than a guess.
		var mentioned = QuotedIdentifiers(violation.Message)
			.Select(token => IndexOf(itemNames, token))
			.OfType<int>().Distinct().ToList();
		return mentioned.Count == 1 ? mentioned[0] : null;
	}

	/// <summary>
	/// The local name of the entity a JSON pointer addresses: the part after the
	/// last colon of its first segment, when that segment is a URN.
	/// </summary>
	private static string? SubjectLocalName(string? jsonPointer) {
		if (jsonPointer is null) {
			return null;
		}

		// For example, "/urn:a:b:Pump/properties" gives the first segment "urn:a:b:Pump" and the
		// subject "Pump". An empty pointer or a non-URN first segment gives null.
		var first = jsonPointer.TrimStart('/').Split('/')[0];
		if (!first.StartsWith("urn:", StringComparison.Ordinal)) {
			return null;
		}

		return first[(first.LastIndexOf(':') + 1)..];
	}

	/// <summary>
	/// Each single-quoted identifier in a message, and its local name, for both
	/// fully-qualified forms and the bare name they render as.
	/// </summary>
	private static IEnumerable<string> QuotedIdentifiers(string message) {
		// Every text between a pair of single quotes is a candidate, and a URN also yields its
		// local name, so either form can match an item name.
		foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(message, "'([^']+)'")) {
			var token = m.Groups[1].Value;
			yield return token;
			if (token.StartsWith("urn:", StringComparison.Ordinal)) {
				yield return token[(token.LastIndexOf(':') + 1)..];
			}
		}
	}

	/// <summary>
	/// Matching is ordinal and case-sensitive. A name appearing at two indexes is ambiguous and
	/// returns null rather than the first index, so duplicate item names are never attributed.
	/// </summary>
	private static int? IndexOf(IReadOnlyList<string> itemNames, string candidate) {
		int? found = null;
		for (var i = 0; i < itemNames.Count; i++) {
			if (!string.Equals(itemNames[i], candidate, StringComparison.Ordinal)) {
				continue;
			}
			if (found is not null) {
				return null; // ambiguous
			}
			found = i;
		}

		return found;
	}
}
