using System;
using System.Linq.Expressions;
using System.Reflection;
using Rhino.Render;
using Rhino.Render.Fields;

namespace Eltador.Rhino.Plugin.Materials
{
    public class RenderMaterialFieldDefinition<T> : RenderMaterialFieldDefinition
    {
        private readonly T _default;

        public override string Name
        {
            get;
        }

        public override string InternalName
        {
            get;
        }

        private static Action<FieldDictionary, string, T> AddMethod
        {
            get;
        }

        private static Action<FieldDictionary, string, T> SetMethod
        {
            get;
        }

        private static TryGetMethodDelegate TryGetMethod
        {
            get;
        }

        private delegate bool TryGetMethodDelegate(FieldDictionary fields, string name, out T val);

        static RenderMaterialFieldDefinition()
        {
            AddMethod = BuildAddMethod();
            SetMethod = BuildSetMethod();
            TryGetMethod = BuildTryGetMethod();
        }

        private static Action<FieldDictionary, string, T> BuildAddMethod()
        {
            MethodInfo methodInfo = GetMethodInfo(nameof(FieldDictionary.Add), new[] { typeof(string), typeof(T) });
            
            ParameterExpression fields = Expression.Parameter(typeof(FieldDictionary), "fields");
            ParameterExpression name = Expression.Parameter(typeof(string), "name");
            ParameterExpression val = Expression.Parameter(typeof(T), "val");
            MethodCallExpression methodCallExpression = Expression.Call(fields, methodInfo, name, val);

            return Expression.Lambda<Action<FieldDictionary, string, T>>(methodCallExpression, fields, name, val).Compile();
        }

        private static Action<FieldDictionary, string, T> BuildSetMethod()
        {
            MethodInfo methodInfo = GetMethodInfo(nameof(FieldDictionary.Set), new[] { typeof(string), typeof(T) });
            
            ParameterExpression fields = Expression.Parameter(typeof(FieldDictionary), "fields");
            ParameterExpression name = Expression.Parameter(typeof(string), "name");
            ParameterExpression val = Expression.Parameter(typeof(T), "val");
            MethodCallExpression methodCallExpression = Expression.Call(fields, methodInfo, name, val);
            
            return Expression.Lambda<Action<FieldDictionary, string, T>>(methodCallExpression, fields, name, val).Compile();
        }

        private static TryGetMethodDelegate BuildTryGetMethod()
        {
            MethodInfo methodInfo = GetMethodInfo(nameof(FieldDictionary.TryGetValue), new[] { typeof(string), typeof(T).MakeByRefType() });
            
            ParameterExpression fields = Expression.Parameter(typeof(FieldDictionary), "fields");
            ParameterExpression name = Expression.Parameter(typeof(string), "name");
            ParameterExpression val = Expression.Parameter(typeof(T).MakeByRefType(), "val");
            ParameterExpression result = Expression.Variable(typeof(bool), "result");
            MethodCallExpression methodCallExpression = Expression.Call(fields, methodInfo, name, val);
            
            BlockExpression blockExpression = Expression.Block(new[] { result },
                Expression.Assign(result, methodCallExpression),
                result);
            
            return Expression.Lambda<TryGetMethodDelegate>(blockExpression, fields, name, val).Compile();
        }

        private static MethodInfo GetMethodInfo(string name, Type[] argumentTypes)
        {
            MethodInfo method = typeof(FieldDictionary).GetMethod(name, argumentTypes);
            if (method == null)
            {
                throw new ArgumentException($"Unable to locate '{nameof(FieldDictionary)}.{name}' method for type {typeof(T)}.");
            }

            return method;
        }

        public RenderMaterialFieldDefinition(string name, T @default)
        {
            this.Name = name;
            this.InternalName = "Eltador" + name;
            this._default = @default;
        }

        public override void AddWithDefaultValue(EltadorRenderMaterial material)
        {
            // We need to set the default value through the base material's Fields property.
            AddMethod(material.Fields, this.InternalName, this._default);
        }

        public override object GetValue(EltadorRenderMaterial material)
        {
            return this.GetTypedValue(material);
        }

        public T GetTypedValue(EltadorRenderMaterial material)
        {
            if (TryGetMethod(material.Fields, this.InternalName, out T value))
            {
                return value;
            }

            return _default;
        }

        public override void SetValue(EltadorRenderMaterial material, object value)
        {
            T typedValue = (T)value;
            this.SetTypedValue(material, typedValue != null ? typedValue : this._default);
        }

        public void SetTypedValue(EltadorRenderMaterial material, T value)
        {
            SetMethod(material.Fields, this.InternalName, value);
        }
    }
}
