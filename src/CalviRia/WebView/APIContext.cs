/*
 * Exposes API base URLs from the application settings to page script as the api host object.
 * GetAPIConfigJson can also return them all as one JSON string.
 */
using System.Configuration;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalviRia.WebView
{
    /// <summary>
    /// WebView2 host objects must be COM-visible with a dual interface so script can call their
    /// members.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class APIContext
    {
        /// <summary>
        /// System.Text.Json skips fields unless they are marked, and JsonInclude makes it write
        /// these public readonly fields. A missing setting leaves the field null despite the "!",
        /// and it is written as null.
        /// </summary>
        [JsonInclude] public readonly string space = ConfigurationManager.AppSettings["API_SPACE_URL"]!;
        [JsonInclude] public readonly string adminSpace = ConfigurationManager.AppSettings["API_ADMIN_SPACE_URL"]!;
        [JsonInclude] public readonly string userMgmt = ConfigurationManager.AppSettings["API_USER_MANAGEMENT_URL"]!;
        [JsonInclude] public readonly string squareCode = ConfigurationManager.AppSettings["API_SQUARE_CODE_URL"]!;
        [JsonInclude] public readonly string call = ConfigurationManager.AppSettings["API_CALL_URL"]!;
        [JsonInclude] public readonly string notification = ConfigurationManager.AppSettings["API_NOTIFICATION_URL"]!;
        [JsonInclude] public readonly string drawing = ConfigurationManager.AppSettings["API_DRAWING_URL"]!;
        public string GetAPIConfigJson()
        {
            // Keys are the field names, for example {"space":...,"adminSpace":...,"userMgmt":...}.
            return JsonSerializer.Serialize(this);
        }
    }
}
