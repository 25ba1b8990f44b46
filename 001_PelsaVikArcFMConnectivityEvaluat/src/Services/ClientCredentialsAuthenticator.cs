using System;
using System.IdentityModel.Tokens.Jwt;
using System.Threading.Tasks;
using Auth0.AuthenticationApi;
using Auth0.AuthenticationApi.Models;
using PelsaVik.Services.Common.Security;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services
{
    /// <summary>
    /// Client Credentials Authenticator
    /// </summary>
    public class ClientCredentialsAuthenticator : IAuthenticator
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _audience;
        private readonly AuthenticationApiClient _client;

        public JwtSecurityToken Jwt { get; private set; }


        public ClientCredentialsAuthenticator(string clientId, string clientSecret, string audience, string auth0Domain)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _audience = audience;
            _client = new AuthenticationApiClient(new Uri(auth0Domain));
        }

        /// <summary>
        /// Gets a JWT.  If the JWT doesn't exist it will initiate the login process
        /// </summary>
        public async Task<string> AuthenticateAsync()
        {
            // The first call logs in; later calls reuse the stored token.
            if (Jwt == null)
                await LoginUser().ConfigureAwait(false);

            // ValidTo is DateTime.MinValue when the token carries no expiry, and such a token is
            // never renewed; others renew only after they have expired.
            if (Jwt.ValidTo != DateTime.MinValue && Jwt.ValidTo < DateTime.UtcNow)
                await LoginUser().ConfigureAwait(false);

            return "Bearer " + Jwt.RawData;
        }

        public string Authenticate()
        {
            // Starting on a pool thread leaves the caller's synchronization context behind, so the
            // blocking wait does not need the caller's thread to resume.
            return Task.Factory.StartNew(s => AuthenticateAsync(), null).Unwrap().GetAwaiter().GetResult();
        }


        //============================================================================
        // Function:    LoginUser
        // 
        // Description: Connect to Auth0 to get a JWT token
        // 
        //============================================================================
        /// <summary>
        /// Login User using the Client Id and Client Secret and create a Jwt
        /// </summary>
        private async Task LoginUser()
        {
            var tokenRequest = new ClientCredentialsTokenRequest()
            {
                ClientId = _clientId,
                ClientSecret = _clientSecret,
                Audience = _audience
            };


            AccessTokenResponse tokenResponse = await _client.GetTokenAsync(tokenRequest).ConfigureAwait(false);
            // Assigned only after the request succeeds, so a failed login leaves the previous
            // token in place.
            Jwt = new JwtSecurityToken(tokenResponse.AccessToken);
        }


    }
}
