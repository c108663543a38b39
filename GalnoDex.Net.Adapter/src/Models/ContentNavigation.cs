/*
 * Holds navigation rules as an allow list and a deny list, each copied from the caller's sequence
 * so later changes to that sequence don't reach it. The obsolete blacklist and whitelist
 * properties point at the same list objects as denylist and allowlist, so each non-null list is
 * written under both its old and its new key. The factory methods set exactly one list. Their
 * empty overloads give an empty list, which is still written, while the other side stays null and
 * is omitted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter
{
    [ExcludeFromCodeCoverage]
    public class ContentNavigation
    {
        public ContentNavigation(IEnumerable<string>? allowlist, IEnumerable<string>? denylist)
        {
            // A null argument stays null rather than becoming an empty list, which is what keeps
            // the unused side out of the JSON.
            Allowlist = allowlist != null ? new List<string>(allowlist) : null;
            Denylist = denylist != null ? new List<string>(denylist) : null;
            // These share references and are not copies: Whitelist and Allowlist are one List, so
            // CreateAllowlist("a") writes "allowlist":["a"] and "whitelist":["a"], and adding to
            // either list shows in both.
            Whitelist = Allowlist;
            Blacklist = Denylist;
        }

        [Obsolete("This property is deprecated. Use denylist instead.")]
        [JsonPropertyName("blacklist")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Blacklist { get; private set; }

        [Obsolete("This property is deprecated. Use allowlist instead.")]
        [JsonPropertyName("whitelist")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Whitelist { get; private set; }

        [JsonPropertyName("denylist")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Denylist { get; private set; }

        [JsonPropertyName("allowlist")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Allowlist { get; private set; }

        /// <summary>
        /// Each obsolete factory method forwards the same constructor arguments as its replacement,
        /// so the output is identical.
        /// </summary>
        [Obsolete("This method is deprecated. Use CreateDenylist instead.")]
        public static ContentNavigation CreateBlacklist()
            => new ContentNavigation(null, Enumerable.Empty<string>());

        [Obsolete("This method is deprecated. Use CreateDenylist instead.")]
        public static ContentNavigation CreateBlacklist(IEnumerable<string> listItems)
            => new ContentNavigation(null, listItems);

        [Obsolete("This method is deprecated. Use CreateDenylist instead.")]
        public static ContentNavigation CreateBlacklist(params string[] listItems)
            => new ContentNavigation(null, listItems);

        [Obsolete("This method is deprecated. Use CreateAllowlist instead.")]
        public static ContentNavigation CreateWhitelist()
            => new ContentNavigation(Enumerable.Empty<string>(), null);

        [Obsolete("This method is deprecated. Use CreateAllowlist instead.")]
        public static ContentNavigation CreateWhitelist(IEnumerable<string> listItems)
            => new ContentNavigation(listItems, null);

        [Obsolete("This method is deprecated. Use CreateAllowlist instead.")]
        public static ContentNavigation CreateWhitelist(params string[] listItems)
            => new ContentNavigation(listItems, null);

        /// <summary>
        /// Enumerable.Empty yields a non-null empty list, so the denylist key is written as []
        /// instead of being dropped.
        /// </summary>
        public static ContentNavigation CreateDenylist()
            => new ContentNavigation(null, Enumerable.Empty<string>());

        public static ContentNavigation CreateDenylist(IEnumerable<string> listItems)
            => new ContentNavigation(null, listItems);

        public static ContentNavigation CreateDenylist(params string[] listItems)
            => new ContentNavigation(null, listItems);

        public static ContentNavigation CreateAllowlist()
            => new ContentNavigation(Enumerable.Empty<string>(), null);

        public static ContentNavigation CreateAllowlist(IEnumerable<string> listItems)
            => new ContentNavigation(listItems, null);

        public static ContentNavigation CreateAllowlist(params string[] listItems)
            => new ContentNavigation(listItems, null);
    }
}
