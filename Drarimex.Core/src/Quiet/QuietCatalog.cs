/*
 * Defines the fixed list of tweaks that Quiet Windows offers, and a lookup by id. Each tweak names
 * registry values by a key path and a value name, together with the number that counts as quiet.
 * QuietWindows writes, checks and removes exactly these values. A value that appears in two tweaks
 * is changed by both, so undoing one tweak can put that value back while the other tweak still
 * needs it quiet.
 */
namespace Drarimex.Core.Quiet;

/// <summary>
/// The tweaks and what they would set. The one Windows does not let apps change (Widgets)
/// carries the words that tell the user where to turn it off instead.
/// </summary>
public static class QuietCatalog
{
    /// <summary>
    /// Several tweaks share this key, so each of them touches values that sit side by side under
    /// it.
    /// </summary>
    private const string Cdm = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    /// <summary>
    /// Shared by the Start, File Explorer, Copilot and Widgets tweaks.
    /// </summary>
    private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

    /// <summary>
    /// Each Id should be unique, because Find returns only the first match. Every value is quiet at
    /// 0 except DisableSearchBoxSuggestions, which is quiet at 1, so IsQuiet checks that one
    /// against 1. Only the widgets tweak carries IfRefused text.
    /// </summary>
    public static readonly IReadOnlyList<QuietTweak> All = new[]
    {
        new QuietTweak("start-ads", "Ads and suggestions in Start",
            "Apps Windows wants you to install, and \"recommended\" items in the Start menu.", new[]
        {
            new RegValue(Cdm, "SystemPaneSuggestionsEnabled", 0),
            new RegValue(Cdm, "SubscribedContent-338388Enabled", 0),
            new RegValue(Advanced, "Start_IrisRecommendations", 0),
        }),

        new QuietTweak("bing", "Web results in Start search",
            "Searching Start looks only on this PC: no Bing results, and quicker.", new[]
        {
            new RegValue(@"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1),
            new RegValue(@"Software\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", 0),
        }),

        new QuietTweak("tips", "Tips and \"finish setting up\" nags",
            "The pop-ups about getting more out of Windows, and tips after updates.", new[]
        {
            new RegValue(Cdm, "SoftLandingEnabled", 0),
            new RegValue(Cdm, "SubscribedContent-338389Enabled", 0),
            new RegValue(Cdm, "SubscribedContent-310093Enabled", 0),
            new RegValue(@"Software\Microsoft\Windows\CurrentVersion\UserProfileEngagement", "ScoobeSystemSettingEnabled", 0),
        }),

        new QuietTweak("lock-screen", "Ads on the lock screen",
            "Fun facts and promotions over your lock screen picture.", new[]
        {
            new RegValue(Cdm, "RotatingLockScreenOverlayEnabled", 0),
            new RegValue(Cdm, "SubscribedContent-338387Enabled", 0),
        }),

        new QuietTweak("settings-ads", "Suggestions in Settings",
            "Offers and suggested content inside the Settings app.", new[]
        {
            new RegValue(Cdm, "SubscribedContent-338393Enabled", 0),
            new RegValue(Cdm, "SubscribedContent-353694Enabled", 0),
            new RegValue(Cdm, "SubscribedContent-353696Enabled", 0),
        }),

        new QuietTweak("explorer-ads", "Ads in File Explorer",
            "OneDrive and Microsoft 365 offers at the top of File Explorer.", new[]
        {
            new RegValue(Advanced, "ShowSyncProviderNotifications", 0),
        }),

        new QuietTweak("ad-id", "Advertising ID",
            "Stops apps using an ID to show you ads based on what you do.", new[]
        {
            new RegValue(@"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0),
            new RegValue(@"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0),
        }),

        new QuietTweak("copilot", "Copilot on the taskbar",
            "Hides the Copilot button. You can still open Copilot from Start.", new[]
        {
            new RegValue(Advanced, "ShowCopilotButton", 0),
        }),

        new QuietTweak("widgets", "Widgets and news on the taskbar",
            "Hides the weather and news button that opens the Widgets board.", new[]
        {
            new RegValue(Advanced, "TaskbarDa", 0),
        }, IfRefused: "Windows doesn't let apps change this one. Right-click the taskbar › Taskbar settings › turn off Widgets."),

        new QuietTweak("game-dvr", "Background game recording",
            "Xbox Game Bar quietly records gameplay to keep the last moments. Off frees some performance; clips won't record until it's back on.", new[]
        {
            new RegValue(@"System\GameConfigStore", "GameDVR_Enabled", 0),
            new RegValue(@"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0),
        }),
    };

    /// <summary>
    /// Returns null for an unknown id. Ids are compared exactly, so "Bing" does not find "bing".
    /// </summary>
    public static QuietTweak? Find(string id) => All.FirstOrDefault(t => t.Id == id);
}
