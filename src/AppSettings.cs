/*
 * Keeps window position and size, the last opened board path and a recent-files list in
 * settings.json under the per-user application data folder, and reads and writes memo board files
 * through the same JSON helpers. ReadJson returns null only when the file is absent, and Load and
 * LoadBoard turn that null into fresh defaults. WriteJson creates the parent folder before
 * writing, so Save and SaveBoard also work on first run.
 */
using System.Text.Json;

namespace ObreRia;

// アプリ設定 (ウィンドウ位置・サイズ、最後に開いたファイル、最近使ったメモ集) と、
// メモ集ファイル (.kdmemo2 = JSON) の読み書きを受け持つ。
public sealed class AppSettings
{
    // 最近使ったメモ集の上限 (メニューは &1 … &0 の 10 件で番号を振る)。
    private const int RecentMax = 10;
    /// <summary>
    /// One shared options instance, so settings, boards and the license file are all written as
    /// indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string DefaultDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObrolinMemo-2");
    public static string DefaultBoardPath => Path.Combine(DefaultDataDir, "memos.kdmemo2");
    private static string SettingsPath => Path.Combine(DefaultDataDir, "settings.json");

    public int WindowWidth { get; set; } = 1280;
    public int WindowHeight { get; set; } = 800;
    public int WindowLeft { get; set; } = 100;
    public int WindowTop { get; set; } = 100;
    public bool WindowMaximized { get; set; }
    public string? LastOpenedFilePath { get; set; }
    public List<string> RecentFiles { get; set; } = new();

    public static AppSettings Load() => ReadJson<AppSettings>(SettingsPath) ?? new AppSettings();

    public void Save() => WriteJson(SettingsPath, this);

    // 最後に開いたファイルが残っていればそれを、無ければ既定のメモ集を開く。
    public string ResolveInitialBoardPath() =>
        !string.IsNullOrEmpty(LastOpenedFilePath) && File.Exists(LastOpenedFilePath)
            ? LastOpenedFilePath!
            : DefaultBoardPath;

    public void AddToRecent(string path)
    {
        // Matching ignores case, so "C:\A.kdmemo2" and "c:\a.kdmemo2" count as one entry: the old
        // spelling is removed and the new one moves to the front.
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        // Trimming happens after the insert: with 10 entries, a new path makes 11 and the oldest,
        // at index 10, is dropped.
        if (RecentFiles.Count > RecentMax) RecentFiles.RemoveRange(RecentMax, RecentFiles.Count - RecentMax);
    }

    // まだ無いファイルは空のメモ集として開き、最初の保存で書き出す。
    public static MemoBoard LoadBoard(string path) => ReadJson<MemoBoard>(path) ?? new MemoBoard();

    public static void SaveBoard(MemoBoard board, string path) => WriteJson(path, board);

    internal static T? ReadJson<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;

    internal static void WriteJson<T>(string path, T value)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name yields an empty directory, and CreateDirectory rejects an empty path,
        // hence the guard.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions));
    }
}
