/// <summary>
/// Holds the version string as a const, so referencing assemblies compile its value into
/// themselves.
/// </summary>
public static class ProgramVersions
{
   public const string JavelinVersion = "6.8.0.490"; 
}
