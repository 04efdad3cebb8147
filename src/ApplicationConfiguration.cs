namespace ObreRia;

// .NET 6 以降の WinForms SDK が生成する ApplicationConfiguration を、net48 向けに同じ内容で置く。
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
