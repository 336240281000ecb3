/*
 * Two enums: ElementType names five values, and HandlerKind declares no members.
 */
#region	Directives
#endregion

internal enum ElementType {
    Plain,
    NestedRef,
    GenericInstance,
    Array,
    Pointer
}

internal enum HandlerKind {
}
