/*
 * Keeps an ordered list of named connection profiles with at most one selected, and reads and
 * writes it as versioned JSON; input that is not a library object is read as a single legacy node
 * and wrapped as one selected profile. Every mutator checks ids, names and nodes before it changes
 * the list, so a thrown ProfileException leaves the library as it was. ProfileNaming proposes
 * display names from imported text, URLs, file names or sing-box JSON, drops candidates that look
 * like credentials, and adds numbered suffixes to avoid clashes. RuleSets loads embedded rule-set
 * JSON by name.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopConnect.Core;

/// <summary>An ordered library of independent sing-box server nodes.</summary>
public sealed partial class ProfileLibrary
{
    /// <summary>
    /// Counted in text elements by CleanName, and also used by ProfileNaming to cut suggested names
    /// to the same limit.
    /// </summary>
    public const int MaxNameLength = 60;

    /// <summary>
    /// Fixed id for the profile migrated from legacy JSON, so decoding the same legacy data twice
    /// yields the same id.
    /// </summary>
    public static readonly Guid LegacyProfileId = new("00000000-0000-4000-8000-000000000001");

    /// <summary>
    /// Order is insertion or decode order; Rename and Replace overwrite in place, so positions
    /// never shift except on Remove.
    /// </summary>
    private readonly List<ConnectionProfile> _profiles = [];

    /// <summary>
    /// Encode writes this value and FromJson accepts no other.
    /// </summary>
    public int Version => 1;
    public IReadOnlyList<ConnectionProfile> Profiles => _profiles;
    public Guid? SelectedId { get; private set; }

    /// <summary>
    /// Null both when nothing is selected and when SelectedId matches no profile.
    /// </summary>
    public ConnectionProfile? Selected => _profiles.FirstOrDefault(profile => profile.Id == SelectedId);

    public string NextName
    {
        get
        {
            var number = 1;
            while (_profiles.Any(profile => SameName(profile.Name, DefaultName(number)))) number++;
            return DefaultName(number);
        }
    }

    /// <summary>
    /// Invariant culture keeps the digits the same on every locale.
    /// </summary>
    internal static string DefaultName(int value) => "Profile " + value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Accepts legacy single-node JSON as one migrated, selected profile.</summary>
    public static ProfileLibrary Decode(string json) => Decode(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// Chooses the library format only for a JSON object with a "version" or "profiles" key;
    /// anything else, including bytes that are not JSON, goes to Node.ImportJson, whose errors
    /// propagate.
    /// </summary>
    public static ProfileLibrary Decode(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        JsonObject? root;
        // Parse errors are swallowed here so malformed input falls through to the legacy path
        // instead of failing early.
        try { root = JsonNode.Parse(data) as JsonObject; }
        catch (JsonException) { root = null; }

        if (root is not null && (root.ContainsKey("version") || root.ContainsKey("profiles")))
        {
            var library = FromJson(root);
            // FromJson checks only shape and types; names, uniqueness, nodes and the selection are
            // checked here.
            library.Validate();
            return library;
        }

        var legacy = new ProfileLibrary();
        var node = Node.ImportJson(data);
        // The legacy name is set directly, without CleanName or a duplicate check.
        legacy._profiles.Add(new ConnectionProfile(LegacyProfileId, "Profile 1", node));
        legacy.SelectedId = LegacyProfileId;
        return legacy;
    }

    private static ProfileLibrary FromJson(JsonObject root)
    {
        var library = new ProfileLibrary();
        // Any version other than 1, including an absent one, rejects the whole library.
        if (Node.Integer(root["version"]) != 1)
            throw new ProfileException(ProfileErrorKind.InvalidLibrary);

        if (root["profiles"] is not JsonArray profiles)
            throw new ProfileException(ProfileErrorKind.InvalidLibrary);
        foreach (var item in profiles)
        {
            // Each entry needs a GUID id, a text name and a node with all four fields; one bad
            // entry rejects the library rather than being skipped.
            if (item is not JsonObject profile ||
                Node.Text(profile["id"]) is not { } idText ||
                !Guid.TryParse(idText, out var id) ||
                Node.Text(profile["name"]) is not { } name ||
                profile["node"] is not JsonObject nodeObject ||
                Node.Text(nodeObject["server"]) is not { } server ||
                Node.Integer(nodeObject["server_port"]) is not { } port ||
                Node.Text(nodeObject["password"]) is not { } password ||
                Node.Text(nodeObject["server_name"]) is not { } serverName)
                throw new ProfileException(ProfileErrorKind.InvalidLibrary);
            library._profiles.Add(new ConnectionProfile(id, name, new Node(server, port, password, serverName)));
        }

        // selectedID is optional and leaves the selection null when absent; text that is not a
        // GUID is rejected, and whether it names a profile is left to Validate.
        if (Node.Text(root["selectedID"]) is { } selectedText)
        {
            if (!Guid.TryParse(selectedText, out var selected))
                throw new ProfileException(ProfileErrorKind.InvalidLibrary);
            library.SelectedId = selected;
        }

        return library;
    }

    /// <summary>
    /// Writes the same keys FromJson reads, so the output decodes back to an equal library;
    /// selectedID is left out when nothing is selected.
    /// </summary>
    public string Encode()
    {
        var profiles = new JsonArray();
        foreach (var profile in _profiles) profiles.Add(new JsonObject
        {
            ["id"] = Format(profile.Id), ["name"] = profile.Name, ["node"] = profile.Node.ToJson(),
        });

        var root = new JsonObject { ["version"] = Version, ["profiles"] = profiles };
        if (SelectedId is { } selected) root["selectedID"] = Format(selected);
        return root.ToJsonString();
    }

    /// <summary>
    /// Hyphenated 36-character form in upper case; Guid.TryParse accepts either case, so the case
    /// only affects output.
    /// </summary>
    public static string Format(Guid value) => value.ToString("D", CultureInfo.InvariantCulture).ToUpperInvariant();

    /// <summary>
    /// The copy gets its own list, so adding, removing, renaming or replacing on one library does
    /// not change the other's list.
    /// </summary>
    public ProfileLibrary Copy()
    {
        var copy = new ProfileLibrary { SelectedId = SelectedId };
        copy._profiles.AddRange(_profiles);
        return copy;
    }

    /// <summary>
    /// The name is checked before the node, so a bad name is reported even when the node is bad
    /// too; the new profile becomes the selection.
    /// </summary>
    public Guid Add(string name, Node node)
    {
        ArgumentNullException.ThrowIfNull(node);
        var clean = AvailableName(name, null);
        node.Validate();
        var profile = new ConnectionProfile(Guid.NewGuid(), clean, node);
        _profiles.Add(profile);
        SelectedId = profile.Id;
        return profile.Id;
    }

    /// <summary>
    /// Refusing unknown ids keeps SelectedId on an existing profile.
    /// </summary>
    public void Select(Guid id)
    {
        if (!_profiles.Any(profile => profile.Id == id)) throw new ProfileException(ProfileErrorKind.Missing);
        SelectedId = id;
    }

    public void Rename(Guid id, string name)
    {
        var index = IndexOf(id);
        // Passing the profile's own id lets it change only the case of its name, such as "home" to
        // "Home".
        _profiles[index] = _profiles[index] with { Name = AvailableName(name, id) };
    }

    /// <summary>
    /// Keeps the id and position; a null name keeps the current name, and all checks run before the
    /// entry is overwritten.
    /// </summary>
    public void Replace(Guid id, Node node, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(node);
        var index = IndexOf(id);
        node.Validate();
        var clean = name is null ? _profiles[index].Name : AvailableName(name, id);
        _profiles[index] = new ConnectionProfile(id, clean, node);
    }

    public void Remove(Guid id)
    {
        var index = IndexOf(id);
        _profiles.RemoveAt(index);
        // When the selected profile goes, selection moves to the first remaining profile, or to
        // null once the list is empty.
        if (SelectedId == id) SelectedId = _profiles.Count == 0 ? null : _profiles[0].Id;
    }

    /// <summary>
    /// A decoded library keeps its names clean and unique, its ids distinct, its nodes valid and
    /// its selection on one of its profiles.
    /// </summary>
    private void Validate()
    {
        var seen = new HashSet<Guid>();
        for (var index = 0; index < _profiles.Count; index++)
        {
            var profile = _profiles[index];
            if (!seen.Add(profile.Id)) throw new ProfileException(ProfileErrorKind.InvalidLibrary);
            // CleanName throws for empty, too long or control-character names; the comparison also
            // rejects names with leading or trailing whitespace.
            if (CleanName(profile.Name) != profile.Name) throw new ProfileException(ProfileErrorKind.InvalidName);
            // Comparing only with earlier entries reports each clashing pair once, at its second
            // member.
            if (_profiles.Take(index).Any(other => SameName(other.Name, profile.Name)))
                throw new ProfileException(ProfileErrorKind.DuplicateName);
            profile.Node.Validate();
        }
        // A selection naming no decoded profile fails the whole decode.
        if (SelectedId is { } selected && !seen.Contains(selected)) throw new ProfileException(ProfileErrorKind.Missing);
    }

    private int IndexOf(Guid id)
    {
        var index = _profiles.FindIndex(profile => profile.Id == id);
        return index >= 0 ? index : throw new ProfileException(ProfileErrorKind.Missing);
    }

    private string AvailableName(string value, Guid? excluding)
    {
        var name = CleanName(value);
        // A null excluding compares against every profile, since no Guid equals null.
        if (_profiles.Any(profile => profile.Id != excluding && SameName(profile.Name, name)))
            throw new ProfileException(ProfileErrorKind.DuplicateName);
        return name;
    }

    /// <summary>
    /// Ordinal case-insensitive only, so "Café" and "Cafe" count as different here, while
    /// ProfileNaming.Fold treats them as the same.
    /// </summary>
    public static bool SameName(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    public static string CleanName(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        // Trims first, so "  a  " becomes "a"; length is in text elements, so a multi-code-point
        // emoji counts as one.
        if (trimmed.Length == 0 || new StringInfo(trimmed).LengthInTextElements > MaxNameLength)
            throw new ProfileException(ProfileErrorKind.InvalidName);
        // Checks each UTF-16 unit, so tabs or newlines left inside the trimmed name are rejected.
        foreach (var character in trimmed)
            if (char.IsControl(character)) throw new ProfileException(ProfileErrorKind.InvalidName);
        return trimmed;
    }
}

/// <summary>Builds editable profile names without downloading subscription variants for naming.</summary>
public static class ProfileNaming
{
    public const string Fallback = "HY2 连接";

    /// <summary>
    /// Compared after Fold with '_' turned into '-', so a file named "Sing_Box.json" gives
    /// "sing-box" and is rejected.
    /// </summary>
    private static readonly HashSet<string> GenericNames = new(StringComparer.Ordinal)
    {
        "config", "configuration", "singbox", "sing-box", "profile", "node", "settings",
        "setting", "default", "proxy", "hy2", "hysteria2", "auto",
    };
    /// <summary>
    /// Matched against the whole folded tag.
    /// </summary>
    private static readonly HashSet<string> GenericTags = new(StringComparer.Ordinal)
    {
        "proxy", "hy2", "hysteria2", "default", "auto", "selector", "urltest", "url-test",
        "fallback", "direct", "block",
    };
    /// <summary>
    /// Matched against single words of a tag, so "HK Auto 01" is rejected though it is not in
    /// GenericTags.
    /// </summary>
    private static readonly string[] SelectorWords = ["auto", "selector", "urltest", "url-test"];
    private static readonly char[] SplitCharacters = BuildSplitCharacters();

    /// <summary>
    /// Tries candidates from most to least specific and returns the first that survives Safe; the
    /// node, given or inferred, serves only to reject names containing its password.
    /// </summary>
    public static string Suggest(string? text = null, byte[]? json = null, string? sourceUrl = null, string? fileName = null, Node? node = null)
    {
        var inferred = node ?? InferNode(text, json);
        // Explicit json bytes win; otherwise text is reparsed only when it looks like a JSON
        // object or array.
        var data = json ?? JsonFromText(text);
        foreach (var fragment in new[] { Hy2Fragment(text), Hy2Fragment(sourceUrl) })
            if (fragment is not null && Safe(fragment, inferred) is { } fromFragment) return fromFragment;

        if (ParsedObject(data) is { } root)
        {
            foreach (var key in new[] { "name", "title" })
                if (Node.Text(root[key]) is { } explicitName && Safe(explicitName, inferred) is { } fromKey)
                    return fromKey;
            if (Hysteria2Tag(root) is { } tag && Safe(tag, inferred) is { } fromTag) return fromTag;
        }

        if (FileBaseName(fileName) is { } file && Safe(file, inferred) is { } fromFile) return fromFile;
        // A source URL's https host is preferred over one parsed from text, and gets the " · HY2"
        // suffix.
        if ((HttpsHost(sourceUrl) ?? HttpsHost(text)) is { } host && Safe(host + " · HY2", inferred) is { } fromHost) return fromHost;
        if (inferred is not null && Safe(inferred.Server + " · HY2", inferred) is { } fromServer) return fromServer;
        return Fallback;
    }

    public static string Unique(string proposed, IEnumerable<string> existing)
    {
        ArgumentNullException.ThrowIfNull(existing);
        string candidate = Safe(proposed, null) ?? Fallback;
        // Both sides are folded, so the check ignores case and diacritics.
        var taken = new HashSet<string>(existing.Select(Fold), StringComparer.Ordinal);
        if (!taken.Contains(Fold(candidate))) return candidate;
        for (int number = 2; ; number++)
        {
            var suffix = " (" + number.ToString(CultureInfo.InvariantCulture) + ")";
            // The candidate is cut so name plus suffix stays within MaxNameLength text elements: "
            // (2)" is four long, leaving 56 for the name. With "Home" and "home (2)" taken,
            // proposing "HOME" returns "HOME (3)".
            var named = Prefix(candidate, Math.Max(1, ProfileLibrary.MaxNameLength - suffix.Length)) + suffix;
            if (!taken.Contains(Fold(named))) return named;
        }
    }

    public static string? Safe(string? value, Node? node)
    {
        if (value is null) return null;
        var output = new StringBuilder(value.Length);
        foreach (var rune in value.EnumerateRunes())
        {
            // Tabs and line breaks become spaces; other control and format runes, such as
            // zero-width joiners, are dropped.
            if (rune.Value is '\t' or '\n' or '\r') output.Append(' ');
            else if (Rune.GetUnicodeCategory(rune) is not (UnicodeCategory.Control or UnicodeCategory.Format))
                output.Append(rune.ToString());
        }
        // Split with a null separator breaks on any whitespace, so runs of spaces collapse to one.
        var clean = string.Join(' ', output.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim();
        // Text with "://" or '@' may carry a URL or user info, so it is not used as a name.
        if (clean.Length == 0 || clean.Contains("://", StringComparison.Ordinal) || clean.Contains('@', StringComparison.Ordinal)) return null;
        var folded = Fold(clean);
        // Checked on the folded text, so "PassWord" or accented spellings are also caught.
        if (folded.Contains("password", StringComparison.Ordinal) || folded.Contains("token", StringComparison.Ordinal)
            || folded.Contains("secret", StringComparison.Ordinal)) return null;
        if (node is not null && node.Password.Length > 0 && clean.Contains(node.Password, StringComparison.Ordinal)) return null;
        // Trimmed again because the cut can end on a space.
        return Prefix(clean, ProfileLibrary.MaxNameLength).Trim();
    }

    private static Node? InferNode(string? text, byte[]? json)
    {
        // Only NodeException is swallowed; other exceptions from the importers propagate.
        if (text is not null) { try { return Node.ImportText(text); } catch (NodeException) { } }
        if (json is not null) { try { return Node.ImportJson(json); } catch (NodeException) { } }
        return null;
    }

    private static byte[]? JsonFromText(string? text)
    {
        if (text is null) return null;
        var trimmed = text.Trim();
        return trimmed.Length > 0 && (trimmed[0] == '{' || trimmed[0] == '[') ? Encoding.UTF8.GetBytes(trimmed) : null;
    }

    private static JsonObject? ParsedObject(byte[]? data)
    {
        // Oversized input is refused before parsing; arrays parse but yield null because only an
        // object is returned.
        if (data is null || data.Length > Node.MaxImportBytes) return null;
        try { return JsonNode.Parse(data) as JsonObject; } catch (JsonException) { return null; }
    }

    private static string? Hy2Fragment(string? text)
    {
        if (text is null || !SmallUri.TryParse(text.Trim(), out var uri)) return null;
        // Scheme matching ignores case; any other scheme yields no fragment.
        return uri.Scheme.Equals("hy2", StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals("hysteria2", StringComparison.OrdinalIgnoreCase) ? uri.Fragment : null;
    }

    private static string? HttpsHost(string? text)
    {
        if (text is null || !SmallUri.TryParse(text.Trim(), out var uri)) return null;
        // Only https with a non-empty host counts.
        return uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) && uri.Host.Length > 0 ? uri.Host : null;
    }

    /// <summary>
    /// Returns the first hysteria2 outbound whose tag is neither generic as a whole nor contains a
    /// selector word; the tag is returned untrimmed and Safe trims it later.
    /// </summary>
    private static string? Hysteria2Tag(JsonObject root)
    {
        if (root["outbounds"] is not JsonArray outbounds) return null;
        foreach (var outbound in outbounds.OfType<JsonObject>())
        {
            if (!string.Equals(Node.Text(outbound["type"]), "hysteria2", StringComparison.OrdinalIgnoreCase)) continue;
            if (Node.Text(outbound["tag"]) is not { } tag) continue;
            var folded = Fold(tag.Trim());
            // Splits on whitespace, then on ASCII punctuation, so "hk-auto-01" gives "hk", "auto",
            // "01" and is rejected.
            var words = folded.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(part => part.Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries)).ToArray();
            if (!GenericTags.Contains(folded) && !words.Any(word => SelectorWords.Contains(word))) return tag;
        }
        return null;
    }

    private static char[] BuildSplitCharacters()
    {
        var characters = new List<char>();
        for (int value = 0; value < 128; value++)
        {
            var character = (char)value;
            // Collects every ASCII code point that is not a letter or digit: controls, space,
            // punctuation and symbols.
            if (!char.IsLetterOrDigit(character)) characters.Add(character);
        }
        return [.. characters];
    }

    private static string? FileBaseName(string? value)
    {
        if (value is null) return null;
        // Backslashes are unified so both Windows and Unix paths yield their last segment.
        var filename = value.Replace('\\', '/').Split('/').LastOrDefault() ?? value;
        var dot = filename.LastIndexOf('.');
        // Strips only the last extension, and not a leading dot: "a.b.json" gives "a.b", ".config"
        // stays ".config".
        var basename = dot > 0 ? filename[..dot] : filename;
        var folded = Fold(basename).Replace('_', '-');
        // The generic check uses the folded form, but the original spelling is returned.
        return folded.Length == 0 || GenericNames.Contains(folded) ? null : basename;
    }

    private static string Prefix(string value, int textElements)
    {
        var enumerator = StringInfo.GetTextElementEnumerator(value);
        var output = new StringBuilder();
        // Counts text elements, so surrogate pairs and combining sequences are never split.
        for (int count = 0; enumerator.MoveNext() && count < textElements; count++) output.Append(enumerator.GetTextElement());
        return output.ToString();
    }

    internal static string Fold(string value)
    {
        // Lower-cases, decomposes, drops non-spacing marks and recomposes, so "Café" folds to
        // "cafe".
        var decomposed = value.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var output = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark) output.Append(character);
        return output.ToString().Normalize(NormalizationForm.FormC);
    }
}

public sealed record RuleSet(string Tag, JsonArray Rules);

public static class RuleSets
{
    /// <summary>
    /// The only names Load accepts, in the order Pinned returns them.
    /// </summary>
    public static readonly IReadOnlyList<string> Names = ["global", "domestic", "china-ip"];

    /// <summary>
    /// Reads every resource again on each call.
    /// </summary>
    public static IReadOnlyList<RuleSet> Pinned() => Names.Select(Load).ToList();

    public static RuleSet Load(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        if (!Names.Contains(name)) throw new ArgumentOutOfRangeException(nameof(name), "Unknown rule-set.");
        var resource = $"HoopConnect.Core.Rules.{name}.json";
        // Resources are named by the pattern above; a missing, unreadable or rule-less resource
        // throws InvalidOperationException.
        using var stream = typeof(RuleSets).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Missing pinned rule-set: " + name);
        if (JsonNode.Parse(stream) as JsonObject is not { } root) throw new InvalidOperationException("Unreadable pinned rule-set: " + name);
        if (root["rules"] is not JsonArray rules) throw new InvalidOperationException("Pinned rule-set has no rules: " + name);
        // Detaches the array from its parsed parent, since a JsonNode can belong to only one
        // parent, so callers can add it to another JSON tree.
        root.Remove("rules");
        return new RuleSet(name, rules);
    }
}

/// <summary>
/// Pairs an unsigned 64-bit received total with a sent total.
/// </summary>
public readonly record struct InterfaceCounters(ulong Received, ulong Sent);
