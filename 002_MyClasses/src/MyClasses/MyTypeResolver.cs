/*
 * Turns TypeReference names into runtime types with Type.GetType, trying the assembly-qualified
 * name before the bare full name. A static constructor runs before the first use of TypeResolver
 * and hooks AppDomain.AssemblyResolve. The hook answers a failed load whose name equals this
 * code's own assembly full name with that assembly, and returns null for any other name.
 */
#region	Directives
	using System;
	using System.Reflection;
#endregion

internal sealed class TypeResolver {
    static TypeResolver() {
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
    }

    internal static Type ResolveType(TypeReference reference) {
        Type type = Type.GetType(reference.QualifiedName);
        if (type == null) {
            type = Type.GetType(reference.FullName);
            // When neither name resolves, null is returned only for one excluded name; any other
            // name throws, with the qualified name in the message.
            if (type == null && reference.FullName != StringDecoder.Decrypt("", 59932)) {
                throw new InvalidOperationException(string.Format(StringDecoder.Decrypt("", 58582), reference.QualifiedName));
            }
        }
        return type;
    }

    internal static Type[] ResolveTypes(TypeReference[] references) {
        Type[] types = new Type[references.Length];
        // Resolution stops at the first unresolvable reference because ResolveType throws, so no
        // partially filled array is returned.
        for (int i = 0; i < references.Length; i++) {
            types[i] = ResolveType(references[i]);
        }
        return types;
    }

    private static Assembly ResolveAssembly(object sender, ResolveEventArgs args) {
        Assembly assembly = typeof(TypeResolver).Assembly;
        if (args.Name == assembly.FullName) {
            return assembly;
        }
        return null;
    }
}
