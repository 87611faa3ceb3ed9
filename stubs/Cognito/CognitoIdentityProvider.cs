// Stand-in for the account sign-in service's user-pool client (Amazon Cognito Identity Provider).
// The account decides paid access, so this stand-in holds no account and no key: it refuses every
// password sign-in and token refresh with the service's not-authorized error.
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider
{
    public class AmazonCognitoIdentityProviderConfig : ClientConfig
    {
        public override string RegionEndpointServiceName => "cognito-idp";
        public override string ServiceVersion => "2016-04-18";
        public override string UserAgent => "stand-in";
    }

    public class AmazonCognitoIdentityProviderClient
    {
        public AmazonCognitoIdentityProviderClient(AWSCredentials credentials, AmazonCognitoIdentityProviderConfig config)
        {
        }

        public Task<InitiateAuthResponse> InitiateAuthAsync(InitiateAuthRequest request)
        {
            return Task.FromException<InitiateAuthResponse>(new NotAuthorizedException(
                $"The sign-in stand-in has no account: {request.AuthFlow.Value} sign-in refused"));
        }
    }

    public class AuthFlowType : ConstantClass
    {
        public static readonly AuthFlowType USER_PASSWORD_AUTH = new AuthFlowType("USER_PASSWORD_AUTH");
        public static readonly AuthFlowType REFRESH_TOKEN = new AuthFlowType("REFRESH_TOKEN");

        public AuthFlowType(string value) : base(value) { }
    }

    public class ChallengeNameType : ConstantClass
    {
        public ChallengeNameType(string value) : base(value) { }
    }
}

namespace Amazon.CognitoIdentityProvider.Model
{
    public class InitiateAuthRequest
    {
        public AuthFlowType AuthFlow { get; set; }
        public string ClientId { get; set; }
        public Dictionary<string, string> AuthParameters { get; set; } = new Dictionary<string, string>();
    }

    public class AuthenticationResultType
    {
        public string AccessToken { get; set; }
        public string IdToken { get; set; }
        public string RefreshToken { get; set; }
        public int ExpiresIn { get; set; }
    }

    public class InitiateAuthResponse
    {
        public ChallengeNameType ChallengeName { get; set; }
        public AuthenticationResultType AuthenticationResult { get; set; }
    }

    public class NotAuthorizedException : AmazonServiceException
    {
        public NotAuthorizedException(string message)
            : base(message, ErrorType.Sender, "NotAuthorizedException", null, HttpStatusCode.BadRequest)
        {
        }
    }
}
