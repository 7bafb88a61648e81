using System.Drawing;
using PrivoRa.Client.World.Objects;

namespace PrivoRa.Client.World;

/// <summary>Finds the cell a monster is chasing towards; false when it pursues nothing.</summary>
internal delegate bool TryGetPursuitTargetLocation(MonsterObject monster, out Point location);
