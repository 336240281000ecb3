/*
 * Holds only a settable name string, with no other state or behaviour.
 */
#region	Directives
#endregion

internal class AssemblyScope {
    public string Name { get; set; }
}
