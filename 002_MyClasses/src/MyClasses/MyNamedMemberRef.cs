/*
 * Wraps one name string, set at construction and replaceable later through virtual FullName.
 */
#region	Directives
#endregion

internal class NamedMemberRef {
    private string fullName;

    public NamedMemberRef(string name) {
        fullName = name;
    }

    public virtual string FullName {
        get {
            return fullName;
        }
        set {
            fullName = value;
        }
    }
}
