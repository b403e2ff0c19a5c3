/*
 * Checks the guards around scan-data uploads. The due check returns null without running when the
 * connection string is empty. UploadAndRecordAsync refuses the week that contains today because
 * that week is not closed. An SFTP upload that cannot connect throws before it calls its claimWeek
 * callback.
 */
using Dormetor.Admin;
using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Admin;

public class ScanDataAutoUploadServiceTests
{
    [Fact]
    public async Task CheckAndRunIfDue_WithoutAConnection_DoesNotRun()
    {
        AppConnection.ConnectionString = string.Empty;

        Assert.Null(await ScanDataAutoUploadService.CheckAndRunIfDue());
    }

    [Fact]
    public async Task UploadAndRecord_RefusesAWeekThatIsNotClosed()
    {
        // The week ending for today is still open, so it fails the closed-week check before the
        // connection string or file is used.
        var thisWeek = AgdcWeek.WeekEnding(DateTime.Today);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ScanDataAutoUploadService.UploadAndRecordAsync("unused", thisWeek, "f", "x", 1, "Manual"));

        Assert.Contains("not a closed AGDC week", ex.Message);
    }

    [Fact]
    public async Task SftpUpload_ThatCannotConnect_NeverClaimsTheWeek()
    {
        bool claimed = false;

        await Assert.ThrowsAnyAsync<Exception>(() => ScanDataSftpUploader.UploadAsync(
            "127.0.0.1", "user", "password", "f", "x", claimWeek: () => claimed = true));

        Assert.False(claimed);
    }
}
