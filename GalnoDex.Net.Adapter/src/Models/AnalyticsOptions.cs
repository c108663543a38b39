/*
 * Builds analytics settings whose JSON carries a key string, three hash flags and a list of
 * disabled services. Callers pass the services they want enabled, but the JSON lists the
 * complement, which is computed on every read by XOR against All. The nested converter writes that
 * flags value as a JSON array of wire names taken from the EnumMember attributes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter
{
    [ExcludeFromCodeCoverage]
    public class AnalyticsOptions
    {
        public AnalyticsOptions(Guid key, AnalyticsHashOptions hashOptions, AnalyticsServices services)
        {
            // Format "B" renders the Guid as hyphenated hex groups wrapped in braces, and this
            // string is the only form kept and serialized.
            Key = key.ToString("B");
            HashOptions = hashOptions;
            EnabledServices = services;
        }

        [JsonPropertyName("key")]
        public string Key
        {
            get;
            private set;
        }

        /// <summary>
        /// The raw flags are not written; only the three bool properties derived from them appear
        /// in the JSON.
        /// </summary>
        [JsonIgnore]
        public AnalyticsHashOptions HashOptions { get; set; }

        [JsonIgnore]
        public AnalyticsServices EnabledServices { get; set; }

        /// <summary>
        /// XOR with All flips every defined bit, for example enabled
        /// ApplicationEvent|LaunchApplication (1|16 = 17) gives 17 ^ 127 = 110, which is the other
        /// five services; enabling All gives None.
        /// </summary>
        [JsonPropertyName("disableServices")]
        [JsonConverter(typeof(StringArrayEnumJsonConverter))]
        [DefaultValue(AnalyticsServices.None)]
        public AnalyticsServices DisabledServices => EnabledServices ^ AnalyticsServices.All;

        /// <summary>
        /// With None all three hash bools are false; with All all three are true.
        /// </summary>
        [JsonPropertyName("hashUser")]
        public bool HashUser => HashOptions.HasFlag(AnalyticsHashOptions.User);

        [JsonPropertyName("hashManifest")]
        public bool HashManifest => HashOptions.HasFlag(AnalyticsHashOptions.Manifest);

        [JsonPropertyName("hashDomain")]
        public bool HashDomain => HashOptions.HasFlag(AnalyticsHashOptions.Domain);

        [Flags]
        public enum AnalyticsHashOptions
        {
            None = 0,
            User = 1,
            Manifest = 2,
            Domain = 4,
            All = User | Manifest | Domain
        }

        [Flags]
        public enum AnalyticsServices
        {
            [EnumMember(Value = "none")]
            None = 0,
            [EnumMember(Value = "appEvent")]
            ApplicationEvent = 1,
            [EnumMember(Value = "installApp")]
            InstallApplication = 2,
            [EnumMember(Value = "installRuntime")]
            InstallRuntime = 4,
            [EnumMember(Value = "installRvm")]
            InstallRvm = 8,
            [EnumMember(Value = "launchApp")]
            LaunchApplication = 16,
            [EnumMember(Value = "uninstallApp")]
            UninstallApplication = 32,
            [EnumMember(Value = "uninstallRuntime")]
            UninstallRuntime = 64,
            /// <summary>
            /// This value is one comma-separated string, which the converter splits into separate
            /// array entries.
            /// </summary>
            [EnumMember(Value = "appEvent, installApp, installRuntime, installRvm, launchApp, " +
                               "uninstallApp, uninstallRuntime")]
            All = ApplicationEvent | InstallApplication | InstallRuntime | InstallRvm |
                                   LaunchApplication | UninstallApplication | UninstallRuntime,
        }

        /// <summary>
        /// Accepts any enum type, and CreateConverter ignores the type it is given and returns a
        /// new instance of the same inner converter.
        /// </summary>
        internal class StringArrayEnumJsonConverter : JsonConverterFactory
        {
            public override bool CanConvert(Type typeToConvert)
            {
                return typeToConvert.IsEnum;
            }

            public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options)
            {
                return new InnerStringArrayEnumJsonConverter();
            }

            public class InnerStringArrayEnumJsonConverter : JsonConverter<object>
            {
                public override object Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                {
                    return null!;
                }

                public override void Write(System.Text.Json.Utf8JsonWriter writer, object value, JsonSerializerOptions options)
                {
                    if (value == null)
                    {
                        writer.WriteNullValue();
                        return;
                    }

                    Enum enumValue = (Enum)value;
                    // "G" gives a single member name when the value has one, such as "All" or
                    // "None", and otherwise a comma-separated list of member names, such as
                    // "InstallApplication, InstallRuntime".
                    string enumString = enumValue.ToString("G");
                    writer.WriteStartArray();

                    Type enumType = enumValue.GetType();
                    string serialized = enumString;
                    // GetMember finds something only when the string is one member name, so a
                    // combined list keeps its C# names here and is mapped entry by entry in the
                    // loop below.
                    MemberInfo[] enumTypeInfo = enumType.GetMember(enumString);
                    if (enumTypeInfo.Length > 0)
                    {
                        object[] attributes = enumTypeInfo[0].GetCustomAttributes(
                            typeof(EnumMemberAttribute), false);
                        if (attributes.Length > 0)
                        {
                            // For a named value this swaps in its wire text, for example None
                            // becomes "none" and All becomes the long comma list of wire names.
                            serialized = ((EnumMemberAttribute)attributes[0]).Value!;
                        }
                    }

                    // Splitting on commas and spaces and dropping empty pieces turns "A, B" into
                    // two entries.
                    foreach (string iteratedString in serialized.Split(
                        new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Wire names such as "appEvent" match no member, because the member is
                        // ApplicationEvent, so they fall through and are written as they are. C#
                        // names such as "InstallApplication" are mapped to "installApp". For
                        // example, 110 is written as
                        // ["installApp","installRuntime","installRvm","uninstallApp","uninstallRuntime"]
                        // and None as ["none"].
                        MemberInfo[] info = enumType.GetMember(iteratedString);
                        if (info.Length > 0)
                        {
                            object[] attributes = info[0].GetCustomAttributes(
                                typeof(EnumMemberAttribute), false);
                            if (attributes.Length > 0)
                            {
                                writer.WriteStringValue(((EnumMemberAttribute)attributes[0]).Value!);
                                continue;
                            }
                        }

                        writer.WriteStringValue(iteratedString);
                    }

                    writer.WriteEndArray();
                }
            }
        }
    }
}
