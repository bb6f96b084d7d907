/*
 * Holds compile-time settings for the storage layer in nested static classes. These cover the
 * hourly file-name format, the file extensions for each kind of file, timer intervals in
 * milliseconds and the dotted names of system tags. Each persisted file kind has an Extension and
 * a Temporary value, and the Temporary value always ends in ".temp". Callers reach a value through
 * its full nested path, such as Constants.Block.File.Extension.
 */
namespace Selravo.Storage;

internal static class Constants
{
    internal static class Block
    {
        internal static class File
        {
            /// <summary>
            /// This custom DateTime format drops minutes and seconds, so any time within the same
            /// hour formats to the same text. For example, 14:05 and 14:59 on one day both give
            /// that date followed by "14".
            /// </summary>
            internal const string Format = "yyyy-MM-dd HH";
            internal const string Extension = ".data";
            /// <summary>
            /// Temporary is Extension with ".temp" appended, and every Temporary in this class
            /// follows that pattern.
            /// </summary>
            internal const string Temporary = ".data.temp";
        }

        internal static class Last
        {
            internal const string Extension = ".last";
            internal const string Temporary = ".last.temp";
        }

        internal static class Late
        {
            internal const string Extension = ".late";
            internal const string Temporary = ".late.temp";
        }

        internal static class Write
        {
            /// <summary>
            /// These fields are ushort, so they can hold at most 65535 ms, about 65 seconds; a
            /// longer interval needs a wider type.
            /// </summary>
            internal const ushort Partition = 20000;    // 20 secs
            internal const ushort Timer = 30000;        // 30 secs
        }
    }

    internal static class Dataset
    {
        internal static class Config
        {
            internal const string Filename = "dataset";
            internal const string Extension = ".config";
            internal const string Temporary = ".config.temp";
        }

        internal static class Data
        {
            internal const string Folder = "data";
        }

        internal static class Diagnostic
        {
            /// <summary>
            /// Read in the same millisecond unit as its siblings, this is 0.9 seconds. The field is
            /// uint, so unlike Block.Write it is not limited to about 65 seconds.
            /// </summary>
            internal const uint TimerFast = 900;
            internal const uint TimerMedium = 60000;        // 60 secs
        }

        internal static class Maintenance
        {
            /// <summary>
            /// 3600000 is 60 × 60 × 1000 ms.
            /// </summary>
            internal const uint Timer = 3600000;            // 1 hour
        }

        internal static class State
        {
            internal const uint Timer = 1000;
            /// <summary>
            /// This has the same Filename as Dataset.Config, so only the extension tells
            /// "dataset.state" apart from "dataset.config". The Tag classes below share "tag" in
            /// the same way.
            /// </summary>
            internal const string Filename = "dataset";
            internal const string Extension = ".state";
            internal const string Temporary = ".state.temp";
        }

        internal static class System
        {
            internal static class Tag
            {
                internal static class Dataset
                {
                    /// <summary>
                    /// These are dotted tag names, not file names, and each name differs from the
                    /// others.
                    /// </summary>
                    internal const string Size = "Dataset.Size";
                    internal const string Space = "System.Space.Available";
                    internal const string Tags = "Dataset.Tags";
                    internal const string Reads = "Dataset.Reads";
                    internal const string Writes = "Dataset.Writes";
                    internal const string LateWrites = "Dataset.Writes.Late";
                    internal const string State = "Dataset.State";
                    internal const string Blocks = "Dataset.Blocks";                    // number of data blocks
                    internal const string BlocksActive = "Dataset.Blocks.Active";       // number of data blocks in use
                    internal const string ObjectBlocks = "Dataset.ObjectBlocks";                    // number of object blocks
                    internal const string ObjectBlocksActive = "Dataset.ObjectBlocks.Active";       // number of object blocks in use
                }

                internal static class Diagnostic
                {
                    internal const string DatasetDataFailure = "Dataset.Data.Failure";
                    internal const string TagInfoFailure = "Tag.Info.Failure";
                    internal const string TagDataFailure = "Tag.Data.Failure";
                    internal const string MaintenanceFailure = "Maintenance.Failure";
                    internal const string DiagnosticFFailure = "Diagnostic.Fast.Failure";
                    internal const string DiagnosticMFailure = "Diagnostic.Medium.Failure";
                }

                internal static class Process
                {
                    internal const string Memory = "Process.Memory";
                    internal const string CPU = "Process.CPU";
                }

                internal static class Time
                {
                    internal const string Second = "Time.Second";
                    internal const string Minute = "Time.Minute";
                    internal const string Hour = "Time.Hour";
                }
            }
        }
    }

    internal static class ObjectBlock
    {
        internal static class File
        {
            internal const string Format = "yyyy-MM-dd HH";
            /// <summary>
            /// ".0000" is part of the fixed extension text; Temporary appends ".temp" to the whole
            /// of it.
            /// </summary>
            internal const string Extension = ".0000.object";
            internal const string Temporary = ".0000.object.temp";
        }

        internal static class Write
        {
            /// <summary>
            /// This is ushort like Block.Write, so the same 65535 ms ceiling applies.
            /// </summary>
            internal const ushort Timer = 30000;       // 30 secs
        }
    }

    internal static class Tag
    {
        internal static class Config
        {
            /// <summary>
            /// All three Tag timers are 1000 ms and stored as uint.
            /// </summary>
            internal const uint Timer = 1000;
            internal const string Filename = "tag";
            internal const string Extension = ".config";
            internal const string Temporary = ".config.temp";
        }

        internal static class Last
        {
            internal const uint Timer = 1000;
            internal const string Filename = "tag";
            internal const string Extension = ".last";
            internal const string Temporary = ".last.temp";
        }

        internal static class State
        {
            internal const uint Timer = 1000;
            internal const string Filename = "tag";
            internal const string Extension = ".state";
            internal const string Temporary = ".state.temp";
        }
    }
}
