using Comfort.Core.Kw1281;
using Comfort.Core.Localization;

namespace Comfort.Core.Tests;

public sealed class LocalizationTests : IDisposable
{
    /// <summary>
    /// One shared instance for every test, so each test sets its own language and Dispose resets
    /// it.
    /// </summary>
    private static LocalizationManager Loc => LocalizationManager.Instance;

    // Back to the start state: code "ru" and no texts, so every T gives its fallback.
    public void Dispose() => Loc.SetLanguage("ru", Path.Combine(AppContext.BaseDirectory, "no-such-folder"));

    [Fact]
    public void T_TakesTheLanguageFile_ThenTheFallback_ThenTheKey()
    {
        Loc.SetLanguage("ru", AppDataPaths.Lang);

        Assert.Equal("Передняя левая дверь (42)", Loc.T("readByAddress.controller42"));
        // A key found in the language file wins over the fallback.
        Assert.Equal("Не подключено", Loc.T("status.notconnected", "Not connected"));
        // A missing key gives the fallback, and without one the key itself.
        Assert.Equal("fallback", Loc.T("no.such.key", "fallback"));
        Assert.Equal("no.such.key", Loc.T("no.such.key"));
    }

    [Fact]
    public void SetLanguage_SwitchesTheTexts_AndTellsLanguageChanged()
    {
        Loc.SetLanguage("ru", AppDataPaths.Lang);
        var proxy = new LocProxy("status.connect");
        var changed = new List<string>();
        // Switching the language must raise exactly one change, for Value, so bound texts refresh.
        proxy.PropertyChanged += (_, e) => changed.Add(e.PropertyName!);

        Loc.SetLanguage("en", AppDataPaths.Lang);

        Assert.Equal(["Value"], changed);
        Assert.Equal("en", Loc.CurrentLanguageCode);
        Assert.Equal("Connect", proxy.Value);
    }

    [Fact]
    public void GetAvailableLanguages_ListsEachFileByItsName()
    {
        var languages = Loc.GetAvailableLanguages(AppDataPaths.Lang);

        // The order is asserted: en before ru, each named by its own file.
        Assert.Equal(["en English", "ru Русский"], languages.Select(l => l.Code + " " + l.Name));
    }

    [Theory]
    [InlineData("ru", "Неверное кодирование блока управления", "Неправдоподобный сигнал; периодическая")]
    [InlineData("en", "Control module incorrectly coded", "Implausible signal; intermittent")]
    public void FaultCodes_AreDescribedInTheCurrentLanguage(string lang, string code, string status)
    {
        Loc.SetLanguage(lang, AppDataPaths.Lang);

        // The descriptions come from the language that is current when the block is parsed.
        var fault = Assert.Single(FaultCodeReader.Parse("Fault codes:\n    01044 - 27-10\n", out _));

        Assert.Equal(code, fault.CodeDescription);
        Assert.Equal(status, fault.StatusDescription);
    }

    [Theory]
    [InlineData("ECU: 1C0959799C  46 Komfortgeraet HLO 0001", "ru", "Блок комфорта 1C0 — группа 1")]
    [InlineData("ECU: 1J0959799AJ 46 Komfortgeraet HLO 0001", "en", "Comfort module 1J0 - group 1")]
    public void GroupDefinitions_LoadForEachFamily(string ecuLine, string lang, string title)
    {
        // The family is taken from the part number on the ECU line (1C0 or 1J0), and groups are
        // looked up by number.
        var defs = GroupDefinitionsCatalog.TryLoad(GroupDefinitionsCatalog.MatchModuleKey(ecuLine), lang);

        Assert.Equal(title, defs![1].Title);
    }
}
