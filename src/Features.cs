using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>
/// What each tier unlocks. This is the one list of features and their price, so the
/// Settings page and the code can never disagree about what a tier gets.
///
/// Anything missing from this list is Free. Anything that unlocks later is added
/// here and nowhere else.
/// </summary>
static class Features
{
    /// <summary>
    /// Where an entry sits in this list sets only its place in Table. The Tier field alone decides
    /// access. Enabled compares tiers by enum order, so Pro must sort above Free.
    /// </summary>
    public static readonly (string Id, Tier Tier, string Label, string Info)[] All =
    {
        // Free — the dashboard, the widget mode, and the basics
        ("mode.desktop", Tier.Free, "Desktop Mode dashboard", ""),
        ("mode.widget", Tier.Free, "Widget Mode", "EdgeOS as an iCUE widget on the Edge."),
        ("widgets.builtin", Tier.Free, "Built-in widgets", ""),
        ("widgets.custom", Tier.Free, "Custom widgets", "Import your own widgets."),
        ("profiles.default", Tier.Free, "Default profile", ""),
        ("layout.edit", Tier.Free, "Edit layouts", ""),
        ("layouts.share", Tier.Free, "Share layouts", "Export / import a file or a share code."),
        // The whole skins feature is free; only Premium colours and backgrounds
        // inside a skin need Premium.
        ("skins", Tier.Free, "Skins", "Install, apply and export .edgeskin files. Premium colours and backgrounds in a skin need Premium."),

        // Pro — maintained against real apps, so it keeps costing money
        ("widgets.streaming", Tier.Pro, "Streaming widgets", "OBS Studio and Twitch widgets."),
        ("widgets.steam", Tier.Pro, "Steam Launcher", "Your Steam games on the Edge: their art, playtime and one-tap launch."),
        ("widgets.premium", Tier.Pro, "Custom button, Folder and Video", "Multi-step buttons, folders of buttons and looping videos on your Edge."),
        ("profiles.custom", Tier.Pro, "More profiles", "Gaming, Work, Streaming, Minimal and your own."),
        ("automation", Tier.Pro, "Profile automation", "Switch profiles by app or time of day."),
        ("layout.pages", Tier.Pro, "Layout Pages", ""),
        ("layouts.saved", Tier.Pro, "Saved layouts", ""),
        ("appearance.custom", Tier.Pro, "Themes and accent colours", "Free uses the default theme and accent. Dashboard and page backgrounds are free."),
        ("looks.placement", Tier.Pro, "Customize for this layout", ""),
        ("performance", Tier.Free, "Performance", "Pause or stop EdgeOS while you play."),
        ("integrations", Tier.Pro, "Integrations", "Wallpaper Engine and other connected apps."),

        // Pro — and the honest caveat lives here, next to the feature
        ("virtualdeck", Tier.Pro, "Virtual Stream Deck", "EdgeOS as a Stream Deck device in the Elgato Stream Deck app."),
        ("widgets.icueHost", Tier.Pro, "iCUE widgets (Elgato Marketplace)", "Import .icuewidget files, such as widgets from the Elgato Marketplace, and run them on your Edge. This may stop working if Elgato changes how iCUE widgets are built."),
    };

    /// <summary>How many profiles Free has.</summary>
    public const int FreeMaxProfiles = 1;

    /// <summary>The Feature ids a given tier has.</summary>
    public static JsonArray Enabled(Tier tier) => new(All.Where(f => f.Tier <= tier).Select(f => (JsonNode)f.Id).ToArray());

    /// <summary>Everything, with its tier and its label, for the feature table.</summary>
    public static JsonArray Table() => new(All.Select(f => (JsonNode)new JsonObject
    {
        // Ids are what the rest of the code checks, so renaming one changes what a tier unlocks.
        ["id"] = f.Id,
        ["tier"] = f.Tier.ToString().ToLowerInvariant(),
        ["label"] = f.Label,
        ["info"] = f.Info,
    }).ToArray());
}
