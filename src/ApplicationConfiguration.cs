namespace FennoRio.TcpTweaker;

/// <summary>
/// The start-up configuration the Windows Forms SDK generates on .NET 6 and later; on .NET
/// Framework the project holds it.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
