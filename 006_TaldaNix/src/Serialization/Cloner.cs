/*
 * Deep-copies an object graph by reflection. Nulls, primitives and strings come back as they are.
 * Arrays are rebuilt element by element using the element type. Class instances are shallow-copied
 * with MemberwiseClone, and then each non-null class-typed field is cloned recursively using the
 * field's declared type.
 */
using System;
using System.Reflection;

namespace TaldaNix.Serialization
{
    internal static class Cloner
    {
        private static readonly MethodInfo memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly BindingFlags bindingAttr =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static object DeepClone(object obj, Type type)
        {
            if (obj == null || type.IsPrimitive || type == typeof(String))
                return obj;

            if (type.IsArray)
            {
                Array arr = (Array)obj;
                // An empty array is returned as the same instance, because there is nothing in it
                // to copy.
                if (arr.Length == 0)
                    return arr;
                Type elemType = type.GetElementType();
                Array copyArr = Array.CreateInstance(elemType, arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    copyArr.SetValue(DeepClone(arr.GetValue(i), elemType), i);
                return copyArr;
            }

            if (type.IsClass)
                obj = memberwiseClone.Invoke(obj, null);

            // GetFields with these flags does not return private fields declared in base classes,
            // so those keep the values copied by MemberwiseClone.
            foreach (FieldInfo field in type.GetFields(bindingAttr))
            {
                // Fields of struct type are left as MemberwiseClone copied them.
                if (field.FieldType.IsClass)
                {
                    object inner = field.GetValue(obj);
                    if (inner != null)
                        field.SetValue(obj, DeepClone(inner, field.FieldType));
                }
            }
            return obj;
        }
    }
}
