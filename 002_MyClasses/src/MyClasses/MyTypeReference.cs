/*
 * Models references to types by name and assembly scope, with array and pointer wrappers that
 * forward name and scope reads to the reference they wrap. Kind distinguishes the shapes, and the
 * Is properties read it. QualifiedName joins the full name and the scope's name with a decoded
 * separator, and TypeResolver passes it to Type.GetType first. Plain references cache it, while
 * wrappers recompute it on every read, and setting Scope on a wrapper changes the wrapped
 * reference.
 */
#region	Directives
	using System;
#endregion

internal class TypeReference : NamedMemberRef {
    private AssemblyScope scope;
    private string qualifiedName;
    public int position;

    public TypeReference(string name) : base(name) {
    }

    public virtual ElementType Kind {
        get {
            return ElementType.Plain;
        }
    }

    public bool IsPlain {
        get {
            return Kind == ElementType.Plain;
        }
    }

    public bool IsNestedRef {
        get {
            return Kind == ElementType.NestedRef;
        }
    }

    public bool IsGenericInstance {
        get {
            return Kind == ElementType.GenericInstance;
        }
    }

    public virtual AssemblyScope Scope {
        get {
            return scope;
        }
        set {
            scope = value;
        }
    }

    public virtual string QualifiedName {
        get {
            // Computed lazily and cached, so later changes to Scope or FullName are not reflected
            // once it has been read; Scope must be non-null on first access.
            if (qualifiedName == null) {
                qualifiedName = base.FullName + StringDecoder.Decrypt("\uEB94\uEB98", 60344) + Scope.Name;
            }
            return qualifiedName;
        }
    }
}

internal abstract class WrappedTypeReference : TypeReference {
    private TypeReference inner;

    /// <summary>
    /// The base name is empty because every name and scope read is forwarded to inner.
    /// </summary>
    internal WrappedTypeReference(TypeReference inner) : base(string.Empty) {
        this.inner = inner;
    }

    public TypeReference Inner {
        get {
            return inner;
        }
    }

    public override string FullName {
        get {
            return inner.FullName;
        }
        set {
            throw new NotSupportedException(StringDecoder.Decrypt("", 60633));
        }
    }

    public override string QualifiedName {
        get {
            return inner.QualifiedName;
        }
    }

    public override AssemblyScope Scope {
        get {
            return inner.Scope;
        }
        set {
            inner.Scope = value;
        }
    }
}

internal sealed class ArrayTypeReference : WrappedTypeReference {
    public ArrayTypeReference(TypeReference inner) : base(inner) {
    }

    public override ElementType Kind {
        get {
            return ElementType.Array;
        }
    }

    /// <summary>
    /// Appends a decoded suffix to the wrapped full name; only the getter is overridden, so the
    /// throwing setter from WrappedTypeReference still applies.
    /// </summary>
    public override string FullName {
        get {
            return string.Concat(base.FullName, StringDecoder.Decrypt("\uF819\uF81F", 63554));
        }
    }

    public override string QualifiedName {
        get {
            // Built from the wrapped full name rather than this FullName, so the array marker
            // comes from the decoded middle part, followed by the wrapped scope's name; nothing is
            // cached.
            return string.Concat(base.FullName, StringDecoder.Decrypt("\uE590\uE596\uE5E7\uE5EB", 58827), Scope.Name);
        }
    }
}

internal sealed class PointerTypeReference : WrappedTypeReference {
    public PointerTypeReference(TypeReference inner) : base(inner) {
    }

    public override ElementType Kind {
        get {
            return ElementType.Pointer;
        }
    }

    public override string FullName {
        get {
            return string.Concat(base.FullName, StringDecoder.Decrypt("\uF71C", 63286));
        }
    }

    public override string QualifiedName {
        get {
            // Same pattern as the array case: wrapped full name, a decoded middle part, then the
            // scope name, recomputed on each read.
            return string.Concat(base.FullName, StringDecoder.Decrypt("\uE55B\uE55D\uE551", 58737), Scope.Name);
        }
    }
}
