/*
 * Covers shell pieces: settings saved and loaded as JSON, the Spanish dictionary shipped with the
 * app, and the seeded marble image generator.
 */
using Drarimex.Core.Localization;
using Drarimex.Core.Network;
using Drarimex.Core.Settings;
using Drarimex.Core.Visual;

namespace Drarimex.Core.Tests;

public class ShellTests : TempFolderTests
{
    [Fact]
    public void SettingsSurviveARoundTrip()
    {
        var store = new AppSettingsStore(Path.Combine(Dir, "settings.json"));
        var saved = new AppSettings { Side = "Creative", Language = "es", CloseToTray = false, LastUpdateCheck = new DateTimeOffset(2026, 6, 1, 9, 30, 0, TimeSpan.FromHours(2)) };

        store.Save(saved);

        // Equality holds across the save, the +2 hour offset included.
        Assert.Equal(saved, store.Load());
    }

    [Fact]
    public void MissingOrDamagedSettingsLoadTheDefaultsWithNoSide()
    {
        var file = Path.Combine(Dir, "settings.json");
        Assert.Null(new AppSettingsStore(file).Load().Side);

        File.WriteAllText(file, "{ \"CloseToTray\": fal");

        // A truncated file falls back to fresh defaults instead of throwing.
        Assert.Equal(new AppSettings(), new AppSettingsStore(file).Load());
    }

    [Fact]
    public void TheShippedSpanishDictionaryTranslatesLabelsTemplatesDatesRunsAndPages()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Drarimex.slnx"))) root = root.Parent!;
        Translator.UseDictionary(() => File.ReadAllText(Path.Combine(root.FullName, "Drarimex.App", "src", "Localization", "es.json")));

        // The language is static state, so the finally block sets English back for other tests.
        Translator.SetLanguage("es");
        try
        {
            Assert.Equal("Tus juegos de un vistazo", Translator.T("Your games at a glance"));
            // Sentences with numbers and dates are translated as templates that keep the values.
            Assert.Equal("Última comprobación: hace 3 horas.", Translator.T("Last checked 3 hours ago."));
            Assert.Equal("Actualizado el 18 de diciembre de 2026", Translator.T("Updated 18 December 2026"));
            Assert.Equal(["Elige tu ", "lado"], Translator.Pair(["Choose your ", "side"]));
            // A page's fixed text, a view model's sentence with its values, and a sentence Core hands a page.
            Assert.Equal("VOLVER A ANALIZAR", Translator.T("SCAN AGAIN"));
            Assert.Equal("jitter de 4 ms · 2% de pérdida", Translator.T("jitter 4 ms · 2% lost"));
            Assert.Equal("Señal débil (30%)", Translator.T(Wifi.Check(new WifiLink("Casa", 5180, 30, 0, 0, ""), null)[0].Title));
        }
        finally { Translator.SetLanguage("en"); }

        Assert.Equal("Your games at a glance", Translator.T("Your games at a glance"));
    }

    [Fact]
    public void MarbleIsTheSameForTheSameSeed()
    {
        var a = MarbleGenerator.Generate(64, 36, null);

        // Four bytes per pixel for a 64 × 36 image.
        Assert.Equal(64 * 36 * 4, a.Length);
        Assert.Equal(a, MarbleGenerator.Generate(64, 36, null));
        Assert.NotEqual(a, MarbleGenerator.Generate(64, 36, 7));
        // The fourth byte of every pixel is 255.
        Assert.All(Enumerable.Range(0, 64 * 36), i => Assert.Equal(255, a[i * 4 + 3]));
    }
}
