/*
 * Checks QueryFilter over Item, whose attributes expose Name and the Tags dictionary to queries.
 * It covers an IN list on one dictionary key and the HasMore flag of a page.
 */
using Selravo.Core.Query.Attributes;
using Selravo.Core.Query.Execution;

namespace Selravo.Core.Tests;

public sealed class QueryFilterTests
{
    public sealed class Item
    {
        [QueryField("name")]
        public string Name { get; init; } = "";

        [QueryField("tags"), QueryDictionary("tags")]
        public Dictionary<string, string> Tags { get; init; } = [];
    }

    private static readonly Item[] Items =
    [
        new() { Name = "a", Tags = new() { ["host"] = "s1", ["role"] = "s3" } },
        new() { Name = "b", Tags = new() { ["host"] = "s2" } },
        new() { Name = "c", Tags = new() { ["host"] = "s3", ["role"] = "s1" } },
    ];

    [Fact]
    public void An_in_list_on_a_dictionary_key_matches_the_value_under_that_key()
    {
        // Item c is excluded: its role is s1, but its host is s3.
        Assert.Equal(["a", "b"], new QueryFilter<Item>().Apply(Items, "tags[host] IN (s1,s2)").Select(i => i.Name));
    }

    [Fact]
    public void A_page_reports_more_items_only_when_some_remain_after_the_skipped_and_returned_ones()
    {
        var filter = new QueryFilter<Item>();
        // Skip 1, Limit 1 returns b and leaves c, so HasMore is true; Skip 2, Limit 2 returns only
        // c and leaves nothing.
        Assert.True(filter.Filter(Items, null, new QueryFilterOptions { Skip = 1, Limit = 1, CountTotal = true }).HasMore);
        Assert.False(filter.Filter(Items, null, new QueryFilterOptions { Skip = 2, Limit = 2, CountTotal = true }).HasMore);
    }
}
