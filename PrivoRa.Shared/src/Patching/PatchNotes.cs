/*
 * Reads a Markdown patch-notes file into releases, keeps the "Unreleased" heading as the draft of
 * the next release, and writes published releases back out. Parse fills mutable draft releases and
 * sections line by line, and Validate checks them. ToRelease and ToSections then turn the drafts
 * into immutable records, dropping empty items and sections. PreparePublish stamps the Unreleased
 * items with a release id built from the current UTC second and puts that release before the older
 * ones. Serialize renders any list of releases under a fresh, empty Unreleased heading, and
 * TranslatePublished reuses it after mapping text through a translation table.
 */
using System.Globalization;
using System.Text;

namespace PrivoRa.Shared.Patching;

public static class PatchNotes
{
    public const string FileName = "PATCH_NOTES.md";
    private const string UnreleasedReleaseId = "Unreleased";

    /// <summary>
    /// English maps to the plain file name, and the four other listed languages get the enum name
    /// inserted, for example Japanese gives "PATCH_NOTES.Japanese.md". Any other value throws.
    /// </summary>
    public static string GetFileName(ContentLanguage language)
    {
        return language switch
        {
            ContentLanguage.English => FileName,
            ContentLanguage.Japanese or ContentLanguage.SimplifiedChinese or ContentLanguage.Arabic or ContentLanguage.Greek => $"PATCH_NOTES.{language}.md",
            _ => throw new ArgumentOutOfRangeException(nameof(language))
        };
    }

    /// <summary>
    /// Release ids and publication times carry over unchanged through the record `with` copy. Every
    /// section title and item is replaced by its translation, looked up by its exact text. The
    /// result is serialized with an empty Unreleased heading, like the source file.
    /// </summary>
    public static string TranslatePublished(PatchNotesDocument document, IReadOnlyDictionary<string, string> translations)
    {
        var localized = document.Releases.Select(release => release with
        {
            Sections = release.Sections.Select(section => new PatchNotesSection(
                Translate(section.Title),
                section.Items.Select(Translate).ToArray())).ToArray()
        }).ToArray();
        return Serialize(localized);

        string Translate(string text)
        {
            // A line break inside a translation would make Parse read it back as separate lines,
            // so multi-line translations are rejected along with missing and blank ones.
            if (!translations.TryGetValue(text, out var translation) || string.IsNullOrWhiteSpace(translation) || translation.Contains('\r') || translation.Contains('\n'))
                throw new InvalidDataException($"Missing or invalid patch note translation: {text}");
            return translation;
        }
    }

    /// <summary>
    /// The Unreleased entry is dropped, and so is any release whose items are all empty.
    /// </summary>
    public static PatchNotesDocument ParsePublished(string markdown)
    {
        var entries = Parse(markdown);
        return new PatchNotesDocument(entries
            .Where(entry => !IsUnreleased(entry.ReleaseId))
            .Where(HasItems)
            .Select(ToRelease)
            .ToArray());
    }

    public static PatchNotesPublishResult PreparePublish(string markdown, DateTimeOffset? publishedUtc = null)
    {
        // Converting to UTC first keeps the release id and the stored time in agreement whatever
        // offset the caller passes. Because the format has one-second resolution, two publishes
        // within the same UTC second produce the same id.
        var published = (publishedUtc ?? DateTimeOffset.UtcNow).ToUniversalTime();
        var releaseId = published.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var entries = Parse(markdown);
        var publishedReleases = entries
            .Where(entry => !IsUnreleased(entry.ReleaseId))
            .Where(HasItems)
            .Select(ToRelease)
            .ToArray();
        // Validate has already rejected duplicate headings, so there is at most one Unreleased
        // entry.
        var unreleased = entries.FirstOrDefault(entry => IsUnreleased(entry.ReleaseId));
        if (unreleased is null)
            throw new InvalidDataException("Patch notes require an Unreleased heading.");
        // When there is nothing to publish, the existing releases are returned and the updated
        // source is null. Any published release that had no items is still left out of the output.
        if (!HasItems(unreleased))
            return new PatchNotesPublishResult(new PatchNotesDocument(publishedReleases), Serialize(publishedReleases), null);
        // The comparison ignores case, matching the duplicate check in Validate.
        if (publishedReleases.Any(entry => string.Equals(entry.ReleaseId, releaseId, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException($"Patch notes release '{releaseId}' already exists. Retry the upload after the UTC second changes.");

        var release = new PatchNotesRelease(releaseId, published, ToSections(unreleased.Sections));
        // The new release goes first, so releases stay ordered newest first.
        var allReleases = new[] { release }.Concat(publishedReleases).ToArray();
        var markdownText = Serialize(allReleases);
        // Both strings are identical because Serialize writes a new, empty Unreleased heading,
        // which clears the published items from the source.
        return new PatchNotesPublishResult(new PatchNotesDocument(allReleases), markdownText, markdownText);
    }

    /// <summary>
    /// Lines before the first "## " heading are ignored. Inside a release, "### " starts a section,
    /// "Published:" sets the time, and "- " or "* " adds an item. An indented line continues the
    /// previous item, and any other text is dropped.
    /// </summary>
    private static List<PatchNotesDraftRelease> Parse(string markdown)
    {
        var entries = new List<PatchNotesDraftRelease>();
        PatchNotesDraftRelease? currentRelease = null;
        PatchNotesDraftSection? currentSection = null;
        int? currentItemIndex = null;
        // A null input is read as empty text and yields no entries, which PreparePublish then
        // rejects for lacking an Unreleased heading.
        using var reader = new StringReader(markdown ?? string.Empty);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                // A blank line ends continuation, so indented text after it is not joined to the
                // earlier item.
                currentItemIndex = null;
                continue;
            }

            if (trimmed.StartsWith("## ", StringComparison.Ordinal))
            {
                var releaseId = trimmed[3..].Trim();
                if (releaseId.Length == 0)
                    throw new InvalidDataException("Patch notes contain an empty release heading.");
                currentRelease = new PatchNotesDraftRelease(releaseId);
                entries.Add(currentRelease);
                currentSection = null;
                currentItemIndex = null;
                continue;
            }

            if (currentRelease is null)
                continue;

            if (trimmed.StartsWith("### ", StringComparison.Ordinal))
            {
                var title = trimmed[4..].Trim();
                if (title.Length == 0)
                    throw new InvalidDataException($"Patch notes contain an empty section heading in '{currentRelease.ReleaseId}'.");
                currentSection = new PatchNotesDraftSection(title);
                currentRelease.Sections.Add(currentSection);
                currentItemIndex = null;
                continue;
            }

            // With AssumeUniversal, a time written without an offset is read as UTC. If a release
            // has several Published lines, the last one wins.
            if (trimmed.StartsWith("Published:", StringComparison.OrdinalIgnoreCase))
            {
                var text = trimmed["Published:".Length..].Trim();
                if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var published))
                    throw new InvalidDataException($"Patch notes contain an invalid publication time for '{currentRelease.ReleaseId}'.");
                currentRelease.PublishedUtc = published.ToUniversalTime();
                currentItemIndex = null;
                continue;
            }

            if (IsBullet(trimmed))
            {
                // A bullet that appears before any section heading goes into a "Changed" section.
                // A later "### Changed" heading in the same release then fails Validate as a
                // duplicate.
                currentSection ??= AddDefaultSection(currentRelease);
                currentSection.Items.Add(trimmed[2..].Trim());
                currentItemIndex = currentSection.Items.Count - 1;
                continue;
            }

            // This join needs the raw line to start with whitespace. For example, "- Fixed crash"
            // followed by "  when saving" becomes the single item "Fixed crash when saving".
            if (char.IsWhiteSpace(line[0]) && currentSection is not null && currentItemIndex is { } index)
                currentSection.Items[index] += $" {trimmed}";
            else
                currentItemIndex = null;
        }

        Validate(entries);
        return entries;
    }

    /// <summary>
    /// Release ids must be unique ignoring case, and every release other than Unreleased needs a
    /// publication time. Section titles must be unique within each release, also ignoring case.
    /// </summary>
    private static void Validate(IReadOnlyList<PatchNotesDraftRelease> entries)
    {
        var releaseIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var release in entries)
        {
            if (!releaseIds.Add(release.ReleaseId))
                throw new InvalidDataException($"Patch notes contain duplicate release heading '{release.ReleaseId}'.");
            if (!IsUnreleased(release.ReleaseId) && release.PublishedUtc is null)
                throw new InvalidDataException($"Published patch notes release '{release.ReleaseId}' has no publication time.");

            var sectionTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var section in release.Sections)
            {
                if (!sectionTitles.Add(section.Title))
                    throw new InvalidDataException($"Patch notes release '{release.ReleaseId}' contains duplicate section '{section.Title}'.");
            }
        }
    }

    /// <summary>
    /// The header and an empty Unreleased heading are always written first, so the output is valid
    /// input for Parse.
    /// </summary>
    private static string Serialize(IReadOnlyList<PatchNotesRelease> releases)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Patch Notes");
        builder.AppendLine();
        builder.AppendLine($"## {UnreleasedReleaseId}");
        builder.AppendLine();
        foreach (var release in releases)
        {
            builder.Append("## ").AppendLine(release.ReleaseId);
            // The ISO-style time ending in "Z" is in a form that Parse's "Published:" handling
            // reads back.
            builder.Append("Published: ").AppendLine(release.PublishedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            builder.AppendLine();
            foreach (var section in release.Sections)
            {
                builder.Append("### ").AppendLine(section.Title);
                foreach (var item in section.Items)
                    builder.Append("- ").AppendLine(item);
                builder.AppendLine();
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// The null-forgiving access depends on Validate having required a time for every entry that is
    /// not Unreleased, and on callers filtering out Unreleased beforehand.
    /// </summary>
    private static PatchNotesRelease ToRelease(PatchNotesDraftRelease entry) => new(
        entry.ReleaseId,
        entry.PublishedUtc!.Value,
        ToSections(entry.Sections));

    /// <summary>
    /// Empty items are removed first, and then any section left with no items is removed.
    /// </summary>
    private static PatchNotesSection[] ToSections(IEnumerable<PatchNotesDraftSection> sections) => sections
        .Select(section => new PatchNotesSection(section.Title, section.Items.Where(item => item.Length > 0).ToArray()))
        .Where(section => section.Items.Count > 0)
        .ToArray();

    private static bool HasItems(PatchNotesDraftRelease release) => release.Sections.Any(section => section.Items.Any(item => item.Length > 0));

    private static PatchNotesDraftSection AddDefaultSection(PatchNotesDraftRelease release)
    {
        var section = new PatchNotesDraftSection("Changed");
        release.Sections.Add(section);
        return section;
    }

    /// <summary>
    /// Length greater than two requires text after the marker, so a bare "-" is not treated as a
    /// bullet.
    /// </summary>
    private static bool IsBullet(string line) => line.Length > 2 &&
        (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal));

    private static bool IsUnreleased(string releaseId) => string.Equals(releaseId, UnreleasedReleaseId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This mutable draft is filled by Parse and only turned into a PatchNotesRelease after
    /// validation.
    /// </summary>
    private sealed class PatchNotesDraftRelease(string releaseId)
    {
        public string ReleaseId { get; } = releaseId;
        public DateTimeOffset? PublishedUtc { get; set; }
        public List<PatchNotesDraftSection> Sections { get; } = [];
    }

    private sealed class PatchNotesDraftSection(string title)
    {
        public string Title { get; } = title;
        public List<string> Items { get; } = [];
    }
}

public sealed record PatchNotesDocument(IReadOnlyList<PatchNotesRelease> Releases);

public sealed record PatchNotesRelease(
    string ReleaseId,
    DateTimeOffset PublishedUtc,
    IReadOnlyList<PatchNotesSection> Sections);

public sealed record PatchNotesSection(string Title, IReadOnlyList<string> Items);

/// <summary>
/// UpdatedSourceMarkdown is null when the Unreleased heading had no items to publish.
/// </summary>
public sealed record PatchNotesPublishResult(
    PatchNotesDocument Document,
    string PublishedMarkdown,
    string? UpdatedSourceMarkdown);
