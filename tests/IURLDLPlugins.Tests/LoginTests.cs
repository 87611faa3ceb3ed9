using System;
using System.IO;
using Xunit;

namespace IURLDLPlugins.Tests
{
    public class LoginTests
    {
        [Fact]
        public void ARefusedSignInGivesTheErrorAndSavesNoTokens()
        {
            string plugDir = TestHost.NewPluginDir();
            Settings.Set(Settings.TEMP_PLUGIN_UI_SERVICES, (IPluginUIServices)new AnsweringUIServices());
            var login = new LMAILogin(new LMAILogin.AmzConfig { clientId = "client", loginStem = "http://127.0.0.1:1/", redirectUrl = "http://127.0.0.1:1/done" });

            var res = login.Login(new Credentials { firstText = "me@example.com", secondText = "wrong" });

            Assert.Null(res.tokens);
            Assert.Contains("USER_PASSWORD_AUTH sign-in refused", res.errorMessage);
            Assert.False(File.Exists(Path.Combine(plugDir, "persist", "lmaiuser.bin")));
        }

        [Fact]
        public void WithoutUIServicesThereIsNoLogin()
        {
            TestHost.NewPluginDir();
            Assert.Null(new LMAILogin(new LMAILogin.AmzConfig { clientId = "c" }).Login(new Credentials()));
        }

        [Fact]
        public void AJobPromptCancelledGivesNoTokens()
        {
            TestHost.NewPluginDir();
            Settings.Set(Settings.TEMP_PLUGIN_UI_SERVICES, (IPluginUIServices)new AnsweringUIServices());
            var login = new LMAILogin(new LMAILogin.AmzConfig { clientId = "c" });
            Assert.Null(login.GetValidAuthTokens(new RecordingJobUI(), "Please log in"));
            // a refused login leaves the tokens that were read: none
            Assert.Null(login.GetValidAuthTokens(new RecordingJobUI { CredentialAnswer = CredentialResult.OK }, "Please log in"));
            // and so does a host that gives no UI services
            Settings.RemoveSetting(Settings.TEMP_PLUGIN_UI_SERVICES);
            Assert.Null(login.GetValidAuthTokens(new RecordingJobUI { CredentialAnswer = CredentialResult.OK }, "Please log in"));
        }

        [Fact]
        public void TemporaryAwsCredentialsAreRefused()
        {
            var provider = new AWSTempCredProvider("us-east-2");
            var ex = Assert.Throws<AggregateException>(() =>
                provider.GetTemporaryRoleCredentials(null, "arn:aws:iam::123456789012:role/r", "us-east-2:pool"));
            Assert.IsType<Amazon.CognitoIdentity.Model.NotAuthorizedException>(ex.InnerException);
        }

        [Fact]
        public void ClockSkewIsCorrected()
        {
            DateTime requested = DateTime.UtcNow;
            ulong serverNow = Common.UnixTimeNow() + 3600;
            AWS.FixTimerSkew(requested, serverNow);
            try
            {
                Assert.InRange((Common.UTCNowWithSkew() - DateTime.UtcNow).TotalMinutes, 59, 61);
            }
            finally
            {
                Amazon.AWSConfigs.ManualClockCorrection = null;
            }
        }
    }
}
