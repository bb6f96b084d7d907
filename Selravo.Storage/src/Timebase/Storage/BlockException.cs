/*
 * Builds its message with string.Format, filling the caller's template with a path and,
 * optionally, a start time or partition value.
 */
using System;

namespace Selravo.Storage
{
    [Serializable]
    public class BlockException : Exception
    {

        /// <summary>
        /// A template that references {1} here throws FormatException.
        /// </summary>
        public BlockException(string message, string path) : base(string.Format(message, path)) { }

        public BlockException(string message, string path, DateTime start) : base(string.Format(message, path, start)) { }
        public BlockException(string message, string path, ushort partitionInfo) : base(string.Format(message, path, partitionInfo)) { }
    }
}
