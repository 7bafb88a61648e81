using System.Collections.Generic;
using System.Linq;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

/// <summary>
/// Immutable subscribed definition paired with its revision-stamped account state.
/// </summary>
internal readonly record struct MonsterKnowledgeEntry(
  SubscribedMonsterDefinition Definition,
  AccountBestiary? Bestiary)
{
  /// <summary>
  /// Knowledge granted by encounter facts.
  /// </summary>
  public KnowledgeGrade Knowledge => Bestiary?.Knowledge ?? KnowledgeGrade.None;
}

/// <summary>
/// Applies ordered monster-definition and account-bestiary transactions.
/// </summary>
internal sealed class MonsterKnowledgeCache
{
  /// <summary>
  /// Stored after validation but not read by any member here.
  /// </summary>
  private readonly KnowledgeGrade _publicKnowledge;
  /// <summary>
  /// These dictionaries are replaced as a whole rather than edited in place, so readers only ever
  /// see committed state.
  /// </summary>
  private Dictionary<long, SubscribedMonsterDefinition> _definitions = new();
  private Dictionary<long, AccountBestiary> _bestiary = new();
  private StagingUpdate? _staging;

  /// <summary>
  /// Builds a presentation policy. In-world clients should demand facts.
  /// </summary>
  public MonsterKnowledgeCache(
    KnowledgeGrade publicKnowledge = KnowledgeGrade.None)
  {
    // Only None or Details are accepted, and any other grade throws.
    if (publicKnowledge is not (KnowledgeGrade.None or KnowledgeGrade.Details))
      throw new ArgumentOutOfRangeException(nameof(publicKnowledge));
    _publicKnowledge = publicKnowledge;
  }

  /// <summary>
  /// Latest committed combined revision.
  /// </summary>
  public long Revision { get; private set; }

  /// <summary>
  /// Enumerates subscribed rows with paired current bestiary state.
  /// </summary>
  public IEnumerable<MonsterKnowledgeEntry> Entries
    => _definitions.Values.Select(definition =>
      new MonsterKnowledgeEntry(
        definition,
        _bestiary.TryGetValue(definition.Id, out AccountBestiary bestiary)
          ? bestiary
          : null));

  /// <summary>
  /// Returns the committed definition or fails for a stale target reference.
  /// </summary>
  public SubscribedMonsterDefinition GetDefinition(long monsterId)
  {
    if (!_definitions.TryGetValue(monsterId, out SubscribedMonsterDefinition definition))
      throw new InvalidDataException("The monster definition is not present in the subscription.");
    return definition;
  }

  /// <summary>
  /// Attempts read-only access to the committed definition.
  /// </summary>
  public bool TryGetDefinition(
    long monsterId,
    out SubscribedMonsterDefinition definition)
      => _definitions.TryGetValue(monsterId, out definition!);

  /// <summary>
  /// Attempts read-only access to the committed bestiary row.
  /// </summary>
  public bool TryGetBestiary(long monsterId, out AccountBestiary bestiary)
    => _bestiary.TryGetValue(monsterId, out bestiary!);

  /// <summary>
  /// Opens one staging revision from the committed revision.
  /// </summary>
  public void Begin(MonsterKnowledgeBeginMessage message)
  {
    // Revisions must rise by exactly one, and only one transaction may be open at a time; a
    // repeated or skipped Begin throws and leaves committed state untouched.
    if (message.Revision != Revision + 1L || _staging is not null)
      throw new InvalidDataException("The monster-knowledge revision is out of order.");
    // A reset starts from empty maps, while a delta copies the committed maps so that batches
    // never touch them before commit.
    _staging = message.Reset
      ? new StagingUpdate(message.Revision, new(), new())
      : new StagingUpdate(
        message.Revision,
        new(_definitions),
        new(_bestiary));
  }

  /// <summary>
  /// Applies a validated definition mutation batch.
  /// </summary>
  public void Apply(MonsterDefinitionBatchMessage message)
  {
    StagingUpdate staging = Require(message.Revision);
    foreach (MonsterDefinitionChange change in message.Changes)
    {
      // Removing an id that is absent is a no-op, and a repeated id in one batch means the last
      // change wins.
      if (change.Removed)
        staging.Definitions.Remove(change.Definition.Id);
      else
        staging.Definitions[change.Definition.Id] = change.Definition;
    }
  }

  /// <summary>
  /// Applies a validated account-bestiary mutation batch.
  /// </summary>
  public void Apply(AccountBestiaryBatchMessage message)
  {
    StagingUpdate staging = Require(message.Revision);
    foreach (AccountBestiaryChange change in message.Changes)
    {
      // Rows are keyed by MonsterId, so removing or replacing a row follows the same
      // last-change-wins rule as definitions.
      if (change.Removed)
        staging.Bestiary.Remove(change.Bestiary.MonsterId);
      else
        staging.Bestiary[change.Bestiary.MonsterId] = change.Bestiary;
    }
  }

  /// <summary>
  /// Commits the open transaction: its post-image replaces the committed maps as a whole and its
  /// revision becomes the committed one.
  /// </summary>
  public void Complete(MonsterKnowledgeReadyMessage message)
  {
    StagingUpdate staging = Require(message.Revision);
    _definitions = staging.Definitions;
    _bestiary = staging.Bestiary;
    Revision = staging.Revision;
    _staging = null;
  }

  /// <summary>
  /// Replaces stale presentation state when a session ends before commit.
  /// </summary>
  public void Reset()
  {
    // Dropping the open staging as well lets the next Begin start again from revision 1.
    _definitions = new();
    _bestiary = new();
    _staging = null;
    Revision = 0L;
  }

  /// <summary>
  /// Finds the one open transaction matching a child batch.
  /// </summary>
  private StagingUpdate Require(long revision)
  {
    StagingUpdate? staging = _staging;
    // A missing transaction and a revision mismatch both fail here, so child batches can only land
    // in the open revision.
    if (staging?.Revision != revision)
      throw new InvalidDataException("The monster-knowledge update has no matching begin message.");
    return staging!;
  }

  /// <summary>
  /// Private complete post-image until the commit crosses the boundary.
  /// </summary>
  private sealed class StagingUpdate
  {
    public StagingUpdate(
      long revision,
      Dictionary<long, SubscribedMonsterDefinition> definitions,
      Dictionary<long, AccountBestiary> bestiary)
    {
      Revision = revision;
      Definitions = definitions;
      Bestiary = bestiary;
    }

    public long Revision { get; }
    public Dictionary<long, SubscribedMonsterDefinition> Definitions { get; }
    public Dictionary<long, AccountBestiary> Bestiary { get; }
  }
}
