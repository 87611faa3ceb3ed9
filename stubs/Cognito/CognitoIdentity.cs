// Stand-in for the account sign-in service's identity-pool client (Amazon Cognito Identity).
// It holds no account and no key: every identity and credential request is refused with the
// service's not-authorized error.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Amazon.CognitoIdentity.Model;
using Amazon.Runtime;

namespace Amazon.CognitoIdentity
{
    public class AmazonCognitoIdentityConfig : ClientConfig
    {
        public override string RegionEndpointServiceName => "cognito-identity";
        public override string ServiceVersion => "2014-06-30";
        public override string UserAgent => "stand-in";
    }

    public class AmazonCognitoIdentityClient
    {
        public AmazonCognitoIdentityClient(AWSCredentials credentials, AmazonCognitoIdentityConfig config)
        {
        }

        public Task<GetIdResponse> GetIdAsync(GetIdRequest request)
        {
            return Task.FromException<GetIdResponse>(new NotAuthorizedException(
                $"The sign-in stand-in has no identity pool {request.IdentityPoolId}"));
        }

        public Task<GetCredentialsForIdentityResponse> GetCredentialsForIdentityAsync(GetCredentialsForIdentityRequest request)
        {
            return Task.FromException<GetCredentialsForIdentityResponse>(new NotAuthorizedException(
                $"The sign-in stand-in has no identity {request.IdentityId}"));
        }
    }
}

namespace Amazon.CognitoIdentity.Model
{
    public class GetIdRequest
    {
        public string AccountId { get; set; }
        public string IdentityPoolId { get; set; }
        public Dictionary<string, string> Logins { get; set; }
    }

    public class GetIdResponse
    {
        public string IdentityId { get; set; }
    }

    public class GetCredentialsForIdentityRequest
    {
        public string IdentityId { get; set; }
        public string CustomRoleArn { get; set; }
        public Dictionary<string, string> Logins { get; set; }
    }

    public class GetCredentialsForIdentityResponse
    {
        public Credentials Credentials { get; set; }
    }

    public class Credentials
    {
        public string AccessKeyId { get; set; }
        public string SecretKey { get; set; }
        public string SessionToken { get; set; }
        public DateTime Expiration { get; set; }
    }

    public class NotAuthorizedException : AmazonServiceException
    {
        public NotAuthorizedException(string message)
            : base(message, ErrorType.Sender, "NotAuthorizedException", null, HttpStatusCode.BadRequest)
        {
        }
    }
}
