/*
 * Gathers string, dictionary and reflection helpers, plus a JSON contract resolver. The reflection
 * helpers find a method by name and exact parameter types among public, non-public, static and
 * instance members. They also map an async method's state-machine method back to the method that
 * declares it. LowercaseContractResolver makes Newtonsoft.Json use lowercased property names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using CalnoLix.Entities;
using Newtonsoft.Json.Serialization;

namespace CalnoLix {
    public static class Extensions {

        /// <summary>
        /// Collects every text that sits between a begin marker and the next end marker, scanning
        /// left to right. For "a[x]b[y]" with "[" and "]" the result is ["x", "y"]. An unclosed
        /// trailing "[" is ignored.
        /// </summary>
        public static List<string> SubstringBetween(this string s, string begin, string end) {
            List<string> result = new List<string>();
            int beginIdx = s.IndexOf(begin, 0);
            while (beginIdx >= 0) {
                int startIdx = beginIdx + begin.Length;
                int endIdx = s.IndexOf(end, startIdx);
                if (endIdx < 0) {
                    break;
                }
                result.Add(s.Substring(startIdx, endIdx - startIdx));
                // The next search starts after the end marker just found, so matches never
                // overlap. For "[[a]]" the only result is "[a".
                beginIdx = s.IndexOf(begin, endIdx + end.Length);
            }
            return result;
        }
        
        /// <summary>
        /// Left in because the grpc data delta style fireCountBP.RemoveAll()
        /// </summary>
        /// <param name="dict"></param>
        /// <param name="match"></param>
        /// <typeparam name="K"></typeparam>
        /// <typeparam name="V"></typeparam>
        public static void RemoveAll<K, V>(this IDictionary<K, V> dict, Func<K, V, bool> match) {
            // The keys are copied to an array first, so entries can be removed while the matches
            // are being found.
            foreach (var key in dict.Keys.ToArray().Where(key => match(key, dict[key]))) dict.Remove(key);
        }

        // the standard declaredType.GetMethod(original.Name) returns only the first matching name, which may not be the one we want

        public static MethodInfo GetMethod(this Type declaredType, System.Reflection.MethodBase originalMethod) {
            // The parameter types are collected in declaration order, so the lookup below matches
            // the exact signature rather than only the name.
            ParameterInfo[] parameters = originalMethod.GetParameters();
            List<Type> parameterTypes = new List<Type>();
            foreach (ParameterInfo param in parameters) {
                parameterTypes.Add(param.ParameterType);
            }
            // Returns null when no method has this name with exactly these parameter types.
            MethodInfo info = declaredType.GetMethod(originalMethod.Name, BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Static | BindingFlags.Instance, Type.DefaultBinder, parameterTypes.ToArray(), null);

            return info;
        }

        /// <summary>
        /// Same lookup as the overload above, with the parameter types taken from MethodParameter
        /// entries instead of reflection data.
        /// </summary>
        public static MethodInfo GetMethod(this Type declaredType, string name, List<MethodParameter> methodParameters) {
            List<Type> parameterTypes = new List<Type>();
            foreach (var param in methodParameters) {
                parameterTypes.Add(param.ParameterType);
            }
            MethodInfo info = declaredType.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Static | BindingFlags.Instance, Type.DefaultBinder, parameterTypes.ToArray(), null);

            return info;
        }

        /// <summary>
        /// The given method is expected to belong to an async state-machine type nested in the real
        /// method's class. That outer class is searched for the method whose
        /// AsyncStateMachineAttribute names the nested type. Null is returned when either type
        /// level is missing.
        /// </summary>
        public static MethodBase GetRealMethodFromAsyncMethod(this MethodBase asyncMethod) {
            var generatedType = asyncMethod.DeclaringType;
            if (generatedType == null)
                return null;

            var originalType = generatedType.DeclaringType;
            if (originalType == null)
                return null;

            // Public and non-public methods are searched, as an async method may be private.
            var methodInfos = originalType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            var info = methodInfos.Select(methodInfo => new {
                methodInfo,
                attr = methodInfo.GetCustomAttribute<AsyncStateMachineAttribute>()
            }).Where(i => i.attr != null && i.attr.StateMachineType == generatedType).Select(i => i.methodInfo);
            try {
                // Single throws when there is no match or more than one, and both cases end as
                // null.
                return info.Single();
            }
            catch {
                return null;
            }
        }

    }

	public class LowercaseContractResolver: DefaultContractResolver {
		/// <summary>
		/// A property named Log_msg is written as "log_msg".
		/// </summary>
		protected override string ResolvePropertyName(string propertyName) {
			return propertyName.ToLower();
		}
	}
}
