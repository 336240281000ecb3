/*
 * Holds mutable counters and references as public fields, with no behavior of its own.
 */
#region	Directives
#endregion

internal class ResolveState {
    public HandlerKind owner;
    public int depth;
    public int hits;
    public int misses;
    public int flags;
    public TypeReference source;
    public int count;
}
