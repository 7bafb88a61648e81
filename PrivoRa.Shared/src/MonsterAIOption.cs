/*
 * Pairs a numeric value with a name, and displays only the name.
 */
namespace PrivoRa.Shared
{
    public sealed record MonsterAIOption(ushort Value, string Name)
    {
        /// <summary>
        /// Value never appears in the text, so equal names look alike.
        /// </summary>
        public override string ToString() => Name;
    }

}
