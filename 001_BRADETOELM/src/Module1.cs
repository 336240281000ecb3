/// <summary>
/// Empty internal class with no members or behaviour.
/// </summary>
internal class Module1
{
}
