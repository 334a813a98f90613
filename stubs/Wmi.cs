// Stand-in for WMI, the few members of System.Management that the power plan retriever calls. A
// query "SELECT ... FROM <class>" is answered with the instances that the JSON file named by the
// environment variable WMI_DATA lists for the scope's namespace and that class:
// { "<namespace>": { "<class>": [ { "<property>": <value>, ... } ] } }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException(string message) : Exception(message);

    public sealed class ManagementScope(string path)
    {
        public string Path => path;
    }

    public sealed class ObjectQuery(string queryString)
    {
        public string QueryString => queryString;
    }

    /// <summary>
    /// An instance, read by property name.
    /// </summary>
    public sealed class ManagementBaseObject(Dictionary<string, object?> properties)
    {
        public object? this[string propertyName] => properties[propertyName];
    }

    public sealed class ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
    {
        /// <summary>
        /// Runs the query. An unknown namespace or class fails it, as WMI does.
        /// </summary>
        public IReadOnlyList<ManagementBaseObject> Get()
        {
            var className = Regex.Match(query.QueryString, @"^\s*SELECT\s+.+\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase).Groups[1].Value;
            if (className.Length == 0)
            {
                throw new ManagementException($"Invalid query: {query.QueryString}");
            }

            var path = Environment.GetEnvironmentVariable("WMI_DATA") ?? throw new ManagementException("WMI_DATA is not set");
            using var data = JsonDocument.Parse(File.ReadAllText(path));
            var ns = Child(data.RootElement, scope.Path) ?? throw new ManagementException($"Invalid namespace: {scope.Path}");
            var instances = Child(ns, className) ?? throw new ManagementException($"Invalid class: {className}");

            return instances.EnumerateArray()
                .Select(i => new ManagementBaseObject(i.EnumerateObject().ToDictionary(p => p.Name, p => Value(p.Value), StringComparer.OrdinalIgnoreCase)))
                .ToList();
        }

        private static JsonElement? Child(JsonElement element, string name)
            => element.EnumerateObject().Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Select(p => (JsonElement?)p.Value).FirstOrDefault();

        private static object? Value(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.GetInt64(),
            _ => null,
        };
    }
}
