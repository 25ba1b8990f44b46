/*
 * Splits a comma-separated type string into a short name, a namespace-qualified name and an
 * assembly part. Equivalence is judged only on the full original string. Blank input gives an
 * empty instance whose properties are all null.
 */
using System;
using System.Linq;

namespace PelsaVik.ServiceBus.Management.Messaging
{
    public class ParsedType
    {
        public static ParsedType Parse(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return None;
            }

            // For example, "A.B.C, Lib" gives nameWithNamespace "A.B.C", name "C" and assemblyName
            // " Lib". The leading space is kept because parts are not trimmed, and anything after
            // the second comma is dropped.
            var split = typeName.Split(',');
            if (split.Length == 0)
            {
                throw new Exception($"TypeName '{typeName}' is not formed correctly");
            }

            var nameWithNamespace = split[0];
            string? assemblyName = null;
            if (split.Length >= 2)
            {
                assemblyName = split[1];
            }

            var name = nameWithNamespace.Split('.').Last();

            return new ParsedType(name, nameWithNamespace, assemblyName, typeName);
        }

        /// <summary>
        /// Returns a new instance on each access, so two None values differ by reference.
        /// IsEquivalent treats them as equal because both FullNames are null.
        /// </summary>
        public static ParsedType None => new ParsedType();

        public override string ToString()
        {
            return $"type: {Name}";
        }

        /// <summary>
        /// True only when the whole parsed string equals Type.FullName exactly, so any assembly
        /// suffix or extra spacing makes it false.
        /// </summary>
        public bool IsEquivalent(Type type)
        {
            return string.Equals(FullName, type.FullName);
        }

        public bool IsEquivalent(ParsedType type)
        {
            return string.Equals(FullName, type.FullName);
        }

        public string Name { get; }
        public string NameWithNamespace { get; }
        public string AssemblyName { get; }
        public string FullName { get; }


        public ParsedType(string name, string nameWithNamespace, string assemblyName, string fullName)
        {
            Name = name;
            NameWithNamespace = nameWithNamespace;
            AssemblyName = assemblyName;
            FullName = fullName;
        }

        ParsedType()
        {
        }
    }
}
