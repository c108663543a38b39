using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter
{
    /// <summary>
    /// Schema class | used to determine the handling of crash errors.
    /// </summary>
    /// <example>
    /// To configure error reporting, copy the following line into your manifest:
    /// <code>
    ///  "supportInformation": {
    ///    "company": "Example Company",
    ///    "product": "Hello World",
    ///    "enableErrorReporting" : true // optional, default: true
    ///    "forwardErrorReports" : false // optional, default: false
    ///  }
    /// </code>
    /// </example>
    [ExcludeFromCodeCoverage]
    public class SupportInformation
    {
        /// <summary>
        /// Both bool flags start false when the instance is built through this constructor. Set
        /// them explicitly if reporting is wanted.
        /// </summary>
        public SupportInformation(string company, string product, string emailAddress)
        {
            Company = company;
            Product = product;
            // Written to JSON under "email", not under the property name.
            EmailAddress = emailAddress;
        }

        /// <summary>
        /// String | The company name that the app belongs to
        /// </summary>
        [JsonPropertyName("company")]
        public string Company { get; set; }

        /// <summary>
        /// String | The name of the product that the app supports
        /// </summary>
        [JsonPropertyName("product")]
        public string Product { get; set; }

        /// <summary>
        /// String | Contact email address to include in the crash message
        /// </summary>
        [JsonPropertyName("email")]
        public string EmailAddress { get; set; }

        /// <summary>
        /// Bool | When true, Forwards the error reports back to the crash
        /// reporting server. Forwarding requires a valid "supportInformation"
        /// manifest element.
        /// </summary>
        [JsonPropertyName("forwardErrorReports")]
        public bool ForwardErrorReports { get; set; }

        /// <summary>
        /// Bool | When true, App Recovery will ask the user if they wish to
        /// report crashes automatically.
        /// </summary>
        [JsonPropertyName("enableErrorReporting")]
        public bool EnableErrorReporting { get; set; }
    }
}
