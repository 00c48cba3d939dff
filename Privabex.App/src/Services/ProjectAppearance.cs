namespace Privabex.App.Services;

/// <summary>
/// The color and icon palettes for projects. The project pickers and the icon
/// resolvers all read from here, so colors and symbols stay consistent.
/// </summary>
public static class ProjectAppearance
{
    /// <summary>
    /// The default symbol. A stored value that maps to nothing resolves to this.
    /// </summary>
    public const string DefaultIconSymbol = "folder.fill";

    /// <summary>The emoji shown for a symbol that is not known.</summary>
    public const string DefaultEmoji = "📁";

    /// <summary>Named palette: display label → hex color (Apple system palette).</summary>
    public static readonly IReadOnlyList<(string Name, string Hex)> Colors =
    [
        ("red", "#FF3B30"),
        ("orange", "#FF9500"),
        ("yellow", "#FFCC00"),
        ("green", "#34C759"),
        ("mint", "#00C7BE"),
        ("teal", "#30B0C7"),
        ("cyan", "#32ADE6"),
        ("blue", "#007AFF"),
        ("indigo", "#5856D6"),
        ("purple", "#AF52DE"),
        ("pink", "#FF2D55"),
        ("brown", "#A2845E"),
        ("gray", "#8E8E93"),
    ];

    /// <summary>
    /// One row of the project icon catalog: the stored <c>symbol</c> key, the
    /// <c>emoji</c> shown for it, and the search <c>keywords</c> used by
    /// <see cref="SuggestedIcons"/>.
    /// </summary>
    public sealed record IconEntry(string Symbol, string Emoji, string[] Keywords);

    /// <summary>
    /// The icon catalog, in picker order.
    /// </summary>
    public static readonly IReadOnlyList<IconEntry> IconEntries =
    [
        // Dumb defaults — placed first so new users see generic picks.
        new("folder.fill",                "📁", ["folder", "files", "documents", "organize", "general", "default", "misc", "miscellaneous"]),
        new("star.fill",                  "⭐️", ["star", "favorite", "important", "priority", "wishlist", "top", "rated", "best"]),
        new("heart.fill",                 "❤️", ["heart", "love", "favorite", "health", "wellness", "care", "valentine", "relationship"]),
        new("flag.fill",                  "🚩", ["flag", "goals", "milestone", "target", "quarterly", "annual", "objective"]),
        new("bookmark.fill",              "🔖", ["bookmark", "saved", "reference", "later", "read", "watch"]),
        new("tag.fill",                   "🏷️", ["tag", "label", "price", "deal", "sale", "discount", "category"]),
        new("pin.fill",                   "📌", ["pin", "pinned", "location", "important", "remember"]),
        new("lightbulb.fill",             "💡", ["idea", "ideas", "brainstorm", "innovation", "creative", "invention", "inspiration", "think", "brain dump"]),
        new("calendar",                   "📅", ["calendar", "schedule", "events", "planning", "appointments", "dates", "agenda", "weekly", "monthly"]),
        new("clock.fill",                 "🕐", ["clock", "time", "routine", "schedule", "daily", "hourly", "timer", "deadline"]),
        new("house.fill",                 "🏠", ["house", "home", "property", "chores", "household", "apartment", "real estate", "domestic", "housing", "rent", "mortgage"]),
        new("cart.fill",                  "🛒", ["cart", "shopping", "groceries", "store", "buy", "purchase", "errands", "market"]),
        new("gift.fill",                  "🎁", ["gift", "present", "birthday", "holiday", "christmas", "wedding", "anniversary", "surprise"]),
        new("leaf.fill",                  "🍃", ["leaf", "garden", "nature", "plant", "eco", "green", "sustainable", "organic", "yard", "lawn", "tree"]),
        new("pawprint.fill",              "🐾", ["pet", "dog", "cat", "animal", "puppy", "kitten", "vet", "veterinary", "walk"]),
        new("cup.and.saucer.fill",        "☕️", ["coffee", "tea", "drink", "cafe", "morning", "beverage", "break"]),
        new("fork.knife",                 "🍴", ["food", "cooking", "meal", "recipe", "restaurant", "dining", "kitchen", "eat", "dinner", "lunch", "breakfast", "prep"]),
        new("drop.fill",                  "💧", ["water", "skincare", "hydration", "rain", "cleaning", "plumbing", "liquid"]),
        new("key.fill",                   "🔑", ["key", "security", "password", "real estate", "rental", "property", "lock", "access", "account"]),
        new("bed.double.fill",            "🛏️", ["bed", "sleep", "bedroom", "hotel", "rest", "night", "guest"]),
        new("briefcase.fill",             "💼", ["work", "career", "business", "job", "office", "professional", "corporate"]),
        new("book.fill",                  "📖", ["book", "reading", "study", "learning", "novel", "textbook", "course"]),
        new("graduationcap.fill",         "🎓", ["graduation", "school", "education", "university", "college", "degree", "student", "academic", "class"]),
        new("doc.fill",                   "📄", ["document", "paperwork", "legal", "contract", "form", "file", "report", "tax"]),
        new("chart.bar.fill",             "📊", ["chart", "analytics", "statistics", "data", "report", "metrics", "performance", "review", "quarterly"]),
        new("building.2.fill",            "🏢", ["building", "office", "corporate", "company", "business", "headquarters", "workplace"]),
        new("person.fill",                "👤", ["personal", "self", "individual", "me", "profile", "solo"]),
        new("person.2.fill",              "👥", ["couple", "partner", "relationship", "date", "duo", "pair", "together", "spouse"]),
        new("person.3.fill",              "👨‍👩‍👧", ["team", "group", "family", "meeting", "committee", "crew", "squad", "community"]),
        new("backpack.fill",              "🎒", ["school", "student", "kids", "backpack", "back to school", "supplies", "children"]),
        new("books.vertical.fill",        "📚", ["library", "collection", "reading list", "literature", "bookshelf", "study"]),
        new("figure.run",                 "🏃", ["run", "running", "exercise", "fitness", "jog", "marathon", "training", "5k", "race"]),
        new("dumbbell.fill",              "🏋️", ["gym", "workout", "weights", "strength", "lifting", "exercise", "fitness", "training"]),
        new("pills.fill",                 "💊", ["medication", "medicine", "pharmacy", "prescription", "vitamins", "supplements", "health"]),
        new("stethoscope",                "🩺", ["doctor", "medical", "checkup", "appointment", "health", "clinic", "hospital", "exam"]),
        new("cross.case.fill",            "🧰", ["emergency", "first aid", "hospital", "medical", "safety", "urgent", "preparedness"]),
        new("brain.head.profile",         "🧠", ["mental health", "therapy", "mindfulness", "brain", "psychology", "meditation", "counseling", "mind"]),
        new("airplane",                   "✈️", ["airplane", "travel", "flight", "vacation", "trip", "international", "airport"]),
        new("car.fill",                   "🚗", ["car", "driving", "automotive", "vehicle", "maintenance", "road", "commute", "auto"]),
        new("bicycle",                    "🚲", ["bicycle", "bike", "cycling", "commute", "ride"]),
        new("globe.americas.fill",        "🌎", ["globe", "world", "international", "global", "travel", "country", "language"]),
        new("map.fill",                   "🗺️", ["map", "directions", "road trip", "navigate", "explore", "route", "itinerary", "location"]),
        new("suitcase.fill",              "🧳", ["suitcase", "packing", "luggage", "travel", "vacation", "trip", "baggage"]),
        new("tent.fill",                  "⛺️", ["tent", "camping", "outdoor", "adventure", "hiking", "nature", "campsite"]),
        new("paintbrush.fill",            "🖌️", ["paint", "art", "design", "creative", "drawing", "illustration", "color"]),
        new("camera.fill",                "📷", ["camera", "photo", "photography", "picture", "shoot", "snapshot", "portrait"]),
        new("music.note",                 "🎵", ["music", "song", "instrument", "band", "practice", "piano", "guitar", "concert", "playlist"]),
        new("film.fill",                  "🎬", ["film", "movie", "video", "cinema", "recording", "editing", "production"]),
        new("pencil.and.ruler.fill",      "📐", ["design", "drafting", "architecture", "blueprint", "sketch", "plan", "measure"]),
        new("mic.fill",                   "🎤", ["mic", "podcast", "recording", "voice", "audio", "interview", "speech", "broadcast"]),
        new("scissors",                   "✂️", ["crafts", "sewing", "cutting", "DIY", "fabric", "scrapbook", "knitting", "handmade"]),
        new("wrench.fill",                "🔧", ["wrench", "repair", "fix", "maintenance", "tools", "service", "plumbing"]),
        new("hammer.fill",                "🔨", ["hammer", "construction", "DIY", "build", "renovation", "remodel", "home improvement"]),
        new("bolt.fill",                  "⚡️", ["bolt", "electrical", "energy", "power", "lightning", "fast", "quick"]),
        new("gearshape.fill",             "⚙️", ["gear", "settings", "engineering", "technical", "config", "setup", "system", "admin"]),
        new("desktopcomputer",            "🖥️", ["computer", "tech", "programming", "code", "software", "IT", "development", "website", "app"]),
        new("dollarsign.circle.fill",     "💲", ["money", "budget", "finance", "bills", "payment", "bank", "savings", "income", "expenses", "salary"]),
        new("creditcard.fill",            "💳", ["credit", "subscription", "payment", "debt", "card", "purchase", "billing"]),
        new("moon.fill",                  "🌙", ["night", "sleep", "evening", "bedtime", "rest", "wind down", "dark"]),
        new("sunrise.fill",               "🌅", ["morning", "routine", "wake", "sunrise", "daily", "start", "dawn"]),
        new("sun.max.fill",               "☀️", ["summer", "outdoor", "weather", "sunny", "warm", "beach", "day", "season"]),
        new("phone.fill",                 "📞", ["phone", "call", "contact", "telephone", "mobile", "dial"]),
        new("envelope.fill",              "✉️", ["email", "mail", "letter", "message", "inbox", "correspondence", "newsletter"]),
        new("bubble.left.fill",           "💬", ["chat", "message", "text", "conversation", "sms", "discuss", "comment"]),
        new("wifi",                       "📶", ["wifi", "internet", "network", "connection", "online", "web", "router"]),
        new("link",                       "🔗", ["link", "url", "website", "web", "connection", "share", "hyperlink"]),
        new("gamecontroller.fill",        "🎮", ["game", "gaming", "video game", "play", "console", "switch", "xbox", "playstation"]),
        new("flame.fill",                 "🔥", ["flame", "fire", "hot", "streak", "habit", "trending", "popular"]),
        new("sparkles",                   "✨", ["sparkle", "clean", "cleaning", "new", "magic", "spring cleaning", "fresh", "shine", "tidy"]),
        new("trophy.fill",                "🏆", ["trophy", "achievement", "award", "competition", "win", "champion", "prize", "reward"]),
        new("party.popper.fill",          "🎉", ["party", "celebration", "event", "birthday", "festival", "fun", "social", "gathering"]),
        new("tshirt.fill",                "👕", ["clothing", "wardrobe", "fashion", "laundry", "outfit", "shopping", "style", "apparel"]),
        new("headphones",                 "🎧", ["headphones", "audio", "listening", "music", "podcast", "earbuds"]),
        new("archivebox.fill",            "🗄️", ["archive", "storage", "box", "moving", "organize", "backup", "save"]),
        new("shippingbox.fill",           "📦", ["shipping", "package", "delivery", "order", "moving", "box", "unboxing"]),
        new("banknote.fill",              "💵", ["cash", "money", "payment", "salary", "wage", "income", "expense", "bank"]),
        new("basket.fill",                "🧺", ["basket", "shopping", "market", "produce", "farmers", "store"]),
        new("figure.walk",                "🚶", ["walk", "walking", "steps", "commute", "hike", "stroll", "exercise"]),
        new("figure.yoga",                "🧘", ["yoga", "stretch", "flexibility", "meditation", "wellness", "mindfulness"]),
        new("list.bullet.clipboard.fill", "📋", ["list", "checklist", "inventory", "audit", "tasks", "todo", "items"]),
        new("megaphone.fill",             "📣", ["megaphone", "marketing", "announce", "campaign", "promotion", "advertising", "social media"]),
    ];

    /// <summary>Catalog symbol → its emoji (the first row wins for a repeated symbol).</summary>
    private static readonly Dictionary<string, string> _emojiBySymbol =
        IconEntries.GroupBy(e => e.Symbol).ToDictionary(g => g.Key, g => g.First().Emoji, StringComparer.Ordinal);

    /// <summary>The Icon picker glyph grid (derived in catalog order).</summary>
    public static IReadOnlyList<string> Icons { get; } =
        IconEntries.Select(e => e.Symbol).ToList();

    /// <summary>
    /// The icons offered for the suggested project templates, in display order.
    /// </summary>
    public static IReadOnlyList<string> TemplateIcons { get; } =
    [
        "list.clipboard",
        "suitcase.fill",
        "cart.fill",
        "box.truck.fill",
        "checkmark.circle.fill",
        "party.popper.fill",
        "house.fill",
        "briefcase.fill",
        "heart.fill",
        "star.fill",
        "flag.fill",
        "book.fill",
        "graduationcap.fill",
        "figure.run",
        "airplane",
        "car.fill",
        "camera.fill",
        "wrench.fill",
    ];

    /// <summary>
    /// Symbols that are not catalog rows but are still valid stored values,
    /// with the emoji shown for each.
    /// </summary>
    private static readonly Dictionary<string, string> _offCatalogSymbolEmoji = new(StringComparer.Ordinal)
    {
        ["tray.fill"]               = "📥",
        ["tray.2.fill"]             = "📥",
        ["paperplane.fill"]         = "🚀",
        ["pencil"]                  = "✏️",
        ["trash.fill"]              = "🗑️",
        ["bell.fill"]               = "🔔",
        ["gear"]                    = "⚙️",
        ["paintpalette.fill"]       = "🎨",
        ["list.clipboard"]          = "📋",
        ["box.truck.fill"]          = "🚚",
        ["checkmark.circle.fill"]   = "✅",
    };

    /// <summary>
    /// Legacy Material-symbol names mapped onto their closest symbol keys, so
    /// projects stored with those names still get a sensible icon.
    /// </summary>
    private static readonly Dictionary<string, string> _legacyMaterialSymbols = new(StringComparer.Ordinal)
    {
        ["folder"]             = "folder.fill",
        ["work"]               = "briefcase.fill",
        ["home"]               = "house.fill",
        ["school"]             = "graduationcap.fill",
        ["book"]               = "book.fill",
        ["cake"]               = "gift.fill",
        ["fitness_center"]     = "dumbbell.fill",
        ["code"]               = "desktopcomputer",
        ["camera"]             = "camera.fill",
        ["music_note"]         = "music.note",
        ["laptop"]             = "desktopcomputer",
        ["movie"]              = "film.fill",
        ["palette"]            = "paintbrush.fill",
        ["pets"]               = "pawprint.fill",
        ["shopping_cart"]      = "cart.fill",
        ["directions_car"]     = "car.fill",
        ["restaurant"]         = "fork.knife",
        ["flight"]             = "airplane",
        ["brush"]              = "paintbrush.fill",
        ["sports_esports"]     = "gamecontroller.fill",
        ["favorite"]           = "heart.fill",
        ["star"]               = "star.fill",
        ["people"]             = "person.3.fill",
        ["description"]        = "doc.fill",
        ["luggage"]            = "suitcase.fill",
        ["celebration"]        = "party.popper.fill",
        ["checklist"]          = "list.bullet.clipboard.fill",
        ["local_shipping"]     = "box.truck.fill",
        ["check_circle"]       = "checkmark.circle.fill",
    };

    /// <summary>Normalized emoji → symbol key. See <see cref="BuildSymbolByEmoji"/>.</summary>
    private static readonly Dictionary<string, string> _symbolByEmoji = BuildSymbolByEmoji();

    /// <summary>
    /// Builds the emoji → symbol map from the catalog rows, then adds a fixed
    /// set of emoji aliases, which replace a catalog mapping for the same emoji.
    /// </summary>
    private static Dictionary<string, string> BuildSymbolByEmoji()
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // If two rows normalize to the same emoji, the later row overwrites the earlier, so the
        // last row wins. This is the opposite of _emojiBySymbol, where the first row wins.
        foreach (var entry in IconEntries)
            d[NormalizeEmoji(entry.Emoji)] = entry.Symbol;
        // These aliases run after the catalog rows, so each one replaces any catalog mapping for
        // the same normalized emoji. Some map onto off-catalog keys ("📥" → tray.fill), and "🎨"
        // maps to paintbrush.fill, not to paintpalette.fill, which shows that emoji.
        foreach (var (emoji, symbol) in new (string, string)[]
        {
            ("🎨", "paintbrush.fill"), ("📥", "tray.fill"),
            ("🎯", "flag.fill"), ("🌟", "star.fill"),  ("🚀", "paperplane.fill"),
            ("✅", "checkmark.circle.fill"), ("📦", "shippingbox.fill"),
            ("🚚", "shippingbox.fill"), ("✏️", "pencil"), ("🗑️", "trash.fill"),
            ("🔔", "bell.fill"),
        })
            d[NormalizeEmoji(emoji)] = symbol;
        return d;
    }

    /// <summary>
    /// Stored icon value (symbol key, legacy Material name or emoji) →
    /// symbol key, falling back to DefaultIconSymbol when nothing matches. Priority:
    ///   1. the value itself, if it is a catalog symbol key.
    ///   2. a legacy Material symbol name (case-insensitive).
    ///   3. an emoji in <see cref="_symbolByEmoji"/>.
    ///   4. the value itself, if it is an off-catalog symbol key.
    ///   5. DefaultIconSymbol.
    /// </summary>
    public static string ResolvedSymbol(string? stored)
    {
        // Step 1 and step 4 are exact, case-sensitive lookups on the trimmed value. Only the
        // legacy lookup ignores case, so "Folder.Fill" falls through to the default but "HOME"
        // resolves to house.fill.
        var s = stored?.Trim();
        if (string.IsNullOrEmpty(s)) return DefaultIconSymbol;

        // 1. already a known catalog symbol key.
        if (_emojiBySymbol.ContainsKey(s)) return s;

        // 2. legacy Material symbol name.
        if (_legacyMaterialSymbols.TryGetValue(s.ToLowerInvariant(), out var fromLegacy))
            return fromLegacy;

        // 3. raw emoji → symbol.
        if (_symbolByEmoji.TryGetValue(NormalizeEmoji(s), out var fromEmoji))
            return fromEmoji;

        // 4. off-catalog symbol key.
        if (_offCatalogSymbolEmoji.ContainsKey(s)) return s;

        // The off-catalog keys in TemplateIcons, such as "list.clipboard", resolve through step 4,
        // not here.
        return DefaultIconSymbol;
    }

    public static string EmojiForSymbol(string symbol)
    {
        // The lookup is exact, with no trimming. A null symbol throws from the dictionary, so
        // callers holding a raw stored value should go through EmojiForIcon.
        if (_emojiBySymbol.TryGetValue(symbol, out var e)) return e;
        // Off-catalog keys keep their own emoji instead of falling back to DefaultEmoji.
        if (_offCatalogSymbolEmoji.TryGetValue(symbol, out var off)) return off;
        return DefaultEmoji;
    }

    /// <summary>
    /// Emoji for a stored icon value: the value is resolved to a symbol key,
    /// then to its emoji. Unknown values → default.
    /// </summary>
    public static string EmojiForIcon(string? symbol) => EmojiForSymbol(ResolvedSymbol(symbol));

    /// <summary>
    /// Like <see cref="ResolvedSymbol"/>, but returns null when the value is
    /// not recognized, so a real pick of the default symbol can be told apart
    /// from "nothing matched".
    /// </summary>
    public static string? ResolveSymbol(string? symbol)
    {
        var s = symbol?.Trim();
        // Unlike ResolvedSymbol, a null, empty or blank value gives null, not the default.
        if (string.IsNullOrEmpty(s)) return null;
        var resolved = ResolvedSymbol(s);
        // Any result other than the default came from a real match at steps 1 to 4.
        if (resolved != DefaultIconSymbol) return resolved;
        // The value resolved to the default symbol. Return it only when the default really was
        // meant: the key itself, a legacy name such as "folder", or an emoji mapped to it such as
        // "📁". Anything else, e.g. "xyz", fell through to the default, so return null.
        return s == DefaultIconSymbol
               || _legacyMaterialSymbols.ContainsKey(s.ToLowerInvariant())
               || _symbolByEmoji.ContainsKey(NormalizeEmoji(s))
               ? resolved
               : null;
    }

    /// <summary>
    /// Normalizes an emoji for comparison: drops the zero-width joiner, the
    /// female/male signs, the variation selectors (VS15/VS16) and the
    /// skin-tone modifiers, so differently presented forms of a glyph compare
    /// equal.
    /// </summary>
    private static string NormalizeEmoji(string glyph)
    {
        var sb = new System.Text.StringBuilder(glyph.Length);
        var i = 0;
        while (i < glyph.Length)
        {
            // A surrogate pair is read as one code point, so astral emoji and skin-tone modifiers
            // are tested whole. A lone surrogate is kept as a single unit.
            var isPair = char.IsSurrogatePair(glyph, i);
            var unit = isPair ? 2 : 1;
            var code = isPair ? char.ConvertToUtf32(glyph, i) : glyph[i];
            var drop = code is 0x200D or 0x2640 or 0x2642 or 0xFE0E or 0xFE0F
                       || code is >= 0x1F3FB and <= 0x1F3FF;
            if (!drop) sb.Append(glyph, i, unit);
            i += unit;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Suggests icon symbols for a free-text query (e.g. "bedroom",
    /// "my hobbies", "money") by scoring each <see cref="IconEntries"/> row's
    /// keywords against the query's words of two or more characters: exact
    /// keyword=3, prefix either direction=2, substring either direction=1.
    /// Returns at most five symbols, highest score first.
    /// </summary>
    public static IReadOnlyList<string> SuggestedIcons(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<string>();

        // Every character that is not a letter or digit becomes a space, so "e-mail" splits into
        // "e" and "mail".
        var normalizedQuery = new string(query.ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray());
        var words = normalizedQuery
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 2)
            .ToList();

        // The query had only punctuation or single characters.
        if (words.Count == 0) return Array.Empty<string>();

        var scores = new List<(string Symbol, int Score)>();
        foreach (var entry in IconEntries)
        {
            var totalScore = 0;
            foreach (var word in words)
            {
                // Every keyword of a row adds to its score, and so does every word, so a row can
                // score several times per word. Example: "walk" against figure.walk gives exact
                // "walk" 3 plus prefix "walking" 2, so 5. Against pawprint.fill it gives 3.
                foreach (var keyword in entry.Keywords)
                {
                    // Keywords such as "DIY" and "IT" are lowercased here so they can match. "it"
                    // then also scores as a substring of longer keywords.
                    var lowerKw = keyword.ToLowerInvariant();
                    if (lowerKw == word)
                        totalScore += 3; // Exact match
                    else if (lowerKw.StartsWith(word, StringComparison.Ordinal)
                             || word.StartsWith(lowerKw, StringComparison.Ordinal))
                        totalScore += 2; // Prefix match
                    else if (lowerKw.Contains(word, StringComparison.Ordinal)
                             || word.Contains(lowerKw, StringComparison.Ordinal))
                        totalScore += 1; // Substring match
                }
            }
            // Rows with no match are left out, so fewer than five symbols may come back.
            if (totalScore > 0)
                scores.Add((entry.Symbol, totalScore));
        }

        // OrderByDescending is stable, so rows with equal scores keep catalog order.
        return scores.OrderByDescending(s => s.Score).Take(5).Select(s => s.Symbol).ToList();
    }

    /// <summary>
    /// Normalizes hex-color input: accepts "FF0000"/"#FF0000", expands 3-digit
    /// shorthand, uppercases, and returns null unless the result is a valid
    /// 6-digit RGB hex ("#RRGGBB").
    /// </summary>
    public static string? NormalizeCustomColor(string? input)
    {
        // Every leading '#' is removed, so "##abc" is accepted. A null input becomes empty and
        // returns null below.
        var s = (input ?? "").Trim().TrimStart('#');
        if (s.Length == 3)
            s = string.Concat(s.Select(c => new string(c, 2)));
        // Uri.IsHexDigit accepts both cases, and the result is uppercased afterwards. Four- and
        // eight-digit (alpha) forms are rejected.
        if (s.Length != 6 || !s.All(Uri.IsHexDigit)) return null;
        return "#" + s.ToUpperInvariant();
    }

    /// <summary>
    /// The hex for a stored color value: null for a blank value; a value
    /// starting with "#" is normalized through <see cref="NormalizeCustomColor"/>;
    /// a palette name (case-insensitive) → its hex; anything else → null.
    /// </summary>
    public static string? HexForColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
            return null;
        var c = color.Trim();
        // Only a value starting with '#' is read as hex. A bare "FF0000" is not a palette name, so
        // it returns null here even though NormalizeCustomColor would accept it.
        if (c.StartsWith('#'))
            return NormalizeCustomColor(c);
        // A palette name is returned as its stored uppercase hex, e.g. "Blue" → "#007AFF".
        foreach (var (Name, Hex) in Colors)
            if (string.Equals(Name, c, StringComparison.OrdinalIgnoreCase))
                return Hex;
        return null;
    }

    /// <summary>
    /// True when <paramref name="color"/> is the name of a palette entry
    /// (case-insensitive). A hex value never matches, even one equal to a
    /// palette hex.
    /// </summary>
    public static bool IsNamedColor(string? color) =>
        !string.IsNullOrWhiteSpace(color) &&
        Colors.Any(c => string.Equals(c.Name, color.Trim(), StringComparison.OrdinalIgnoreCase));
}
