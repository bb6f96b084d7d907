using Selravo.Storage.Domain;

namespace Selravo.Storage
{
    /// <summary>
    /// A dataset of tags holding timestamped quality values, with purge and late-data settings.
    /// </summary>
    public interface IDataset
    {
        string Name { get; }
        string Path { get; }                            // file path to dataset folder

        ushort PurgeAge { get; }                        // in days
        ushort PurgeSize { get; }                       // in MB

        uint LateDataTolerance { get; }                 // in secs
        ushort LateDataAge { get; }                     // in days

        Dataset.DatasetState State { get; }             // current dataset state
        int Count { get; }                              // number of tags in dataset

        double? Size { get; }                           // of dataset block data in bytes
        double Age { get; }                             // in days

        AddTVQsResult AddTVQs(string tag, List<TVQ> tvqs);
        void Dispose();
        TagInfo GetTagInfo(string tag);
        List<TagInfo> GetTags(TagType? type);
        List<TagInfo> GetTags(string contains, TagType? type);
        TVQ GetTVQ(string tag);
        Task<TVQ> GetTVQAsync(string tag, DateTime timestamp);
        Task<List<TVQ>> GetTVQsAsync(string tag, DateTime start, DateTime end);
        /// <summary>
        /// Setter values use the units of the matching properties: ages in days, size in MB,
        /// tolerance in seconds.
        /// </summary>
        Task SetPurgeAgeAsync(ushort value);
        Task SetPurgeSizeAsync(ushort value);
        Task SetLateDataToleranceAsync(uint value);
        Task SetLateDataAgeAsync(ushort value);
    }
}
