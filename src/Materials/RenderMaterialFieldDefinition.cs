/*
 * Describes one custom material field by display name, prefixed storage key and default, and
 * reads, writes or adds its value in a material's field dictionary. The non-generic base lets
 * definitions of differing value types sit in one collection and be used through object-typed
 * calls. The generic subclass compiles delegates once per value type, in its static constructor.
 * These delegates call the FieldDictionary Add, Set and TryGetValue overloads that take a string
 * and T, and every instance for that T shares them. Reads fall back to the instance's default when
 * the field is absent, and object-typed writes turn null into that default.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using Rhino.Render.Fields;

namespace Eltador.Rhino.Plugin.Materials;

/// <summary>
/// Provides a non-generic base type for a render content field definition, allowing them to be stored in a heterogeneous
/// list or other data structure.
/// </summary>
public abstract class RenderMaterialFieldDefinition
{
    public abstract string Name { get; }

    public abstract string InternalName { get; }

    /// <summary>
    /// Adds the field to the material's dictionary under InternalName, seeded with the definition's
    /// default.
    /// </summary>
    public abstract void AddWithDefaultValue(EltadorRenderMaterial material);

    /// <summary>
    /// Returns the stored value boxed, or the default when the field is absent.
    /// </summary>
    public abstract object GetValue(EltadorRenderMaterial material);

    public abstract void SetValue(EltadorRenderMaterial material, object value);
}

/// <summary>
/// Provides information about a specific render content field and an efficient way to set/remove/query its values.
/// </summary>
/// <typeparam name="T">The render content field value type (e.g. double, int, string, etc.)</typeparam>
[SuppressMessage("ReSharper", "StaticMemberInGenericType", Justification = "Static members are optimized for 1-n generic arg combinations. This is intentional as it means that only one lambda expression needs to be compiled per type argument.")]
public class RenderMaterialFieldDefinition<T> : RenderMaterialFieldDefinition
{
    /// <summary>
    /// Returned on read when the field is absent, written when SetValue gets null, and used as the
    /// initial value by AddWithDefaultValue.
    /// </summary>
    private readonly T _default;
    
    public override string Name { get; }

    public override string InternalName { get; }

    private static Action<FieldDictionary, string, T> AddMethod { get; }
    
    private static Action<FieldDictionary, string, T> SetMethod { get; }

    private static TryGetMethodDelegate TryGetMethod { get; }

    /// <summary>
    /// Runs once per closed type T, so for example all double definitions share one set of compiled
    /// delegates. If a needed overload is not found for T, GetMethodInfo throws here, and the first
    /// use of that type fails with a TypeInitializationException wrapping the ArgumentException.
    /// </summary>
    static RenderMaterialFieldDefinition()
    {
        AddMethod = BuildAddMethod();
        SetMethod = BuildSetMethod();
        TryGetMethod = BuildTryGetMethod();
    }

    /// <summary>
    /// The FieldDictionary::Add method is generic and performs validation of new property values. This cannot be bypassed using
    /// Eltador's current CI build pipeline (still .NET Framework), since the Set methods are not generic. Therefore we build
    /// a cached, generic version ourselves of this specific method to use during render content setup.
    /// </summary>
    /// <returns>Generic, compiled 'add' method for setting values</returns>
    private static Action<FieldDictionary, string, T> BuildAddMethod()
    {
        var addMethodReference = GetMethodInfo(nameof(FieldDictionary.Add), [typeof(string), typeof(T)]);

        var fieldsVariable = Expression.Parameter(typeof(FieldDictionary), "fields");
        var nameVariable = Expression.Parameter(typeof(string), "name");
        var valueVariable = Expression.Parameter(typeof(T), "val");

        // The compiled lambda is equivalent to (fields, name, val) => fields.Add(name, val), bound
        // to the overload found above.
        var call = Expression.Call(fieldsVariable, addMethodReference, nameVariable, valueVariable);
        var lambda = Expression.Lambda<Action<FieldDictionary, string, T>>(call, fieldsVariable, nameVariable, valueVariable);

        return lambda.Compile();
    }

    /// <summary>
    /// The FieldDictionary::Set method is generic and performs validation of new property values. This cannot be bypassed using
    /// Eltador's current CI build pipeline (still .NET Framework), since the Set methods are not generic. Therefore we build
    /// a cached, generic version ourselves of this specific method to use during material loading.
    /// </summary>
    /// <returns>Generic, compiled 'set' method for setting values</returns>
    private static Action<FieldDictionary, string, T> BuildSetMethod()
    {
        var setMethodReference = GetMethodInfo(nameof(FieldDictionary.Set), [typeof(string), typeof(T)]);

        var fieldsVariable = Expression.Parameter(typeof(FieldDictionary), "fields");
        var nameVariable = Expression.Parameter(typeof(string), "name");
        var valueVariable = Expression.Parameter(typeof(T), "val");

        var call = Expression.Call(fieldsVariable, setMethodReference, nameVariable, valueVariable);
        var lambda = Expression.Lambda<Action<FieldDictionary, string, T>>(call, fieldsVariable, nameVariable, valueVariable);

        return lambda.Compile();
    }

    /// <summary>
    /// The FieldDictionary::TryGetValue method is generic and performs validation of new property values. This cannot be bypassed using
    /// Eltador's current CI build pipeline (still .NET Framework), since the Set methods are not generic. Therefore we build
    /// a cached, generic version ourselves of this specific method to use during material loading.
    /// </summary>
    private static TryGetMethodDelegate BuildTryGetMethod()
    {
        // The value parameter is a by-reference T because TryGetValue returns the value through an
        // out parameter.
        var getMethodReference = GetMethodInfo(nameof(FieldDictionary.TryGetValue), [typeof(string), typeof(T).MakeByRefType()]);
        
        var fieldsVariable = Expression.Parameter(typeof(FieldDictionary), "fields");
        var nameVariable = Expression.Parameter(typeof(string), "name");
        var valueVariable = Expression.Parameter(typeof(T).MakeByRefType(), "val");

        var resultVariable = Expression.Variable(typeof(bool), "result");
        // The block stores the call's bool in a local and ends with it, so that local becomes the
        // lambda's return value while the value itself flows out through the by-ref parameter.
        var block = Expression.Block([resultVariable],
            Expression.Assign(resultVariable, Expression.Call(fieldsVariable, getMethodReference, nameVariable, valueVariable)),
            resultVariable);

        var lambda = Expression.Lambda<TryGetMethodDelegate>(block, fieldsVariable, nameVariable, valueVariable);
            
        return lambda.Compile();
    }

    private static MethodInfo GetMethodInfo(string name, Type[] argumentTypes)
    {
        var methodInfo = typeof(FieldDictionary).GetMethod(name, argumentTypes);
        if (methodInfo == null)
            throw new ArgumentException($"Unable to locate '{nameof(FieldDictionary)}.{name}' method for type {typeof(T)}.");
        return methodInfo;
    }

    public RenderMaterialFieldDefinition(string name, T @default)
    {
        Name = name;
        // For example the name Roughness is stored under the key EltadorRoughness; Name itself is
        // never used as a key.
        InternalName = $"Eltador{name}";
        _default = @default;
    }
        
    public override void AddWithDefaultValue(EltadorRenderMaterial material)
    {
        AddMethod(material.Fields, InternalName, _default);
    }

    public override object GetValue(EltadorRenderMaterial material)
    {
        return GetTypedValue(material);
    }

    public T GetTypedValue(EltadorRenderMaterial material)
    {
        // When TryGetValue fails, the out value is ignored and the definition's default is
        // returned instead.
        return TryGetMethod(material.Fields, InternalName, out var result) ? result : _default;
    }
    
    public override void SetValue(EltadorRenderMaterial material, object value)
    {
        // Null becomes the default; any other value is cast to T, which throws
        // InvalidCastException when the boxed type differs, for example a boxed int for a double
        // field.
        SetTypedValue(material, value != null ? (T)value : _default);
    }

    public void SetTypedValue(EltadorRenderMaterial material, T value)
    {
        SetMethod(material.Fields, InternalName, value);
    }

    /// <summary>
    /// A custom delegate type is needed because the built-in Func and Action delegates cannot
    /// declare an out parameter.
    /// </summary>
    private delegate bool TryGetMethodDelegate(FieldDictionary fields, string name, out T val);
}
