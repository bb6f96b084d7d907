/*
 * Provides MessagePack formatters for BaseTVQ and TVQ through one shared resolver. GetFormatter<T>
 * reads a per-type cache whose static constructor asks a helper to map the Type to an integer key
 * and build the matching formatter; any other type yields null. Each formatter writes a sample as
 * a three-element array (timestamp, value, quality) and reads it back by position, rebuilding the
 * struct through its constructor. The DateTime, double? and object formatters come from
 * options.Resolver, not from this class, so the options must carry a resolver that supplies them.
 */
#pragma warning disable 147
#pragma warning disable 162
#pragma warning disable 219
#pragma warning disable 414
#pragma warning disable 168
#pragma warning disable SA1129
#pragma warning disable SA1309
#pragma warning disable SA1312
#pragma warning disable SA1403
#pragma warning disable SA1649

namespace MessagePack
{
    using global::System;
    using global::System.Buffers;
    using global::MessagePack;


    /// <summary>
    /// The resolver includes optimized/generated formatters and extension formatters.
    /// </summary>
    internal class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
    {
        /// <summary>
        /// Single shared instance; the private constructor below keeps callers from creating
        /// others.
        /// </summary>
        public readonly static global::MessagePack.IFormatterResolver Instance = new GeneratedMessagePackResolver();

        private GeneratedMessagePackResolver()
        {
        }

        /// <summary>
        /// Returns null for types this resolver does not know, so a composite resolver can move on
        /// to its next resolver.
        /// </summary>
        public global::MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
        {
            // The first use of FormatterCache<T> for a given T runs its static constructor once;
            // after that each call is only a static field read.
            return FormatterCache<T>.Formatter;
        }

        /// <summary>
        /// Being generic, this class gets a separate Formatter field and a separate one-time static
        /// constructor for each T.
        /// </summary>
        private static class FormatterCache<T>
        {
            internal static readonly global::MessagePack.Formatters.IMessagePackFormatter<T> Formatter;

            /// <summary>
            /// Runs once per T; types without a generated formatter leave Formatter null, which
            /// tells the caller to try another resolver.
            /// </summary>
            static FormatterCache()
            {
                // Lookup is by exact Type, so typeof(BaseTVQ?) or a derived type finds no entry
                // and gets null.
                var f = GeneratedMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
                if (f != null)
                {
                    // The cast matches because the key for typeof(T) selects the formatter whose
                    // type argument is T.
                    Formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>)f;
                }
            }
        }

        private static class GeneratedMessagePackResolverGetFormatterHelper
        {
            /// <summary>
            /// Filled once in the static constructor and only read afterwards.
            /// </summary>
            private static readonly global::System.Collections.Generic.Dictionary<global::System.Type, int> lookup;

            static GeneratedMessagePackResolverGetFormatterHelper()
            {
                // The integer keys select the switch cases in GetFormatter, so adding a type means
                // adding both an entry here and a case there.
                lookup = new global::System.Collections.Generic.Dictionary<global::System.Type, int>(2)
                {
                    { typeof(global::Selravo.Storage.Domain.BaseTVQ), 0 },
                    { typeof(global::Selravo.Storage.Domain.TVQ), 1 },
                };
            }

            internal static object GetFormatter(global::System.Type t)
            {
                int key;
                // Unknown types return null here rather than throwing, which leaves Formatter null
                // in the cache.
                if (!lookup.TryGetValue(t, out key))
                {
                    return null;
                }

                switch (key)
                {
                    // A new instance per call, but FormatterCache calls this at most once per T.
                    case 0: return new MessagePack.GeneratedMessagePackResolver.Selravo.Storage.Domain.BaseTVQFormatter();
                    case 1: return new MessagePack.GeneratedMessagePackResolver.Selravo.Storage.Domain.TVQFormatter();
                    // None of the current keys reach this branch.
                    default: return null;
                }
            }
        }

        /// <summary>
        /// These nested classes repeat the path of the domain namespace, so the names used in the
        /// switch above resolve to the formatters below.
        /// </summary>
        internal class Selravo
        {
            internal class Storage
            {
                internal class Domain
                {
                    /// <summary>
                    /// Writes a three-element array in key order: timestamp, nullable value,
                    /// quality byte. Index order must match the Key attributes on BaseTVQ.
                    /// </summary>
                    internal sealed class BaseTVQFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Selravo.Storage.Domain.BaseTVQ>
                    {

                        public void Serialize(ref MessagePackWriter writer, global::Selravo.Storage.Domain.BaseTVQ value, MessagePackSerializerOptions options)
                        {
                            // Nested formatters come from the caller's resolver, so the DateTime
                            // and nullable encodings follow the options rather than this class.
                            var formatterResolver = options.Resolver;
                            writer.WriteArrayHeader(3);
                            formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Serialize(ref writer, value.@Timestamp, options);
                            // A null Value is written as a nil token by the nullable formatter.
                            formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Serialize(ref writer, value.@Value, options);
                            // The quality byte is written directly as a MessagePack integer, with
                            // no formatter lookup.
                            writer.Write(value.@Quality);
                        }

                        public global::Selravo.Storage.Domain.BaseTVQ Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                        {
                            // A nil token cannot become a struct, so it is rejected rather than
                            // returning a default sample.
                            if (reader.TryReadNil())
                            {
                                throw new global::System.InvalidOperationException("typecode is null, struct not supported");
                            }

                            // Raises the reader's depth and throws once the depth limit in
                            // options.Security is exceeded.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // Missing trailing elements keep their defaults, and extra elements
                            // past index 2 are skipped, so shorter or longer arrays still read.
                            var length = reader.ReadArrayHeader();
                            // These defaults are what the constructor receives for elements the
                            // array lacks; for example a two-element array gives quality 0, which
                            // decodes as Bad.
                            var __Timestamp__ = default(global::System.DateTime);
                            var __Value__ = default(global::System.Nullable<double>);
                            var __Quality__ = default(byte);

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        __Timestamp__ = formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        __Value__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<double>>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        // The stored integer has to fit in a byte; 300, for
                                        // example, cannot be read here.
                                        __Quality__ = reader.ReadByte();
                                        break;
                                    default:
                                        // Extra elements are read past and dropped, keeping the
                                        // reader on the next token.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Goes through the constructor, so a read timestamp is again
                            // normalized to UTC and whole microseconds, and a read double.MinValue
                            // becomes null.
                            var ____result = new global::Selravo.Storage.Domain.BaseTVQ(__Timestamp__, __Value__, __Quality__);
                            // Balances the DepthStep above; leaving it out would make nested reads
                            // exhaust the depth limit early.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Uses the same three-position layout as BaseTVQFormatter, except that the
                    /// value goes through the object formatter.
                    /// </summary>
                    internal sealed class TVQFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Selravo.Storage.Domain.TVQ>
                    {

                        public void Serialize(ref MessagePackWriter writer, global::Selravo.Storage.Domain.TVQ value, MessagePackSerializerOptions options)
                        {
                            var formatterResolver = options.Resolver;
                            writer.WriteArrayHeader(3);
                            formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Serialize(ref writer, value.@Timestamp, options);
                            // The value is written through the object formatter, so its runtime
                            // type decides the encoding and a read may return a different numeric
                            // type than was written.
                            formatterResolver.GetFormatterWithVerify<object>().Serialize(ref writer, value.@Value, options);
                            writer.Write(value.@Quality);
                        }

                        public global::Selravo.Storage.Domain.TVQ Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                        {
                            // As with BaseTVQ, a nil token cannot become the struct and is
                            // rejected.
                            if (reader.TryReadNil())
                            {
                                throw new global::System.InvalidOperationException("typecode is null, struct not supported");
                            }

                            // Paired with the Depth decrement at the end, as in BaseTVQFormatter.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // Shorter or longer arrays are read the same way as for BaseTVQ:
                            // missing elements keep their defaults and extras are skipped.
                            var length = reader.ReadArrayHeader();
                            var __Timestamp__ = default(global::System.DateTime);
                            var __Value__ = default(object);
                            var __Quality__ = default(byte);

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        __Timestamp__ = formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        // Returns whatever CLR type the object formatter picks for
                                        // the token, which can differ from the type that was
                                        // written.
                                        __Value__ = formatterResolver.GetFormatterWithVerify<object>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        __Quality__ = reader.ReadByte();
                                        break;
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            // The constructor normalizes the timestamp again; unlike BaseTVQ, the
                            // value is kept exactly as it was read.
                            var ____result = new global::Selravo.Storage.Domain.TVQ(__Timestamp__, __Value__, __Quality__);
                            reader.Depth--;
                            return ____result;
                        }
                    }
                }
            }
        }
    }
}

#pragma warning restore 168
#pragma warning restore 219
#pragma warning restore 414
#pragma warning restore 147
#pragma warning restore 162
#pragma warning restore SA1129
#pragma warning restore SA1309
#pragma warning restore SA1312
#pragma warning restore SA1403
#pragma warning restore SA1649
