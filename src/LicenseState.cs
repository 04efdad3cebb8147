/*
 * Persists the trial start time and the accepted key as JSON in license.json beside the settings.
 * The computed properties are marked JsonIgnore, so only those two values reach the file.
 * LoadOrInitialize saves a new state on first run, which fixes the trial start. A key counts as
 * valid when the SHA-256 of its UTF-8 bytes, written as hex, equals the stored digest.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace ObreRia;

// トライアル開始日時と登録済みライセンスキーを license.json に保持する。
// キーは SHA-256 ダイジェストとだけ照合する。元の秘密はどこにも置いていないため、ここからキーは作れない。
public sealed class LicenseState
{
    private const int TrialDays = 14;
    private const string KeyDigest = "bf603cb33465b1f153763bd8d870f505f61e6cae26278594d8f785c5ae2da26e";

    private static string LicensePath => Path.Combine(AppSettings.DefaultDataDir, "license.json");

    public DateTime TrialStartedUtc { get; set; }
    public string? LicenseKey { get; set; }

    public static LicenseState LoadOrInitialize()
    {
        var loaded = AppSettings.ReadJson<LicenseState>(LicensePath);
        if (loaded != null) return loaded;
        // 初回起動: ここからトライアルを数える。
        var state = new LicenseState { TrialStartedUtc = DateTime.UtcNow };
        state.Save();
        return state;
    }

    // 保存されたキーも毎回照合し直す (ファイルに書いただけのキーでは登録扱いにしない)。
    [JsonIgnore]
    public bool IsRegistered => LicenseKey != null && Verify(LicenseKey);

    [JsonIgnore]
    public int TrialDaysRemaining =>
        Math.Max(0, TrialDays - (int)Math.Floor((DateTime.UtcNow - TrialStartedUtc).TotalDays));

    [JsonIgnore]
    public bool IsTrialExpired => TrialDaysRemaining <= 0;

    // 正しいキーだけを保存する。
    public bool TryRegister(string key)
    {
        if (!Verify(key)) return false;
        LicenseKey = key;
        Save();
        return true;
    }

    private static bool Verify(string key)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
        // "x2" gives two lowercase hex digits per byte, and the ordinal string comparison needs
        // the constant in that same form.
        return string.Concat(hash.Select(b => b.ToString("x2"))) == KeyDigest;
    }

    private void Save() => AppSettings.WriteJson(LicensePath, this);
}
