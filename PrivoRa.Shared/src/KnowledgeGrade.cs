namespace PrivoRa.Shared;

/// <summary>
/// Grades rise with value; None is zero.
/// </summary>
public enum KnowledgeGrade : byte
{
    None,
    Basic,
    Advanced,
    Expert,
    Master,
    /// <summary>
    /// Public knowledge of every detail, whatever the bestiary holds (observers).
    /// </summary>
    Details
}
