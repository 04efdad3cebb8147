/*
 * Registers code-page encodings, applies application configuration, then runs MainForm until its
 * window closes.
 */
using System.Text;
using ObreRia;

namespace ObreRia;

static class Program
{
    [STAThread]
    static void Main()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
