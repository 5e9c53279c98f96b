/*
 * Gives page script, through the auth host object, the signed-in account, a current access token,
 * logout and a user-info refresh. Every call is delegated to the static Client.
 */
using CalviRia.Auth;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading.Tasks;

namespace CalviRia.WebView
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class AuthContext
    {
        // idTokenをそのまま返さず、扱いやすい account object にして返す
        public string? GetUser()
        {
            // Script receives null when nobody is signed in.
            if (Client.Account == null) return null;
            JsonSerializerOptions options = new JsonSerializerOptions();
            options.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All);
            return JsonSerializer.Serialize(Client.Account, options);
        }

        public async Task<string?> GetAccessToken()
        {
            try
            {
                // Awaits the token result from Client and returns only its access token string.
                Duende.IdentityModel.OidcClient.Results.RefreshTokenResult result = await Client.TokenResultTask();
                return result.AccessToken;
            }
            catch
            {
                return null;
            }
        }

        public async void Logout()
        {
            await Client.LogoutAsync();
        }
        
        public async Task UpdateUserInfo()
        {
            await Client.UpdateUserInfo();
        }
    }
}
