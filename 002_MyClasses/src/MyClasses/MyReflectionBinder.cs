/*
 * Binds reflection lookups by exact type equality rather than by conversion: fields by the value's
 * runtime type, and methods and properties by parameter types. An optional set of generic type
 * arguments and an expected return type are fixed at construction. BindToMethod and SelectMethod
 * filter candidates the same way: they keep generic definitions only when type arguments were
 * supplied, close them with those arguments, and then pass the parameters to one of the two
 * ParametersMatch overloads. Each bind method returns the first candidate in array order that
 * passes, or null when none does.
 */
#region	Directives
	using System;
	using System.Drawing.Imaging;
	using System.Reflection.Emit;
	using System.Reflection;
#endregion

#region Binder class 

internal sealed class ReflectionBinder : System.Reflection.Binder {
    /// <summary>
    /// Expected return type. SelectMethod compares it with each candidate's return type, while
    /// SelectProperty uses its own parameter of the same name instead.
    /// </summary>
    private Type returnType;
    private Type[] typeParameters;
    /// <summary>
    /// True only when at least one type argument was given, so a null or empty array makes the
    /// binder match non-generic methods only.
    /// </summary>
    private bool isGeneric;
    
    public ReflectionBinder(Type returnType) {
        this.returnType = returnType;
    }
    
    public ReflectionBinder(Type returnType, Type[] typeParameters) {
        this.returnType = returnType;
        this.typeParameters = typeParameters;
        isGeneric = (typeParameters != null) && (typeParameters.Length > 0);
    }
    
    #region Overridden binder methods
    
    /// <summary>
    /// The culture argument is ignored. An InvalidCastException yields null, and any other
    /// exception from Convert passes through to the caller.
    /// </summary>
    public override Object ChangeType(Object value, Type type, System.Globalization.CultureInfo culture) {
        try {
            return Convert.ChangeType(value, type);
        }
        catch (InvalidCastException) {
            return null;
        }
    }
    
    public override FieldInfo BindToField(System.Reflection.BindingFlags bindingAttr, FieldInfo[] match, 
        Object value, System.Globalization.CultureInfo culture) {
        
        // The match must be exact: a field of type object does not accept a string value, and a
        // null value matches no field.
        for (int i=0; i < match.Length; i++) {
            if (value != null && match[i].FieldType.Equals(value.GetType())) {
                return match[i];
            }
        }
        
        return null;
    }
    
    public override MethodBase BindToMethod(System.Reflection.BindingFlags bindingAttr, MethodBase[] match, 
        ref Object[] args, System.Reflection.ParameterModifier[] modifiers, System.Globalization.CultureInfo culture, String[] names, out Object state) {
        state = null;
        
        foreach (MethodBase candidate in match) {
            MethodBase method = candidate;
            
            // Generic definitions are considered only when type arguments were supplied, and
            // non-generic methods only when they were not.
            if (isGeneric != method.IsGenericMethodDefinition) {
                continue;
            }
            if (isGeneric) {
                try {
                    // Closing the definition can throw on an arity or constraint mismatch, and a
                    // constructor makes the cast throw; either way the candidate is skipped.
                    method = ((MethodInfo)method).MakeGenericMethod(typeParameters);
                }
                catch (Exception) {
                    continue;
                }
            }
            // Parameters are read from the closed method, so generic parameter types are already
            // substituted before comparison, e.g. T has become int.
            var parameters = method.GetParameters();
            //for method with parameters <method>(param, ...)
            if (ParametersMatch(parameters, args)) {
                return method;
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// There is nothing to undo here: BindToMethod never reorders args and always hands back null
    /// state.
    /// </summary>
    public override void ReorderArgumentArray(ref Object[] args, Object state) {
    }
    
    public override PropertyInfo SelectProperty(System.Reflection.BindingFlags bindingAttr, PropertyInfo[] match, 
        Type returnType, Type[] indexes, System.Reflection.ParameterModifier[] modifiers) {
        
        // Here returnType is the parameter, not the field, so the property type must equal the
        // caller's requested type exactly before its index parameters are compared with indexes.
        foreach (PropertyInfo property in match) {
            if (property.PropertyType.Equals(returnType)) {
                if (ParametersMatch(property.GetIndexParameters(), indexes)) {
                    return property;
                }
            }
        }
        
        return null;
    }
    
    public override MethodBase SelectMethod(System.Reflection.BindingFlags bindingAttr, MethodBase[] match, 
        Type[] types, System.Reflection.ParameterModifier[] modifiers) {
        MethodBase selected = null;
        
        foreach (MethodBase candidate in match) {
            MethodBase member = candidate;
            var method = member as MethodInfo;
            
            if (isGeneric != member.IsGenericMethodDefinition) {
                continue;
            }
            // Arity is checked before closing, so definitions with the wrong count of type
            // parameters are skipped without relying on an exception.
            if (isGeneric && member.GetGenericArguments().Length != typeParameters.Length) {
                continue;
            }
            if (method != null) {
                if (isGeneric) {
                    try {
                        member = method = method.MakeGenericMethod(typeParameters);
                    }
                    catch (Exception) {
                        continue;
                    }
                }
                // Only MethodInfo candidates have a return type; constructors skip this check and
                // are judged on their parameters alone.
                if (!method.ReturnType.Equals(returnType)) {
                    continue;
                }
            }
            
            if (ParametersMatch(member.GetParameters(), types)) {
                selected = member;
                // The first match wins, so overloads later in match are never considered.
                break;
            }
        }
        
        return selected;
    }

    #endregion '~~~ Overridden binder methods
    
    #region Helper methods
    
    /// <summary>
    /// Each argument's runtime type must equal its formal type exactly; a null argument, or an int
    /// passed where long is declared, fails the match.
    /// </summary>
    bool ParametersMatch(ParameterInfo[] parameters, Object[] args) {
        //First check for similar argument & parameter counts
        if (parameters.Length != args.Length) {
            return false;
        }

        //Validate that all the actual argument types specified can be applied to the formal parameter types
        for (int i=0; i < parameters.Length; i++) {
            if (args[i] == null || !parameters[i].ParameterType.Equals(args[i].GetType())) {
                return false;
            }
        }
        
        return true;
    }


    /// <summary>
    /// Signature-based variant that compares declared types position by position, so an int
    /// parameter matches only typeof(int) and never a base type or interface.
    /// </summary>
    static bool ParametersMatch(ParameterInfo[] parameters, Type[] args) {
        //First check for similar argument & parameter counts
        if (parameters.Length != args.Length) {
            return false;
        }

        //Validate that all the actual argument types specified can be applied to the formal parameter types
        for (int i=0; i < parameters.Length; i++) {
            if (!parameters[i].ParameterType.Equals(args[i])) {
                return false;
            }
        }
        
        return true;
    }
    
    #endregion '~~~ Helper methods
}

#endregion '~~~ Binder class 
