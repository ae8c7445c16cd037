/*
 * Each lookup walks from the given type up its BaseType chain and asks each type only for the
 * members it declares. As a result, a member on a derived type wins over a base member of the same
 * name, and private members of base types are still reached. FindType searches every assembly
 * loaded in the domain and returns the first match in the order the assemblies are listed. The
 * value helpers build on these lookups and return null or false for a missing member instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Reflection;

namespace ADOFAI.HiddenEditorFeatures
{
    /// <summary>
    /// Reads the game's members by name, public or not, declared on the type or a base. A miss gives
    /// null or false.
    /// </summary>
    internal static class ReflectionHelper
    {
        private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        internal static Type FindType(string fullName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The false argument makes a miss return null rather than throw. A nested type is
                // found only by its name with + as the separator.
                Type type = assembly.GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        internal static object GetStaticProperty(Type type, string name)
        {
            PropertyInfo property = FindProperty(type, name);
            // An instance property counts as missing here. A property whose value is null looks
            // the same as a missing one.
            return property != null && property.GetMethod != null && property.GetMethod.IsStatic ? property.GetValue(null, null) : null;
        }

        internal static object GetStaticField(Type type, string name)
        {
            FieldInfo field = FindField(type, name);
            return field != null && field.IsStatic ? field.GetValue(null) : null;
        }

        internal static bool TryGetField(object instance, string name, out object value)
        {
            // The result is true whenever the field exists, even if its value is null, so callers
            // can tell a missing field apart from an empty one.
            FieldInfo field = instance == null ? null : FindField(instance.GetType(), name);
            value = field?.GetValue(instance);
            return field != null;
        }

        /// <summary>False where the field is missing or the value does not fit its type.</summary>
        internal static bool TrySetField(object instance, string name, object value)
        {
            FieldInfo field = instance == null ? null : FindField(instance.GetType(), name);
            // This guards the cases where SetValue would fail: null going into a value-type field,
            // or a value of another type. IsInstanceOfType allows no numeric widening, so a boxed
            // int going into a long field gives false.
            if (field == null || (value == null ? field.FieldType.IsValueType : !field.FieldType.IsInstanceOfType(value)))
            {
                return false;
            }

            field.SetValue(instance, value);
            return true;
        }

        internal static PropertyInfo FindProperty(Type type, string name)
        {
            return FindMember(type, current => current.GetProperties(AnyMember).FirstOrDefault(property => property.Name == name));
        }

        /// <summary>
        /// The first method with the name and parameter count; where firstParameterType is given, the
        /// first parameter's type full name must match it.
        /// </summary>
        internal static MethodInfo FindMethod(Type type, string name, int parameterCount, string firstParameterType = null)
        {
            return FindMember(type, current => current.GetMethods(AnyMember).FirstOrDefault(method =>
            {
                ParameterInfo[] parameters = method.GetParameters();
                // FullName is the namespace-qualified name, such as System.String. If
                // firstParameterType is given together with a parameterCount of 0, no method can
                // match.
                return method.Name == name
                    && parameters.Length == parameterCount
                    && (firstParameterType == null || (parameterCount > 0 && parameters[0].ParameterType.FullName == firstParameterType));
            }));
        }

        private static FieldInfo FindField(Type type, string name)
        {
            return FindMember(type, current => current.GetField(name, AnyMember));
        }

        private static T FindMember<T>(Type type, Func<Type, T> lookup) where T : MemberInfo
        {
            // Walking the bases by hand with DeclaredOnly is what reaches private members of base
            // types, which reflection does not return for a derived type.
            for (Type current = type; current != null; current = current.BaseType)
            {
                T member = lookup(current);
                if (member != null)
                {
                    return member;
                }
            }

            return null;
        }
    }
}
