/*
 * Tests licence verification, storage and renewal, and the feedback form, using TestEnv's stored
 * files and scripted HTTP replies. TestLicenceKey signs licences for a user with an optional
 * issuer and expiry offsets, and until Install runs only the production key verifies them.
 * Feedback tests store sign-in tokens first, then script replies, some by HTTP method, to reach
 * each success and failure path of SendFeedback.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Backend;
using NativeCode;
using Xunit;
using static Backend.Licensing.LicensingError;

public class LicensingTests
{
    /// <summary>
    /// Writes straight to the licence file without VerifyAndStore, so GetStoredLicense reads it as
    /// if it had been stored earlier.
    /// </summary>
    private static void StoreLicence(TestEnv env, string licence) => File.WriteAllText(env.PathOf(BackendClient.LicenseFileName), licence);

    [Fact]
    public void OnlyALicenceSignedWithTheKeyForTheUserIsStored()
    {
        using var env = new TestEnv();
        var licence = TestLicenceKey.Sign("user-1");
        // The production key stays in force: without the test key nothing verifies.
        Assert.Equal(InvalidLicense, Licensing.VerifyAndStore(licence, "user-1"));
        TestLicenceKey.Install();
        Assert.Equal(NotIssuedToUser, Licensing.VerifyAndStore(licence, "user-2"));
        // A licence has three dot-separated parts. This licence's first and last parts are joined
        // around the body of one with another issuer, and the result must fail verification.
        var parts = licence.Split('.');
        var otherBody = TestLicenceKey.Sign("user-1", issuer: "api.demo-tenant.example").Split('.')[1];
        Assert.Equal(InvalidLicense, Licensing.VerifyAndStore(parts[0] + "." + otherBody + "." + parts[2], "user-1"));
        // None of the refused licences reached the disk.
        Assert.False(File.Exists(env.PathOf(BackendClient.LicenseFileName)));
        Assert.Equal(None, Licensing.VerifyAndStore(licence, "user-1"));
        // On success the file holds exactly the licence text passed in.
        Assert.Equal(licence, File.ReadAllText(env.PathOf(BackendClient.LicenseFileName)));
    }

    [Fact]
    public async Task StoredLicenceIsCheckedForDatesAndIssuer()
    {
        using var env = new TestEnv();
        TestLicenceKey.Install();
        BackendClient.SetAuthMode(BackendClient.AuthModeLicense);
        // In licence mode with no licence file, the user counts as not logged in.
        Assert.Equal(UserNotLoggedIn, (await Licensing.GetStoredLicense()).error);
        StoreLicence(env, TestLicenceKey.Sign("user-1"));
        var (licence, err) = await Licensing.GetStoredLicense();
        Assert.Equal((None, "user-1"), (err, licence.IssuedTo));
        // An offline token expired 60 seconds ago, with the licence still valid, gives
        // OfflineTokenExpired. Once the licence has also expired, 30 seconds ago, ExpiredLicense
        // wins.
        StoreLicence(env, TestLicenceKey.Sign("user-1", tokenExpiresIn: -60));
        Assert.Equal(OfflineTokenExpired, (await Licensing.GetStoredLicense()).error);
        StoreLicence(env, TestLicenceKey.Sign("user-1", tokenExpiresIn: -60, expiresIn: -30));
        Assert.Equal(ExpiredLicense, (await Licensing.GetStoredLicense()).error);
        // A correctly signed licence from another issuer is rejected when read back.
        StoreLicence(env, TestLicenceKey.Sign("user-1", issuer: "api.demo-tenant.example"));
        Assert.Equal(InvalidIssuer, (await Licensing.GetStoredLicense()).error);
    }

    [Fact]
    public async Task ExpiredLicenceRenewalReportsARefusalAndKeepsTheReasonWhenOffline()
    {
        using var env = new TestEnv();
        TestLicenceKey.Install();
        BackendClient.SetAuthMode(BackendClient.AuthModeLicense);
        StoreLicence(env, TestLicenceKey.Sign("user-1", tokenExpiresIn: -60, expiresIn: -30));

        // A 403 reply to the renewal maps to SeatUnavailable. The renewal request goes to the
        // licence path of the licence's user.
        env.Answer = _ => new HttpResponseMessage(HttpStatusCode.Forbidden);
        Assert.Equal(SeatUnavailable, (await Licensing.GetLicense()).error);
        Assert.Equal("/api/v3/users/user-1/license", env.Requests[0].RequestUri.AbsolutePath);

        // When the renewal request throws, the stored licence's own reason is reported.
        env.Answer = _ => throw new HttpRequestException("offline");
        Assert.Equal(ExpiredLicense, (await Licensing.GetLicense()).error);

        var fresh = TestLicenceKey.Sign("user-1");
        // A 200 reply carrying a freshly signed licence clears the error and replaces the stored
        // file with that body.
        env.Answer = _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(fresh) };
        Assert.Equal(None, (await Licensing.GetLicense()).error);
        Assert.Equal(fresh, File.ReadAllText(env.PathOf(BackendClient.LicenseFileName)));
    }
}

public class FeedbackTests
{
    private static HttpResponseMessage Ok(string body = "") => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) };
    /// <summary>
    /// Ignores the bytes, so the upload lambda below can capture the body in an assignment and
    /// still return an OK reply.
    /// </summary>
    private static HttpResponseMessage Ok(byte[] _) => Ok();

    [Fact]
    public async Task SendFeedbackProbesThenPostsTheForm()
    {
        using var env = new TestEnv();
        env.StoreTokens();
        env.Answer = _ => Ok("{}");
        // The quotes and newline in the text must reach the JSON form unchanged.
        Assert.Equal("", await new FeedbackFormService().SendFeedback("bug", "It \"broke\"\n", false, false, null));
        // A GET probe goes first and the form is posted second.
        Assert.Equal(HttpMethod.Get, env.Requests[0].Method);
        Assert.Equal("https://" + TestEnv.ApiDomain + "/api/v3/reports/feedback", env.Requests[1].RequestUri.ToString());
        var form = JsonDocument.Parse(env.Bodies[1]).RootElement;
        Assert.Equal("It \"broke\"\n", form.GetProperty("feedbackContent").GetString());
        // Name and email come from the stored sign-in profile, and no parts are counted when no
        // attachment is asked for.
        Assert.Equal(("Ada Lovelace", "ada@example.com", 0), (form.GetProperty("userName").GetString(),
            form.GetProperty("email").GetString(), form.GetProperty("numOfParts").GetInt32()));
    }

    [Fact]
    public async Task SendFeedbackFailuresMapToTheirMessages()
    {
        using var env = new TestEnv();
        var service = new FeedbackFormService();
        // Each failure is matched by a substring of its message: missing tokens, a thrown request,
        // a probe that succeeds while the post fails with 500, and an attachment request whose
        // reply lacks attachmentUrl.
        Assert.Contains("not logged in", await service.SendFeedback("bug", "text", false, false, null));
        env.StoreTokens();
        env.Answer = _ => throw new HttpRequestException("offline");
        Assert.Contains("No internet connection", await service.SendFeedback("bug", "text", false, false, null));
        env.Answer = r => r.Method == HttpMethod.Get ? Ok() : new HttpResponseMessage(HttpStatusCode.InternalServerError);
        Assert.Contains("Could not reach the server", await service.SendFeedback("bug", "text", false, false, null));
        env.Answer = _ => Ok("{}");
        Assert.Contains("unknown error", await service.SendFeedback("bug", "text", true, false, null));
    }

    [Fact]
    public async Task AttachmentZipHoldsTheProgramsLogOnceBesideTheOtherLogs()
    {
        using var env = new TestEnv();
        env.StoreTokens();
        // The bundle folder, LocalLow beside the local application data, moved under the test's dir.
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(env.Dir, "local", "share"));
        var bundle = Directory.CreateDirectory(Path.Combine(env.Dir, "local", "LocalLow", "Melvodex", "Jalrira")).FullName;
        File.WriteAllText(Path.Combine(bundle, "Backend.log"), "backend\n");
        // log4net writes the program's log there, as WinSystemUI.Program.Main sets it up.
        var appender = new log4net.Appender.FileAppender { File = Path.Combine(bundle, "WinSystemUI.log"), Layout = new log4net.Layout.PatternLayout("%message%newline") };
        appender.ActivateOptions();
        log4net.Config.BasicConfigurator.Configure(appender);
        byte[] zip = null;
        // Only the PUT is the upload, and it captures the zip bytes. Every other request gets a
        // reply naming an attachment URL, which makes the service go on to upload.
        env.Answer = r => r.Method == HttpMethod.Put ? Ok(zip = r.Content.ReadAsByteArrayAsync().Result) : Ok("{\"attachmentUrl\":\"https://uploads.example/zip\"}");
        try
        {
            Assert.Equal("", await new FeedbackFormService().SendFeedback("bug", "text", true, false, null));
        }
        finally
        {
            // Logging and the data folder variable are restored even when the send fails, so later
            // tests start from the usual setup.
            log4net.LogManager.ResetConfiguration();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }
        var names = new ZipArchive(new MemoryStream(zip)).Entries.Select(e => e.FullName).ToList();
        // The program's log, held open by log4net in the bundle folder, appears exactly once in
        // the zip, next to Backend.log.
        Assert.Single(names, "WinSystemUI.log");
        Assert.Contains("Backend.log", names);
    }
}
