/*
 * Supplies MessagePack formatters for the request, response and WAF log types and for the
 * collection and enum types they contain. A caller asks the shared instance for a formatter of T.
 * A per-type static cache builds that formatter once, using a table that maps each Type to a
 * number and a switch on that number. For types outside the table the cache holds null, so another
 * resolver can answer. Each object formatter writes its members as a fixed-position array and
 * reads them back by position. Formatters for nested members come from options.Resolver, so that
 * resolver must be able to reach these formatters and formatters for Guid, DateTime, TimeSpan and
 * string.
 */
using MessagePack;
using System;
using System.Collections.Generic;

namespace MessagePack
{
    internal class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
    {
        /// <summary>
        /// The constructor is private, so this is the only instance; it keeps no data of its own,
        /// and all lookups go through the static caches below.
        /// </summary>
        public static readonly global::MessagePack.IFormatterResolver Instance = new GeneratedMessagePackResolver();

        private GeneratedMessagePackResolver()
        {

        }

        /// <summary>
        /// Nothing is looked up at call time. The first call for a given T runs
        /// FormatterCache&lt;T&gt;'s static constructor, and every later call for that T just reads
        /// the stored field. The result is null for types the table does not list.
        /// </summary>
        public global::MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
        {
            return FormatterCache<T>.Formatter;
        }

        /// <summary>
        /// Each closed generic type gets its own copy of this class, so the runtime runs the static
        /// constructor once per T, thread-safely, and the one formatter instance is reused for
        /// every later request of that T.
        /// </summary>
        private static class FormatterCache<T>
        {
            internal static readonly global::MessagePack.Formatters.IMessagePackFormatter<T> Formatter;

            static FormatterCache()
            {
                var f = GeneratedMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
                if (f != null)
                {
                    // The cast holds because the helper returns either null or a formatter built
                    // for exactly typeof(T).
                    Formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>)f;
                }
            }
        }

        static class GeneratedMessagePackResolverGetFormatterHelper
        {
            /// <summary>
            /// Maps each supported type to the switch case that builds its formatter. A number here
            /// and its case label in GetFormatter must agree, or a type receives another type's
            /// formatter and the cast in FormatterCache throws InvalidCastException.
            /// </summary>
            static readonly global::System.Collections.Generic.Dictionary<global::System.Type, int> lookup;

            static GeneratedMessagePackResolverGetFormatterHelper()
            {
                // A capacity of 7 matches the seven entries, so filling the dictionary does not
                // resize it.
                lookup = new global::System.Collections.Generic.Dictionary<global::System.Type, int>(7)
                {
                    {typeof(global::System.Collections.Generic.Dictionary<string, string>), 0 },
                    {typeof(global::System.Collections.Generic.List<global::SNIAndYarp.WAF.Logging.WafRuleMatchLog>), 1 },
                    {typeof(global::System.Net.HttpStatusCode), 2 },
                    {typeof(global::WebRequestLog), 3 },
                    {typeof(global::WebResponseLog), 4 },
                    {typeof(global::SNIAndYarp.WAF.Logging.WafEventLog), 5 },
                    {typeof(global::SNIAndYarp.WAF.Logging.WafRuleMatchLog), 6 },
                };
            }

            /// <summary>
            /// Builds a new formatter on each call; FormatterCache stores the result, so each
            /// type's formatter is created once. Example: typeof(WebResponseLog) finds 4 and yields
            /// WebResponseLogFormatter, while typeof(int) misses and yields null.
            /// </summary>
            internal static object GetFormatter(global::System.Type t)
            {
                int key;
                // TryGetValue turns a miss into null instead of an exception, so any other enum,
                // collection or class type falls through to null.
                if (!lookup.TryGetValue(t, out key)) return null;

                switch (key)
                {
                    // The two collection types reuse the library's generic formatters. Their
                    // elements are formatted through options.Resolver, which reaches case 6 for
                    // WafRuleMatchLog when this resolver is part of it.
                    case 0: return new global::MessagePack.Formatters.DictionaryFormatter<string, string>();
                    case 1: return new global::MessagePack.Formatters.ListFormatter<global::SNIAndYarp.WAF.Logging.WafRuleMatchLog>();
                    case 2: return new GeneratedMessagePackResolver.System.Net.HttpStatusCodeFormatter();
                    case 3: return new GeneratedMessagePackResolver.WebRequestLogFormatter();
                    case 4: return new GeneratedMessagePackResolver.WebResponseLogFormatter();
                    case 5: return new GeneratedMessagePackResolver.SNIAndYarp.WAF.Logging.WafEventLogFormatter();
                    case 6: return new GeneratedMessagePackResolver.SNIAndYarp.WAF.Logging.WafRuleMatchLogFormatter();
                    // A stored number without a case would also produce null here.
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Encodes WebRequestLog as a 15-element array whose positions are the Key numbers on its
        /// properties. Serialize and the switch in Deserialize must list members in the same order,
        /// since nothing but position identifies a member on the wire.
        /// </summary>
        internal sealed class WebRequestLogFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WebRequestLog>
        {

            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WebRequestLog value, global::MessagePack.MessagePackSerializerOptions options)
            {
                // A null object becomes a single nil. Deserialize turns that back into null before
                // reading any array header.
                if (value == null)
                {
                    writer.WriteNil();
                    return;
                }

                // Formatters come from options.Resolver rather than from this class directly. The
                // resolver in the options therefore decides how Guid, DateTime, string, the header
                // dictionary and the nested response are encoded.
                var formatterResolver = options.Resolver;
                // The announced count must equal the number of values written below; writing fewer
                // or more than announced shifts every value that follows in the stream.
                writer.WriteArrayHeader(15);
                formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.Id, options);
                formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.UserRelayGuidId, options);
                formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Serialize(ref writer, value.RequestDate, options);
                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RequestIp, options);
                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ClientIp, options);
                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Destination, options);
                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.TokenName, options);
                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProtocolType, options);
                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Path, options);
                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Host, options);
                formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, string>>().Serialize(ref writer, value.Headers, options);
                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Body, options);
                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Method, options);
                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.QueryString, options);
                // The nested response is written inline as its own array, or as nil when absent,
                // so one request record carries its response in the same payload.
                formatterResolver.GetFormatterWithVerify<global::WebResponseLog>().Serialize(ref writer, value.WebResponseLog, options);
            }

            public global::WebRequestLog Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
            {
                // A nil where the array should start means the object was null when written.
                if (reader.TryReadNil())
                {
                    return null;
                }

                // DepthStep raises the reader's depth and throws once it passes the limit in
                // options.Security, which bounds recursion through the nested response. The
                // Depth-- at the end undoes it on the successful path.
                options.Security.DepthStep(ref reader);
                var formatterResolver = options.Resolver;
                // The loop runs on the stored length, not on the 15 this type writes. Arrays
                // written with fewer or more members both read without error.
                var length = reader.ReadArrayHeader();
                // Members missing from a short array keep what construction gave them. For a
                // 3-element array only Id, UserRelayGuidId and RequestDate are set; Headers stays
                // the empty dictionary from its initializer, and WebResponseLog stays null.
                var ____result = new global::WebRequestLog();

                for (int i = 0; i < length; i++)
                {
                    switch (i)
                    {
                        case 0:
                            ____result.Id = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                            break;
                        case 1:
                            ____result.UserRelayGuidId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                            break;
                        case 2:
                            ____result.RequestDate = formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Deserialize(ref reader, options);
                            break;
                        case 3:
                            ____result.RequestIp = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                            break;
                        case 4:
                            ____result.ClientIp = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                            break;
                        case 5:
                            ____result.Destination = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                            break;
                        case 6:
                            ____result.TokenName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                            break;
                        case 7:
                            ____result.ProtocolType = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                            break;
                        case 8:
                            ____result.Path = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                            break;
                        case 9:
                            ____result.Host = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                            break;
                        case 10:
                            ____result.Headers = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, string>>().Deserialize(ref reader, options);
                            break;
                        case 11:
                            ____result.Body = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                            break;
                        case 12:
                            ____result.Method = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                            break;
                        case 13:
                            ____result.QueryString = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                            break;
                        case 14:
                            // When this resolver serves WebResponseLog, this recurses into
                            // WebResponseLogFormatter.Deserialize, which steps the depth once
                            // more.
                            ____result.WebResponseLog = formatterResolver.GetFormatterWithVerify<global::WebResponseLog>().Deserialize(ref reader, options);
                            break;
                        default:
                            // Positions past 14 have no member here and are skipped whole,
                            // including any arrays or maps nested inside them. For a 17-element
                            // array, elements 15 and 16 are discarded.
                            reader.Skip();
                            break;
                    }
                }

                // Undoes the DepthStep above, so sibling objects read afterwards start from the
                // same depth.
                reader.Depth--;
                return ____result;
            }
        }

        /// <summary>
        /// Same positional scheme for WebResponseLog: six elements at positions 0 to 5, with nil
        /// for a null object.
        /// </summary>
        internal sealed class WebResponseLogFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WebResponseLog>
        {

            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WebResponseLog value, global::MessagePack.MessagePackSerializerOptions options)
            {
                if (value == null)
                {
                    writer.WriteNil();
                    return;
                }

                var formatterResolver = options.Resolver;
                // Reordering these six calls without changing the Deserialize switch swaps members
                // on read; for example, Id and WebRequestLogId would exchange values.
                writer.WriteArrayHeader(6);
                formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.Id, options);
                formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.WebRequestLogId, options);
                // StatusCode is resolved through options.Resolver. With this resolver in the
                // chain, that reaches the integer formatter under System.Net below, so NotFound is
                // written as the integer 404.
                formatterResolver.GetFormatterWithVerify<global::System.Net.HttpStatusCode>().Serialize(ref writer, value.StatusCode, options);
                formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, string>>().Serialize(ref writer, value.Headers, options);
                formatterResolver.GetFormatterWithVerify<global::System.TimeSpan>().Serialize(ref writer, value.Duration, options);
                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Body, options);
            }

            public global::WebResponseLog Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
            {
                if (reader.TryReadNil())
                {
                    return null;
                }

                options.Security.DepthStep(ref reader);
                var formatterResolver = options.Resolver;
                var length = reader.ReadArrayHeader();
                // Body has no initializer on WebResponseLog, so it stays null when the array has
                // fewer than six elements, while Headers keeps its empty dictionary.
                var ____result = new global::WebResponseLog();

                for (int i = 0; i < length; i++)
                {
                    switch (i)
                    {
                        case 0:
                            ____result.Id = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                            break;
                        case 1:
                            ____result.WebRequestLogId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                            break;
                        case 2:
                            ____result.StatusCode = formatterResolver.GetFormatterWithVerify<global::System.Net.HttpStatusCode>().Deserialize(ref reader, options);
                            break;
                        case 3:
                            ____result.Headers = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, string>>().Deserialize(ref reader, options);
                            break;
                        case 4:
                            ____result.Duration = formatterResolver.GetFormatterWithVerify<global::System.TimeSpan>().Deserialize(ref reader, options);
                            break;
                        case 5:
                            ____result.Body = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }

                // Balances the DepthStep taken after the nil check.
                reader.Depth--;
                return ____result;
            }
        }

        /// <summary>
        /// Nested classes named after the SNIAndYarp.WAF.Logging namespace hold the formatters for
        /// the WAF log types. GetFormatter reaches them through this nested path.
        /// </summary>
        internal class SNIAndYarp
        {

            internal class WAF
            {

                internal class Logging
                {

                    /// <summary>
                    /// Encodes a WAF event as a 17-element array. The numeric and boolean members
                    /// are written directly with writer.Write instead of through a resolved
                    /// formatter.
                    /// </summary>
                    internal sealed class WafEventLogFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SNIAndYarp.WAF.Logging.WafEventLog>
                    {

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SNIAndYarp.WAF.Logging.WafEventLog value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // When a member is added, the header count, the order of writes and
                            // the Deserialize cases must all change together.
                            writer.WriteArrayHeader(17);
                            formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Serialize(ref writer, value.Timestamp, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RemoteIp, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Host, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Method, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Url, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.UserAgent, options);
                            // writer.Write picks the smallest MessagePack integer encoding that
                            // fits the value; for example, an ActionCode of 1 takes one byte.
                            // ReadInt32 accepts any of those encodings when reading back.
                            writer.Write(value.ActionCode);
                            writer.Write(value.TotalScore);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.BlockReason, options);
                            // StatusCode is written here as a plain number, unlike
                            // WebResponseLog's HttpStatusCode, which goes through a formatter.
                            writer.Write(value.StatusCode);
                            writer.Write(value.ProcessingTimeMs);
                            // Matches is nested as an array of seven-element arrays, one per
                            // match, or as nil when the list is null.
                            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::SNIAndYarp.WAF.Logging.WafRuleMatchLog>>().Serialize(ref writer, value.Matches, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.UserRelayGuidId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Path, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.QueryString, options);
                            writer.Write(value.HasChallengeToken);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Country, options);
                        }

                        public global::SNIAndYarp.WAF.Logging.WafEventLog Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            var ____result = new global::SNIAndYarp.WAF.Logging.WafEventLog();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.Timestamp = formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.RemoteIp = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.Host = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        ____result.Method = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        ____result.Url = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        ____result.UserAgent = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        // ReadInt32 throws when the element is not an integer or
                                        // does not fit in Int32, so a nil at position 6, 7 or 9
                                        // fails instead of giving 0.
                                        ____result.ActionCode = reader.ReadInt32();
                                        break;
                                    case 7:
                                        ____result.TotalScore = reader.ReadInt32();
                                        break;
                                    case 8:
                                        ____result.BlockReason = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 9:
                                        ____result.StatusCode = reader.ReadInt32();
                                        break;
                                    case 10:
                                        ____result.ProcessingTimeMs = reader.ReadDouble();
                                        break;
                                    case 11:
                                        ____result.Matches = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::SNIAndYarp.WAF.Logging.WafRuleMatchLog>>().Deserialize(ref reader, options);
                                        break;
                                    case 12:
                                        ____result.UserRelayGuidId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 13:
                                        ____result.Path = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 14:
                                        ____result.QueryString = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 15:
                                        // ReadBoolean needs a true or false marker at position 15;
                                        // a nil there throws instead of giving false.
                                        ____result.HasChallengeToken = reader.ReadBoolean();
                                        break;
                                    case 16:
                                        ____result.Country = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Restores the depth raised by DepthStep before this object returns to
                            // its caller, such as a list formatter reading several events.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Encodes one rule match as a seven-element array. Only Score is an integer
                    /// and is written directly; the other members are strings that may be nil.
                    /// </summary>
                    internal sealed class WafRuleMatchLogFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SNIAndYarp.WAF.Logging.WafRuleMatchLog>
                    {

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SNIAndYarp.WAF.Logging.WafRuleMatchLog value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            writer.WriteArrayHeader(7);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RuleId, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RuleName, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Category, options);
                            writer.Write(value.Score);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Description, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.MatchedField, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.MatchedValue, options);
                        }

                        public global::SNIAndYarp.WAF.Logging.WafRuleMatchLog Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }
                            // Each match in a WafEventLog's list adds one more level below the
                            // event, so deep nesting counts against the same depth limit.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            var length = reader.ReadArrayHeader();
                            var ____result = new global::SNIAndYarp.WAF.Logging.WafRuleMatchLog();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.RuleId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.RuleName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        ____result.Category = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        // Score reads like the integers in WafEventLog: a
                                        // non-integer or out-of-range element throws.
                                        ____result.Score = reader.ReadInt32();
                                        break;
                                    case 4:
                                        ____result.Description = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        ____result.MatchedField = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        ____result.MatchedValue = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            reader.Depth--;
                            return ____result;
                        }
                    }

                }

            }

        }

        /// <summary>
        /// Inside GeneratedMessagePackResolver the name System resolves to this nested class before
        /// the System namespace. That is why every framework type in this file is written with the
        /// global:: prefix; without it, names such as System.Type would not resolve.
        /// </summary>
        internal class System
        {

            internal class Net
            {

                /// <summary>
                /// HttpStatusCode is a value type, so there is no nil case. Serialize writes the
                /// enum's underlying number, and Deserialize casts any integer back without
                /// checking that it names a defined status. 404 round-trips as NotFound, and 999
                /// comes back as an unnamed HttpStatusCode value.
                /// </summary>
                internal sealed class HttpStatusCodeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::System.Net.HttpStatusCode>
                {

                    public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::System.Net.HttpStatusCode value, global::MessagePack.MessagePackSerializerOptions options)
                    {
                        writer.Write((int)value);
                    }

                    public global::System.Net.HttpStatusCode Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                    {
                        return (global::System.Net.HttpStatusCode)reader.ReadInt32();
                    }
                }

            }

        }

    }

}
