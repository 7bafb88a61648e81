namespace PrivoRa.Client.World;

/// <summary>What the bestiary search text is matched against: monster names, drop names or map names.</summary>
internal enum BestiarySearchMode { Monster, Drop, Map }

internal enum BestiaryDetailTab { Overview, Stats, Drops, Spawns }

internal enum BestiaryProfileFilter { All, Mir2, Mir3 }

/// <summary>Each grade filter matches that knowledge grade only.</summary>
internal enum BestiaryKnowledgeFilter { All, Basic, Advanced, Expert, Master }

internal enum BestiaryTypeFilter { All, Ordinary, Boss }
