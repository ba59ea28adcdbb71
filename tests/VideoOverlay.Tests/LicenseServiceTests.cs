/*
 * Checks how LicenseService.VerifyTokenAsync classifies tokens against a TestServer on the licence
 * port that TestSetup configures. It also checks that a saved token is trimmed on save and reads
 * back as null once cleared.
 */
using Xunit;

namespace VideoOverlay.Tests;

public class LicenseServiceTests
{
    [Fact]
    public async Task VerifyToken_ReadsEachRecordKindAndNeverGrantsWithoutValidRecord()
    {
        // The padded token " a.b-token " is trimmed, and its '.' appears as __dot__ in the
        // requested path.
        var server = new TestServer(TestSetup.LicensePort, new()
        {
            ["/tokens/a__dot__b-token.json"] = "null",
            ["/tokens/inactive-token.json"] = """{"active": false}""",
            ["/tokens/expired-token.json"] = """{"label": "Budi", "expireAt": "2020-01-01T00:00:00Z"}"""
        });

        using (server)
        {
            var blank = await LicenseService.VerifyTokenAsync("   ");
            Assert.Equal((LicenseStatus.Invalid, "Token kosong."), (blank.Status, blank.Message));
            Assert.False(blank.IsValid);
            Assert.Equal(LicenseStatus.Invalid, (await LicenseService.VerifyTokenAsync("abc/defghijk")).Status);

            var notFound = await LicenseService.VerifyTokenAsync(" a.b-token ");
            Assert.Equal((LicenseStatus.Invalid, "Token tidak ditemukan."), (notFound.Status, notFound.Message));
            // A record with active false reports Inactive.
            Assert.Equal(LicenseStatus.Inactive, (await LicenseService.VerifyTokenAsync("inactive-token")).Status);

            var expired = await LicenseService.VerifyTokenAsync("expired-token");
            // An expired record still returns its label, but it does not grant access.
            Assert.Equal((LicenseStatus.Expired, "Budi"), (expired.Status, expired.Label));
            Assert.False(expired.IsValid);

            // The blank token and the one holding '/' asked nothing.
            Assert.Equal(
                ["/tokens/a__dot__b-token.json", "/tokens/inactive-token.json", "/tokens/expired-token.json"],
                server.RequestedPaths);
        }

        // The server is disposed by now, so nothing listens on the port and the lookup must give
        // NetworkError rather than Invalid.
        var offline = await LicenseService.VerifyTokenAsync("a-token-nobody-answers");
        Assert.Equal(LicenseStatus.NetworkError, offline.Status);
    }

    [Fact]
    public void SavedToken_IsTrimmedAndCleared()
    {
        // Spaces around the token are dropped when it is saved.
        LicenseService.SaveToken(" abc ");
        Assert.Equal("abc", LicenseService.LoadSavedToken());

        LicenseService.ClearSavedToken();
        Assert.Null(LicenseService.LoadSavedToken());
    }
}
