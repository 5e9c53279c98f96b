using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json.Serialization;

namespace CalviRia.Auth
{
    /// <summary>
    /// The signed-in user as the page and the crash reports see it, built from the user's claims.
    /// JsonInclude is needed because System.Text.Json skips fields by default.
    /// </summary>
    public class Account
    {
        [JsonInclude] public readonly string sub;
        [JsonInclude] public readonly string orgId;
        [JsonInclude] public readonly string orgName;

        public Account(IEnumerable<Claim> claims)
        {
            sub = Find(claims, "sub");
            orgId = Find(claims, "org_id");
            orgName = Find(claims, "org_name");
        }

        private static string Find(IEnumerable<Claim> claims, string type)
        {
            return claims.FirstOrDefault(c => c.Type == type)?.Value ?? "";
        }
    }
}
