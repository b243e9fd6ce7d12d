/*
 * Tests the state files the program keeps between runs. The theme choice lives in the real
 * app-data folder, so it is tested under a guard in one collection. Login preferences and the
 * automation choice are tested in a temporary folder. The tests check that values are normalised
 * when saved and that old, unknown or broken files load as defaults.
 */
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Auth;

namespace EczaneOtcFiyat.Tests.Shell;

/// <summary>
/// AppThemeService takes no path: it keeps app-theme.json in the real app-data folder. The guard
/// moves the user's file aside for the test and puts it back afterwards.
/// </summary>
public sealed class ThemeFileGuard : IDisposable
{
    public static string Path => System.IO.Path.Combine(DesktopAppBootstrap.GetAppDataDirectory(), "app-theme.json");
    /// <summary>
    /// Field initializers run before the constructor body, so the user's file is read here before
    /// the constructor deletes it.
    /// </summary>
    private readonly byte[]? _saved = File.Exists(Path) ? File.ReadAllBytes(Path) : null;

    /// <summary>
    /// Removing the file makes each test start from the defaults.
    /// </summary>
    public ThemeFileGuard() => File.Delete(Path);

    public void Dispose()
    {
        // Puts the user's file back, or removes the test's file if there was none before.
        if (_saved is null) File.Delete(Path);
        else File.WriteAllBytes(Path, _saved);
    }
}

/// <summary>
/// The theme test classes share this collection because they all touch the same real file. xUnit
/// does not run tests of one collection in parallel.
/// </summary>
[CollectionDefinition("app-theme.json")]
public class ThemeFileCollection;

[Collection("app-theme.json")]
public class AppThemeServiceTests
{
    [Fact]
    public void Setters_normalise_and_the_choice_survives_a_restart()
    {
        using var guard = new ThemeFileGuard();
        var theme = new AppThemeService();
        // With no file, the expected defaults are dark mode, emerald accent and touch density.
        Assert.Equal(new AppThemeState("dark", "emerald", "touch"), theme.Current);
        var changes = 0;
        theme.Changed += _ => changes++;

        theme.SetMode("LIGHT");
        theme.SetAccent("Ocean");
        theme.SetDensity("Normal");
        // Setting density to the value it already holds raises no event, which is why three
        // changes are expected for four calls.
        theme.SetDensity("normal");

        Assert.Equal(new AppThemeState("light", "ocean", "normal"), theme.Current);
        Assert.Equal(3, changes);
        // A fresh instance reads the file back, proving the choice was saved.
        Assert.Equal(theme.Current, new AppThemeService().Current);

        // An unknown value resets that setting to its default rather than keeping the previous
        // choice.
        theme.SetMode("mavi");
        theme.SetAccent("mor");
        theme.SetDensity("");
        Assert.Equal(new AppThemeState("dark", "emerald", "touch"), theme.Current);
    }

    /// <summary>
    /// Uppercase values are expected lowercased; unknown values fall back to defaults one setting
    /// at a time, and unreadable JSON yields all defaults.
    /// </summary>
    [Theory]
    [InlineData("""{"Mode":"LIGHT","Accent":"Crimson","Density":"NORMAL"}""", "light", "crimson", "normal")]
    [InlineData("""{"Mode":"gri","Accent":"mor","Density":"x"}""", "dark", "emerald", "touch")]
    [InlineData("{ bozuk", "dark", "emerald", "touch")]
    public void Load_normalises_the_file_or_falls_back_to_defaults(string json, string mode, string accent, string density)
    {
        using var guard = new ThemeFileGuard();
        // The guard has already deleted any file, so this content is all the service sees.
        File.WriteAllText(ThemeFileGuard.Path, json);

        Assert.Equal(new AppThemeState(mode, accent, density), new AppThemeService().Current);
    }
}

public class StoredChoicesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder,
    /// removed with its contents in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private string FilePath => Path.Combine(_dir, "giris-tercihi.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Codes_are_cleaned_kept_newest_first_capped_and_cleared_when_remember_is_off()
    {
        var store = new LoginPreferencesStore(FilePath);
        // " 1 234 " is stored as "1234". The next save of the same code keeps the saved pharmacy
        // name, since its name is null, while the mode becomes Staff.
        store.Save(LoginMode.Owner, " 1 234 ", "Ak Eczanesi", rememberCode: true);
        store.Save(LoginMode.Staff, "1234", null, rememberCode: true);

        var prefs = new LoginPreferencesStore(FilePath).Load();
        Assert.Equal(LoginMode.Staff, prefs.Mode);
        Assert.Equal(new SavedPharmacyCode("1234", "Ak Eczanesi"), Assert.Single(prefs.Codes));

        // After five more codes only the five newest remain, newest first, and "1234" drops off.
        foreach (var kod in new[] { "2", "3", "4", "5", "6" })
            store.Save(LoginMode.Staff, kod, null, rememberCode: true);
        Assert.Equal(["6", "5", "4", "3", "2"], store.Load().Codes.Select(c => c.Code));

        // Saving with rememberCode off clears the saved codes but still stores the mode.
        store.Save(LoginMode.Owner, "7", "x", rememberCode: false);
        prefs = store.Load();
        Assert.Equal((LoginMode.Owner, false), (prefs.Mode, prefs.RememberCode));
        Assert.Empty(prefs.Codes);
    }

    [Fact]
    public void Emails_are_lowercased_moved_to_front_forgotten_and_cleared()
    {
        var store = new LoginPreferencesStore(FilePath);
        // The email is trimmed and lowercased, and saving an existing address moves it to the
        // front.
        store.SaveEmail(" Ali@Ornek.TEST ", rememberEmail: true);
        store.SaveEmail("veli@ornek.test", rememberEmail: true);
        store.SaveEmail("ali@ornek.test", rememberEmail: true);
        Assert.Equal(["ali@ornek.test", "veli@ornek.test"], store.Load().Emails);

        // Forgetting ignores case, and turning remember off clears the whole list.
        store.ForgetEmail("ALI@ornek.test");
        Assert.Equal(["veli@ornek.test"], store.Load().Emails);

        store.SaveEmail("can@ornek.test", rememberEmail: false);
        Assert.Empty(store.Load().Emails);
    }

    /// <summary>
    /// The rows are: an older layout with a single pharmacyCode, "Patron" read as Owner with "1 2"
    /// and "12" merged and the blank code dropped, RememberCode off dropping codes, and broken JSON
    /// falling back to Owner with no codes.
    /// </summary>
    [Theory]
    [InlineData("""{"mode":"staff","pharmacyCode":"55 66"}""", LoginMode.Staff, "5566")]
    [InlineData("""{"Mode":"Patron","Codes":[{"Code":"1 2"},{"Code":"12"},{"Code":" "}]}""", LoginMode.Owner, "12")]
    [InlineData("""{"RememberCode":false,"Codes":[{"Code":"1"}]}""", LoginMode.Owner, "")]
    [InlineData("{ bozuk", LoginMode.Owner, "")]
    public void Load_cleans_old_and_broken_files(string json, LoginMode mode, string codes)
    {
        File.WriteAllText(FilePath, json);

        var prefs = new LoginPreferencesStore(FilePath).Load();

        Assert.Equal(mode, prefs.Mode);
        Assert.Equal(codes, string.Join(",", prefs.Codes.Select(c => c.Code)));
    }

    [Fact]
    public void Automation_choice_is_kept_in_its_file_and_an_unknown_value_falls_back_to_Tebeos()
    {
        var path = Path.Combine(_dir, "otomasyon.json");
        // With no file yet, the automation type defaults to Tebeos.
        var service = new EczaneOtomasyonFiyatService(path);
        Assert.Equal(EczaneOtomasyonTipi.Tebeos, service.SeciliTip);

        service.SetTip(EczaneOtomasyonTipi.Botanik);
        Assert.Equal(EczaneOtomasyonTipi.Botanik, new EczaneOtomasyonFiyatService(path).SeciliTip);

        // A type name the enum does not know falls back to Tebeos as well.
        File.WriteAllText(path, """{"Tip":"Bilinmeyen"}""");
        Assert.Equal(EczaneOtomasyonTipi.Tebeos, new EczaneOtomasyonFiyatService(path).SeciliTip);
    }
}
