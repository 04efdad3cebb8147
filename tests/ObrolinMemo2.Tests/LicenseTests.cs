/*
 * Checks the trial countdown and key registration by seeding license.json with a trial start some
 * days in the past before Start. Remaining days appear in the title. The registration dialog
 * reopens after each refused key, and an expired trial without a key ends the main form.
 */
using Xunit;

namespace ObreRia.Tests;

// トライアルとライセンス登録 (job 21)。テストはトライアル期間内か、期限切れの license.json から始める。
public class LicenseTests : AppTest
{
    /// <summary>
    /// daysAgo may be fractional: 10.5 days into the 14-day trial shows 4 days left, so the
    /// remaining 3.5 rounds up.
    /// </summary>
    private void WriteLicense(double daysAgo, string? key = null) =>
        File.WriteAllText(Path.Combine(DataDir, "license.json"), System.Text.Json.JsonSerializer.Serialize(
            new LicenseState { TrialStartedUtc = DateTime.UtcNow.AddDays(-daysAgo), LicenseKey = key }));

    [Fact]
    public void RegistrationRefusesEmptyAndWrongKeys()
    {
        WriteLicense(10.5);
        Start();
        Assert.Contains("[トライアル残り 4 日]", Form.Text);

        // Five dialogs: registration, the error for the empty key, registration again, the error
        // for the wrong key, and registration a third time, which is cancelled.
        var texts = Answer(() => Menu("ライセンス登録"),
            Input("", "登録"), Reply(DialogResult.OK),
            Input("AAAA-BBBB-CCCC-DDDD", "登録"), Reply(DialogResult.OK),
            Click("キャンセル"));
        Assert.Equal("ライセンス登録", texts[0]);
        Assert.Contains("入力してください", texts[1]);
        Assert.Contains("正しくありません", texts[3]);
        Assert.Contains("[トライアル残り 4 日]", Form.Text);
        Assert.False(LicenseState.LoadOrInitialize().IsRegistered);
    }

    [Fact]
    public void ExpiredTrialAsksForKeyAndEndsWithoutOne()
    {
        // ファイルに書いただけのキーでは登録扱いにならない
        WriteLicense(15, "FAKE-KEY");
        // The expiry message and the registration dialog both appear during Start; cancelling
        // leaves the form disposed.
        var texts = Answer(() => Start(), Reply(DialogResult.OK), Click("キャンセル"));
        Assert.Contains("トライアル期間 (14 日) が終了しています", texts[0]);
        Assert.Equal("ライセンス登録", texts[1]);
        Assert.True(Form.IsDisposed);
        Application.DoEvents();
    }
}
