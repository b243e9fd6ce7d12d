/*
 * The pharmacy program chosen on the automation settings page (Tebeos or Botanik), as the board's
 * "return to the program" button shows it: its name and the button's label. OneGetir brings that
 * program's window to the front: on Windows it finds the running process whose name or window
 * title holds the program's name and restores and focuses its main window through user32; on other
 * systems, or when the choice is the clipboard, or no such window runs, it says why not.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EczaneOtcFiyat.Api.Desktop.FiyatKoprusu;

public sealed record EczaneYazilimBilgisi(string Ad, string DonEtiketi);

/// <summary>Seçili eczane programı ve penceresini öne getirme.</summary>
public sealed class EczaneYazilimService(IEczaneOtomasyonFiyatService otomasyon)
{
    private const int SwRestore = 9;

    public EczaneYazilimBilgisi SeciliBilgi => otomasyon.SeciliTip switch
    {
        EczaneOtomasyonTipi.Botanik => new("Botanik", "Botanik'e Dön"),
        EczaneOtomasyonTipi.GenelYapistir => new("Eczane programı", "Programa Dön"),
        _ => new("Tebeos", "Tebeos'a Dön"),
    };

    public (bool Ok, string? Mesaj) OneGetir()
    {
        if (otomasyon.SeciliTip == EczaneOtomasyonTipi.GenelYapistir)
            return (false, "Ayarlarda bir eczane programı seçili değil (yalnız panoya kopyalama).");
        var ad = SeciliBilgi.Ad;
        if (!OperatingSystem.IsWindows())
            return (false, $"{ad} penceresi yalnızca Windows'ta öne getirilebilir.");

        foreach (var surec in Process.GetProcesses())
        {
            using (surec)
            {
                try
                {
                    if (surec.MainWindowHandle == IntPtr.Zero
                        || !(surec.ProcessName.Contains(ad, StringComparison.OrdinalIgnoreCase)
                             || surec.MainWindowTitle.Contains(ad, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    ShowWindow(surec.MainWindowHandle, SwRestore);
                    return SetForegroundWindow(surec.MainWindowHandle)
                        ? (true, null)
                        : (false, $"{ad} penceresi öne getirilemedi.");
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Süreç kapanmış ya da erişilemiyor; sonrakine geç.
                }
            }
        }

        return (false, $"{ad} açık değil.");
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}
