/*
 * Immutable record pairing an account and a monster with a knowledge grade and kill, death, damage
 * and experience tallies.
 */
namespace PrivoRa.Shared;

public readonly record struct AccountBestiaryStatisticsDefinition(long Id, long AccountId, long MonsterId,
	KnowledgeGrade Knowledge, long KillCount, long KillAssistCount, long DeathCount, long DamageDealt, long DamageTaken, long ExperienceGained);
