// Stand-in for the Auth0.AuthenticationApi package (not served here), with the members this
// project calls: the client-credentials token request, POSTed to the oauth/token endpoint of the
// domain given, answered by whatever server that domain names.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Auth0.AuthenticationApi.Models;
using Newtonsoft.Json;

namespace Auth0.AuthenticationApi.Models
{
    public class ClientCredentialsTokenRequest
    {
        [JsonProperty("client_id")] public string ClientId { get; set; }
        [JsonProperty("client_secret")] public string ClientSecret { get; set; }
        [JsonProperty("audience")] public string Audience { get; set; }
        [JsonProperty("grant_type")] public string GrantType => "client_credentials";
    }

    public class AccessTokenResponse
    {
        [JsonProperty("access_token")] public string AccessToken { get; set; }
    }
}

namespace Auth0.AuthenticationApi
{
    public class AuthenticationApiClient
    {
        private static readonly HttpClient Http = new();
        private readonly Uri _tokenEndpoint;

        public AuthenticationApiClient(Uri domain)
        {
            _tokenEndpoint = new Uri(domain, "oauth/token");
        }

        /// <summary>Throws HttpRequestException when the server refuses the request.</summary>
        public async Task<AccessTokenResponse> GetTokenAsync(ClientCredentialsTokenRequest request)
        {
            var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(_tokenEndpoint, content).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<AccessTokenResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
    }
}
