/*
 * Records one parameter of a method or property: its type, name, position and attributes. It also
 * keeps the default value in two forms. The direction flags sit apart from the attributes, so
 * nothing here keeps them in step.
 */
using System.Collections.Generic;
using System.Reflection;

namespace CalnoLix.Entities
{
    public class MethodParameter
    {
        public ParameterAttributes MethodParameterAttributes { get; set; }

        public System.Type ParameterType { get; set; }

        public string ParameterName { get; set; }

        public MemberInfo Member { get; set; }

        public object DefaultValue { get; set; }

        public bool HasDefaultValue { get; set; }

        public bool IsInput { get; set; }

        public bool IsLocal { get; set; }

        public bool IsOutput { get; set; }

        public int Position { get; set; }

        public bool IsOptional { get; set; }

        public bool IsRetVal { get; set; }

        public int Token { get; set; }

        public int HashCode { get; set; }

        public object RawDefaultValue { get; set; }

        /// <summary>
        /// A static, process-wide map from a string key to a list of parameters. Duplicate keys
        /// throw on Dictionary.Add, so callers must check first or use the indexer.
        /// </summary>
        public static Dictionary<string, List<MethodParameter>> Parameters = new Dictionary<string, List<MethodParameter>>();
    }
}
