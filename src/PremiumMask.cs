namespace EdgeOS.App;

using System.Text.Json.Nodes;

/// <summary>Tier-aware views of a settings document for the web picker.</summary>
internal static class PremiumMask
{
    public const string DefaultTheme = "zinc";
    public const string DefaultAccent = "#8b5cf6";

    static readonly string[] LayoutKeys = { "desktop", "widget", "desktopPortrait", "widgetPortrait" };
    static readonly string[] PremiumWidgets = { "button", "folder", "video" };
    static readonly HashSet<string> LookKeys = new()
    {
        "bgAlpha", "borderColor", "borderAlpha", "accent", "text",
        "image", "imageFit", "imagePos", "imageX", "imageY", "blur", "imageLast", "live", "we",
    };
    // Part-level colour keys carried by an item style (item.style.layout.props[partKey]).
    static readonly string[] PartColourKeys = { "color", "boxBg", "boxBorder", "iconColor", "itemBg", "itemText", "itemBorder" };
    static readonly string[] Accents =
    {
        "#8b5cf6", "#6366f1", "#3b82f6", "#0ea5e9", "#06b6d4", "#10b981", "#84cc16",
        "#f59e0b", "#f97316", "#ef4444", "#f43f5e", "#ec4899", "#d946ef", "#ffffff",
    };
    // With these, a front end reads as designed theming, so it survives the free mask.
    static readonly (string Key, JsonNode[] Values)[][] DesignedLooks =
    {
        // Solid white card.
        new[] { ("bg", V("#ffffff")), ("bgAlpha", V(8)), ("text", V("#ffffff")) },
        // Clear glass with any accent as a border.
        new[] { ("bg", V("#000000")), ("borderColor", Accents.Select(a => (JsonNode)JsonValue.Create(a)!).ToArray()) },
        // Clear glass.
        new[] { ("bg", V("#000000")) },
        // Photo with a dark downward fade and white text.
        new[] { ("text", V("#ffffff")), ("overlay", V("fade")), ("overlayDir", V("down")), ("overlayColor", V("#000000")), ("overlayStrength", V(80)), ("overlayReach", V(70)) },
        // Default zinc light mode.
        new[] { ("bg", V("#f4f4f5")), ("text", V("#18181b")), ("accent", V("#18181b")) },
    };

    static JsonNode[] V(string s) => new JsonNode[] { JsonValue.Create(s)! };
    static JsonNode[] V(int n) => new JsonNode[] { JsonValue.Create(n)! };

    /// <summary>The keys of the largest designed look that the object matches in full.</summary>
    static HashSet<string> DesignedKeys(JsonObject o)
    {
        var keys = new HashSet<string>();
        foreach (var look in DesignedLooks)
            if (look.Length > keys.Count
                && look.All(p => o[p.Key] is { } v && p.Values.Any(a => a.ToJsonString() == v.ToJsonString())))
                keys = look.Select(p => p.Key).ToHashSet();
        return keys;
    }

    /// <summary>The document with every feature the tier may not use stripped (for the web picker).</summary>
    public static JsonObject View(JsonObject doc, Tier tier)
    {
        bool canPages = Can(tier, "layout.pages"), canLooks = Can(tier, "appearance.custom");
        bool canPlace = Can(tier, "looks.placement"), canWidgets = Can(tier, "widgets.premium");
        // The obs entry is dropped before the all-unlocked early return, so a tier with every
        // other feature still loses it without streaming.
        if (!Can(tier, "widgets.streaming")
            && doc["widgets"] is JsonObject wOb) wOb.Remove("obs");
        // Runs before the early return for the same reason. Premium widgets are stripped here,
        // separately from the per-layout masking below.
        ViewDraftWidgets(doc["widgets"], tier);
        if (canPages && canLooks && canPlace && canWidgets) return doc;

        // A locked appearance section shows the free theme.
        if (!canLooks && doc["appearance"] is JsonObject ap)
        {
            ap["theme"] = DefaultTheme;
            ap["accent"] = DefaultAccent;
            ap.Remove("themeColors");
            // accentCustom is blanked rather than removed, so a picker that reads the key still
            // finds it, but only if it was already present.
            if (ap.ContainsKey("accentCustom")) ap["accentCustom"] = "";
            if (ap["dashboard"] is JsonObject db) MaskLook(db, canvas: true);
        }
        if (!canLooks && doc["widgetStyle"] is JsonObject ws)
            foreach (var (_, n) in ws) if (n is JsonObject o) MaskLook(o);

        if (doc["profiles"] is JsonArray profiles)
            foreach (var p in profiles.OfType<JsonObject>())
                foreach (var key in LayoutKeys)
                    if (p[key] is JsonObject L) MaskLayout(L, canPages, canLooks, canPlace, canWidgets);
        return doc;
    }

    /// <summary>The widget part of a draft for the board. A design a free tier cannot
    /// reach views as none, and its kept value goes back over any stored copy on save.</summary>
    public static JsonNode ViewDraftWidgets(JsonNode widgets, Tier tier)
    {
        if (!Can(tier, "widgets.premium") && widgets is JsonObject o)
            foreach (var k in PremiumWidgets) o.Remove(k);
        return widgets;
    }

    /// <summary>The per-widget style part of a draft for the board. A free tier views each
    /// style masked, and the kept value goes back over the stored one on save.</summary>
    public static JsonNode ViewDraftStyle(JsonNode widgetStyle, Tier tier)
    {
        if (Can(tier, "appearance.custom") || widgetStyle is not JsonObject ws) return widgetStyle;
        foreach (var (_, n) in ws)
            if (n is JsonObject o) MaskLook(o);
        return ws;
    }

    /// <summary>The layout part of a draft for the board. A locked feature views as its
    /// free off state and its kept value goes back over the stored one on save.</summary>
    public static JsonNode ViewDraftLayout(JsonNode layout, Tier tier)
    {
        if (layout is JsonObject o) MaskLayout(o, Can(tier, "layout.pages"),
            Can(tier, "appearance.custom"), Can(tier, "looks.placement"),
            Can(tier, "widgets.premium"));
        return layout;
    }

    /// <summary>Free view of one layout: locked extra pages go, premium widgets lose their
    /// options, locked placement keeps only an item's layout, and locked looks are masked.</summary>
    static void MaskLayout(JsonObject L, bool pages, bool looks, bool placement, bool widgets)
    {
        // Removing the pages array leaves the root layout as the only page, because Pages always
        // yields L first.
        if (!pages) L.Remove("pages");                          // the page stack: one page
        if (!widgets)
            foreach (var pg in Pages(L))                        // premium widgets on every page
                foreach (var it in Items(pg))
                    if (IsPremiumWidget(it)) it.Remove("options");

        if (!placement)                                         // per-widget style, layout kept
            foreach (var it in Items(L))
            {
                if (it["style"] is not JsonObject st) continue;
                // Only the style's layout survives locked placement. The look keys inside that
                // layout are masked further down only when looks are locked too.
                foreach (var k in st.Select(kv => kv.Key).Where(k => k != "layout").ToList()) st.Remove(k);
            }

        if (looks) return;
        foreach (var it in Items(L))
            if (it["style"] is JsonObject st) MaskLook(st);
        foreach (var bg in Bars(L))
        {
            if (bg["look"] is JsonObject lk) MaskLook(lk);
            // Only a bar background of "none" stays on a free view.
            if (bg.ContainsKey("bg") && !IsNone(bg["bg"])) bg.Remove("bg");
        }
        foreach (var pagex in Pages(L))
            if (pagex["background"] is JsonObject pbg)
            {
                MaskLook(pbg, canvas: true);
                // An emptied page background is removed rather than left as an empty object.
                if (pbg.Count == 0) pagex.Remove("background");
            }
    }

    /// <summary>A look with its Pro keys removed, bar those of a designed look it matches in
    /// full, and with its part and element colour overrides removed. A page background is
    /// judged by the canvas rules.</summary>
    static void MaskLook(JsonObject o, bool canvas = false)
    {
        var designed = DesignedKeys(o);
        // The keys are copied to a list first because removing from a JsonObject while enumerating
        // it throws.
        foreach (var k in o.Select(kv => kv.Key).ToList())
            if (IsPro(k, o[k]!, canvas) && !designed.Contains(k)) o.Remove(k);
        if (o["layout"] is { } lyt && lyt["props"] is JsonObject props)
            foreach (var (_, node) in props)
                if (node is JsonObject part)
                    foreach (var ck in PartColourKeys) part.Remove(ck);
        // Element colour overrides are removed whatever the tier's designed look, unlike the
        // top-level keys above.
        ElementColours(o, (el, c) => el.Remove(c));
    }

    /// <summary>Walks a look's per-element colour overrides (look.elements[partKey][colourKey]).</summary>
    static void ElementColours(JsonObject? look, Action<JsonObject, string> each)
    {
        if (look?["elements"] is not JsonObject els) return;
        foreach (var (_, node) in els)
            if (node is JsonObject el) foreach (var ck in PartColourKeys) if (el.ContainsKey(ck)) each(el, ck);
    }

    /// <summary>Free save: keep what the account already has for anything its tier may not
    /// set; a lock on the wire is never a write.</summary>
    public static void KeepSet(JsonObject patch, JsonObject stored, Tier tier)
    {
        // Must run before the premium-widget block, since both edit the same patch widgets object.
        if (!Can(tier, "widgets.streaming") && patch["widgets"] is JsonObject macros)
        {
            // The account's obs macros go back, untouched, over any the picker sent.
            if (stored["widgets"]?["obs"] is { } streaming) macros["obs"] = streaming.DeepClone();
            else macros.Remove("obs");
        }
        if (!Can(tier, "widgets.premium") && patch["widgets"] is JsonObject wo)
            foreach (var k in PremiumWidgets)
            {
                // A premium widget the account never had is dropped from the patch, so a free save
                // cannot add one.
                if (stored["widgets"]?[k] is { } w) wo[k] = w.DeepClone();
                else wo.Remove(k);
            }
        if (Can(tier, "appearance.custom")) return;
        if (patch["appearance"] is JsonObject app)
        {
            // Theme and accent keys are removed from the patch, so the stored values are left as
            // they are and are not overwritten with the free defaults the picker showed.
            app.Remove("themeColors");
            app.Remove("accentCustom");
            app.Remove("theme");
            app.Remove("accent");
            if (app.ContainsKey("dashboard"))
            {
                var inner = KeepLook(app["dashboard"] as JsonObject,
                    stored["appearance"]?["dashboard"] as JsonObject, canvas: true);
                if (inner is null) app.Remove("dashboard"); else app["dashboard"] = inner;
            }
        }
        // The merge covers the union of sent and stored keys, so a style the picker omitted still
        // gets its stored Pro parts back.
        if (patch.ContainsKey("widgetStyle"))
        {
            // A non-object widgetStyle in the patch is treated as empty, and stored styles are
            // rebuilt from their kept parts.
            var sent = patch["widgetStyle"] as JsonObject ?? new JsonObject();
            var had = stored["widgetStyle"] as JsonObject ?? new JsonObject();
            var keep = new JsonObject();
            foreach (var k in sent.Select(kv => kv.Key).Union(had.Select(kv => kv.Key)).ToList())
            {
                var merged = KeepLook(sent[k] as JsonObject, had[k] as JsonObject);
                if (merged is not null) keep[k] = merged;
            }
            patch["widgetStyle"] = keep;
        }
    }

    /// <summary>Free save of a named world: keep what the stored world already has for any feature its
    /// tier may not set, so the rest of the world saves and nothing locked is taken. A locked
    /// feature is never a write.</summary>
    public static void KeepProfile(JsonObject profile, JsonObject stored, Tier tier)
    {
        bool pages = Can(tier, "layout.pages"), looks = Can(tier, "appearance.custom"),
             placement = Can(tier, "looks.placement"), widgets = Can(tier, "widgets.premium");
        // Nothing is locked, so the profile saves exactly as sent.
        if (pages && looks && placement && widgets) return;
        foreach (var key in LayoutKeys)
            if (profile[key] is JsonObject L)
                KeepLayout(L, stored?[key] as JsonObject, pages, looks, placement, widgets);
    }

    /// <summary>Locked feature on one world's layout goes back to the account's copy, on save.</summary>
    static void KeepLayout(JsonObject L, JsonObject? had, bool pages, bool looks, bool placement, bool widgets)
    {
        if (!pages)
        {
            // Locked: the world carries the account's page stack.
            if (had?["pages"] is { } pg) L["pages"] = pg.DeepClone();
            else L.Remove("pages");
        }
        if (!widgets)
        {
            // Locked: premium widgets stay only where the account already has the same widget,
            // and they take its stored options.
            var old = had == null ? new Dictionary<string, JsonObject>()
                : ById(Pages(had).SelectMany(Items));
            foreach (var kv in Pages(L).ToList())
                if (kv["items"] is JsonArray arr)
                    for (var i = arr.Count - 1; i >= 0; i--)
                        if (arr[i] is JsonObject it && IsPremiumWidget(it))
                        {
                            var id = Id(it);
                            if (id != null && old.TryGetValue(id, out var was)
                                && was["widget"]?.ToJsonString() == it["widget"]?.ToJsonString())
                            {
                                if (was["options"] is { } op) it["options"] = op.DeepClone();
                                else it.Remove("options");
                            }
                            else arr.RemoveAt(i);
                        }
        }

        // Locked: an item keeps its own layout and takes the rest of its style from the stored item.
        var oldItems = had == null ? new Dictionary<string, JsonObject>() : ById(Items(had));
        if (!placement)
            foreach (var it in Items(L))
            {
                var st = new JsonObject();
                if (it["style"]?["layout"] is { } lay) st["layout"] = lay.DeepClone();
                var theme = StoredStyle(it, ref oldItems);
                if (theme != null)
                    foreach (var (k, v) in theme)
                        if (k != "layout" && v != null) st[k] = v.DeepClone();
                // An item that had no style and gains nothing keeps no style key. Otherwise it is
                // always rewritten, even as an empty object.
                if (st.Count == 0 && it["style"] == null) it.Remove("style"); else it["style"] = st;
            }

        // Locked: looks keep their free parts and take the Pro parts back from the account.
        if (looks) return;
        foreach (var it in Items(L))
        {
            // Runs after the placement block, so with both locked this merges the already-rebuilt
            // style against the stored one.
            var st = KeepLook(it["style"] as JsonObject, StoredStyle(it, ref oldItems));
            if (st is null) it.Remove("style"); else it["style"] = st;
        }
        var oldBars = had == null ? new Dictionary<string, JsonObject>() : ById(Bars(had));
        foreach (var bg in Bars(L))
        {
            var was = Id(bg) is { } key && oldBars.TryGetValue(key, out var b) ? b : null;
            var bk = KeepLook(bg["look"] as JsonObject, was?["look"] as JsonObject);
            if (bk is null) bg.Remove("look"); else bg["look"] = bk;
            if (bg.ContainsKey("bg") && !IsNone(bg["bg"])) bg.Remove("bg");
            // A free bar background is always none. A stored non-none background comes back, and
            // otherwise the sent none stays.
            if (was?["bg"] is { } wasBg && !IsNone(wasBg) && !bg.ContainsKey("bg")) bg["bg"] = wasBg.DeepClone();
        }
        var pagesList = Pages(L).ToList();
        var hadPages = had == null ? new List<JsonObject>() : Pages(had).ToList();
        // Page backgrounds by position; with pages locked, only the root's own.
        bool oneOnly = !pages;
        // Pages match by position, not by id, so reordering pages pairs each background with the
        // stored one at that index. With pages locked, only index 0 is handled.
        for (int i = 0; i < (oneOnly ? Math.Min(1, pagesList.Count) : pagesList.Count); i++)
        {
            var bk = KeepLook(pagesList[i]["background"] as JsonObject,
                i < hadPages.Count ? hadPages[i]["background"] as JsonObject : null, canvas: true);
            // An empty merge is removed so no empty background object is stored.
            if (bk is null || bk.Count == 0) pagesList[i].Remove("background");
            else pagesList[i]["background"] = bk;
        }
    }

    /// <summary>The sent look's free parts, with the stored look's Pro parts and colour
    /// overrides laid back over it.</summary>
    static JsonObject? KeepLook(JsonObject? sent, JsonObject? had, bool canvas = false)
    {
        var result = sent?.DeepClone() as JsonObject;
        // The sent copy is masked first, so no Pro key from the wire survives. Pro values only
        // ever come from the stored look.
        if (result != null) MaskLook(result, canvas);
        if (had is null) return result;
        var hadFree = (JsonObject)had.DeepClone();
        MaskLook(hadFree, canvas);
        // On a page background, a stored picture or movie comes back only while the colour
        // and image still match the stored ones.
        bool wpOk = result?["bg"].Mk() == hadFree["bg"].Mk() && result?["image"].Mk() == hadFree["image"].Mk();
        foreach (var (k, v) in had)
            if (IsPro(k, v!, canvas) && v is not null && !hadFree.ContainsKey(k)
                && !(result?.ContainsKey(k) ?? false)
                && !(canvas && !wpOk && k is "live" or "we" or "image"))
                (result ??= new())[k] = v.DeepClone();
        // Stored part colours overwrite those sent, but only where the result keeps a layout
        // object.
        if (had["layout"]?["props"] is JsonObject hadProps && result?["layout"] is JsonObject lyt)
        {
            var props = lyt["props"] as JsonObject ?? new JsonObject();
            foreach (var (part, node) in hadProps)
                if (node is JsonObject p)
                    foreach (var ck in PartColourKeys)
                        if (p[ck] is { } c)
                            (props[part] as JsonObject ?? (props[part] = new JsonObject()) as JsonObject)![ck] = c.DeepClone();
            if (props.Count > 0) lyt["props"] = props;
        }
        // Element colours come back only when a result exists; if nothing was sent and the stored
        // look had no Pro keys, they are lost.
        if (had["elements"] is JsonObject && result != null)
            ElementColours(had, (he, c) =>
            {
                var els = result["elements"] as JsonObject ?? (result["elements"] = new JsonObject()) as JsonObject;
                var p = els![he.GetPropertyName()] as JsonObject ?? (els[he.GetPropertyName()] = new JsonObject()) as JsonObject;
                p![c] = he[c]!.DeepClone();
            });
        return result;
    }

    static IEnumerable<JsonObject> Items(JsonObject L) =>
        L["items"] as JsonArray is { } a ? a.OfType<JsonObject>() : Enumerable.Empty<JsonObject>();

    /// <summary>A layout itself then its other pages, in page order.</summary>
    static IEnumerable<JsonObject> Pages(JsonObject L)
    {
        yield return L;
        foreach (var p in L["pages"] as JsonArray is { } pages ? pages.OfType<JsonObject>() : Enumerable.Empty<JsonObject>())
            yield return p;
    }

    static IEnumerable<JsonObject> Bars(JsonObject L)
    {
        foreach (var b in L["bars"] as JsonArray is { } bars ? bars.OfType<JsonObject>() : Enumerable.Empty<JsonObject>())
            yield return b;
        if (L["bar"] is JsonObject one) yield return one;
    }

    static string? Id(JsonObject o) =>
        o["id"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    static Dictionary<string, JsonObject> ById(IEnumerable<JsonObject> list)
    {
        var map = new Dictionary<string, JsonObject>();
        // With duplicate ids, the later object wins.
        foreach (var o in list) { var id = Id(o); if (id != null) map[id] = o; }
        return map;
    }

    /// <summary>The stored style of the item with the same id, if any.</summary>
    static JsonObject? StoredStyle(JsonObject it, ref Dictionary<string, JsonObject> hadItems)
    {
        var id = Id(it);
        return id != null && hadItems.TryGetValue(id, out var was) ? was["style"] as JsonObject : null;
    }

    /// <summary>Serialises a node so two of them compare, null counting as its absence.</summary>
    internal static string Mk(this JsonNode? n) => n?.ToJsonString() ?? "";

    /// <summary>True when the tier may use a feature: a feature not on the list is open to all,
    /// else an entry for it must sit at or below the tier.</summary>
    static bool Can(Tier tier, string feature) =>
        !Features.All.Any(f => f.Id == feature) || Features.All.Any(f => f.Id == feature && f.Tier <= tier);

    /// <summary>The widget kinds above Free: buttons, folders and video frames.</summary>
    static bool IsPremiumWidget(JsonObject it) =>
        it["widget"] is JsonValue v && v.TryGetValue<string>(out var k) && PremiumWidgets.Contains(k);

    /// <summary>A colour that is none: no border, or none behind.</summary>
    static bool IsNone(JsonNode v) => v is JsonValue jv && jv.TryGetValue<string>(out var s) && s == "none";

    static bool IsProLook(string key, JsonNode v) =>
        LookKeys.Contains(key)                                   // picture pipeline
        || key.StartsWith("overlay", StringComparison.Ordinal)   // wallpaper fill
        || (key == "bg" && !IsNone(v));

    static bool IsWallpaperUrl(JsonNode? v) => v is JsonValue jv && jv.TryGetValue<string>(out var s)
        && (s.StartsWith("/we/", StringComparison.Ordinal) || s.StartsWith("/we-still/", StringComparison.Ordinal));

    static bool IsProCanvas(string key, JsonNode v) =>
        key is "live" or "we" || key.StartsWith("overlay", StringComparison.Ordinal)
        || (key == "image" && IsWallpaperUrl(v)) || (key == "imageLast" && IsWallpaperUrl(v?["image"]));

    static bool IsPro(string key, JsonNode v, bool canvas) => canvas ? IsProCanvas(key, v) : IsProLook(key, v);
}
