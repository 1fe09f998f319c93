using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace DMSHelper.Tests
{
    public class DMSLibraryTests : IClassFixture<LicensingServerFixture>, IDisposable
    {
        private const string Client = "app:s3cret";
        private readonly string url;
        private readonly DMSLibrary dms = new DMSLibrary(5000);
        private readonly string folder = Directory.CreateTempSubdirectory("dmshelper-").FullName;

        public DMSLibraryTests(LicensingServerFixture server)
        {
            url = server.Url;
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// /instance_codes answers 401 unless the Bearer token is one this server instance issued,
        /// so the instance-code tests must first get a real token here.
        /// </summary>
        private string IssuedToken()
        {
            Assert.True(dms.GetAccessToken(url + "/token", "alice", "secret", Client, out var token));
            return token["access_token"];
        }

        [Fact]
        public async Task AccessTokenIsGrantedForAPasswordGrant()
        {
            Assert.True(dms.GetAccessToken(url + "/token", "alice", "secret", Client, out var token));
            Assert.False(string.IsNullOrEmpty(token["access_token"]));
            Assert.Equal("Bearer", token["token_type"]);

            // GetAccessTokenAsync returns true when the status was not OK.
            Assert.False(await dms.GetAccessTokenAsync(url + "/token", "alice", "secret", Client));
            Assert.Equal(HttpStatusCode.OK, dms.AccessTokenResult);
            Assert.NotEqual(token["access_token"], dms.AccessTokenData["access_token"]);

            // The parameterless constructor's timeout is valid for the timer and for HttpClient.
            var byDefault = new DMSLibrary();
            Assert.True(byDefault.GetAccessToken(url + "/token", "alice", "secret", Client, out _));
            Assert.False(await byDefault.GetAccessTokenAsync(url + "/token", "alice", "secret", Client));
        }

        [Fact]
        public async Task AccessTokenIsRefusedForAnEmptyPasswordOrAClosedPort()
        {
            Assert.False(dms.GetAccessToken(url + "/token", "alice", "", Client, out var token));
            Assert.Equal(HttpStatusCode.BadRequest, dms.AccessTokenResult);
            Assert.Equal("password is required", token["error_description"]);

            // No data comes back, so the call waits out its timeout; the timer thread must end it.
            int closedPort = LicensingServerFixture.FreePort();
            // FreePort releases its port at once, so nothing should listen there. Task.Run lets a
            // hung call be caught by the 10-second race below instead of blocking the test.
            var failing = Task.Run(() => new DMSLibrary(200).GetAccessToken($"http://127.0.0.1:{closedPort}/token", "alice", "secret", Client, out _));
            Assert.Same(failing, await Task.WhenAny(failing, Task.Delay(10000)));
            Assert.False(await failing);
        }

        [Fact]
        public async Task InstanceCodesAreRefusedForTheIssuedToken()
        {
            // The call returns true even though the status is 404, because the refusal is the
            // reply.
            Assert.True(await dms.GetInstanceCodesAsync(url + "/instance_codes", "L-100", "alice", IssuedToken()));
            Assert.Equal(HttpStatusCode.NotFound, dms.InstanceCodesResult);
            Assert.Contains("license_code L-100, client_name alice", dms.InstanceCodesContent);
            Assert.NotNull(dms.InstanceCodesData);
        }

        [Fact]
        public async Task InstanceCodesLeaveOutAnEmptyLicenseIdOrClientName()
        {
            string token = IssuedToken();
            await dms.GetInstanceCodesAsync(url + "/instance_codes", "", "alice", token);
            Assert.Contains("license_code was not sent, client_name alice", dms.InstanceCodesContent);
            await dms.GetInstanceCodesAsync(url + "/instance_codes", "L-100", "", token);
            Assert.Contains("license_code L-100, client_name was not sent", dms.InstanceCodesContent);
        }

        [Fact]
        public void LicenseFileIsRefusedThroughEachOverload()
        {
            const string refusal = "license L-100 is not valid for hardware H1";

            Assert.True(dms.GetLicenseFile(url + "/license_file", "L-100", "H1", out object licenses));
            Assert.Null(licenses);
            Assert.Equal(HttpStatusCode.BadRequest, dms.LicensesFileResult);
            Assert.Contains(refusal, dms.LicensesFileError);

            // On the same refusal, this overload returns an empty string rather than null.
            Assert.True(dms.GetLicenseFile(url + "/license_file", "L-100", "H1", out string content, "pc", "1.0", true, true));
            Assert.Equal("", content);
            Assert.Contains(refusal, dms.LicensesFileError);

            string fileName = Path.Combine(folder, "license.json");
            File.WriteAllText(fileName, "old license");
            Assert.True(dms.GetLicenseFile(url + "/license_file", "L-100", "", fileName));
            Assert.Equal("old license", File.ReadAllText(fileName));
            Assert.Contains("license_id and hardware_code are required", dms.LicensesFileError);
        }

        [Fact]
        public void LicenseFileFromAClosedPortReturnsFalseAndKeepsTheLastError()
        {
            dms.GetLicenseFile(url + "/license_file", "L-100", "H1", out object _);
            string lastError = dms.LicensesFileError;

            int closedPort = LicensingServerFixture.FreePort();
            Assert.False(dms.GetLicenseFile($"http://127.0.0.1:{closedPort}/license_file", "L-100", "H1", out object licenses));
            Assert.Null(licenses);
            Assert.Null(dms.LicensesFileResult);
            Assert.Equal(lastError, dms.LicensesFileError);
        }

        [Fact]
        public async Task PatchInstanceCodeSendsTheKeyAndGetsNotFound()
        {
            Assert.True(await dms.PatchInstanceCodeAsync(url + "/instance_codes/7", "L-100", "ABC123", "alice"));
            Assert.Equal(HttpStatusCode.NotFound, dms.PatchInstanceCodeResult);
            Assert.Contains("instance code 7 not found", dms.PatchInstanceCodeContent);
            Assert.NotNull(dms.PatchInstanceCodeData);
        }
    }
}
