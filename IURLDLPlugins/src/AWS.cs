/*
 * Sets process-wide AWS SDK options and obtains temporary AWS credentials from a Cognito identity
 * pool. Init turns on clock-skew correction and routes SDK logging to System.Diagnostics, and
 * FixTimerSkew overrides the SDK clock with an offset taken from a server's Unix time.
 * AWSTempCredProvider keeps one anonymous Cognito Identity client for one region. Both public
 * credential methods lead into one routine that resolves an identity id and then exchanges it for
 * credentials, sending the same login map with both requests and blocking on each result.
 */
using Amazon;
using Amazon.CognitoIdentity;
using Amazon.CognitoIdentity.Model;
using Amazon.Runtime;
using Amazon.Util;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace IURLDLPlugins
{
    public static class AWS
    {
        public static void Init()
        {
            AWSConfigs.CorrectForClockSkew = true;

            LoggingConfig lc = AWSConfigs.LoggingConfig;
            lc.LogMetrics = false;
            lc.LogResponses = ResponseLoggingOption.Never;
            lc.LogTo = LoggingOptions.SystemDiagnostics;
        }

        // https://docs.aws.amazon.com/general/latest/gr/sigv4-date-handling.html
        // aws services fail and are signed with any date that is more than 15 mins off, so fix that too
        public static void FixTimerSkew(DateTime reqTime, ulong serverTime)
        {
            // The offset is server time minus local request time: a server at 10:05:00 and a
            // reqTime of 10:00:00 give +300 seconds, which becomes the SDK-wide clock correction.
            TimeSpan diff = Common.UnixTimeToUTCDateTime(serverTime) - reqTime;
            AWSConfigs.ManualClockCorrection = diff;
            Trace.WriteLine(string.Format("AWS: Correcting Amazon time by {0} seconds", diff.TotalSeconds));
        }

    }

    public class AWSTempCredProvider
    {
        // simple variant that only takes an idtoken (> refreshtoken > authtoken)
        public Amazon.CognitoIdentity.Model.Credentials GetTemporaryRoleCredentials(AuthTokens tokens, string roleArn, string idPoolId)
        {
            // The account id comes from the role ARN, so the identity is looked up under the same
            // account that owns the role.
            var acctId = Arn.Parse(roleArn).AccountId;
            return GetTemporaryRoleCredentialsCommon(tokens, acctId, roleArn, idPoolId);
        }

        public Amazon.CognitoIdentity.Model.Credentials GetTemporaryDefaultRoleCredentials(AuthTokens tokens, string acctId, string idPoolId)
        {
            // A null roleArn leaves CustomRoleArn unset in the common routine, so no explicit role
            // is requested.
            return GetTemporaryRoleCredentialsCommon(tokens, acctId, null, idPoolId);
        }

        public AWSTempCredProvider(string region) : this(RegionEndpoint.GetBySystemName(region)) { }

        public AWSTempCredProvider(RegionEndpoint region)
        {
            var acfg = new AmazonCognitoIdentityConfig()
            {
                RegionEndpoint = region,
                DisableLogging = true,
                LogMetrics = false,
                LogResponse = false
            };
            // Anonymous credentials are used because these Cognito Identity calls are not signed;
            // any identity comes from the token placed in Logins.
            idClient = new AmazonCognitoIdentityClient(new AnonymousAWSCredentials(), acfg);
        }

        private Amazon.CognitoIdentity.Model.Credentials GetTemporaryRoleCredentialsCommon(AuthTokens tokens, string acctId, string roleArn, string idPoolId)
        {
            // try to automatically login via our tokens
            // otherwise it'll be unauthenticated - eg.
            // tokens across upgrades do not have a role arn so we will fallback to the default role created for
            // those users in AWS
            var logins = new Dictionary<string, string>();
            if (tokens != null)
            {

                // https://cognito-identity.us-west-2.amazonaws.com mapped to account
                var jt = JWT.ToMainToken(tokens.idToken);

                Uri idHostUrl = new Uri(jt.iss);
                string idHostStr = idHostUrl.GetComponents(UriComponents.Host | UriComponents.Path | UriComponents.Query, UriFormat.Unescaped);
                logins.Add(idHostStr, tokens.idToken);
            }

            GetIdRequest idreq = new GetIdRequest()
            {
                AccountId = acctId,
                IdentityPoolId = idPoolId,
                Logins = logins
            };

            var idTask = idClient.GetIdAsync(idreq);
            idTask.ConfigureAwait(false);
            // Result blocks the calling thread until the service answers, and a failed call is
            // rethrown wrapped in an AggregateException.
            GetIdResponse idres = idTask.Result;

            GetCredentialsForIdentityRequest cfreq = new GetCredentialsForIdentityRequest()
            {
                IdentityId = idres.IdentityId
            };

            if (!string.IsNullOrEmpty(roleArn))
            {
                cfreq.CustomRoleArn = roleArn;
            }
            // The login map must go with this request as well; the identity id alone does not
            // prove the login.
            cfreq.Logins = logins;

            var cfTask = idClient.GetCredentialsForIdentityAsync(cfreq);
            cfTask.ConfigureAwait(false);
            return cfTask.Result.Credentials;
        }

        /// <summary>
        /// Built once in the constructor, tied to one region and reused by every credentials
        /// request.
        /// </summary>
        AmazonCognitoIdentityClient idClient;
    }
}
