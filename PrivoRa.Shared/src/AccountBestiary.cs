/*
 * Holds one account's combat totals and knowledge grade against a single monster.
 */
namespace PrivoRa.Shared;

public readonly record struct AccountBestiary(
    long StatisticsId,
    long MonsterId,
    KnowledgeGrade Knowledge,
    long KillCount,
    long KillAssistCount,
    long DeathCount,
    long DamageDealt,
    long DamageTaken,
    long ExperienceGained);
