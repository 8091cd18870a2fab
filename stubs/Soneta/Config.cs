// Stand-in for the ERP host's API (Soneta.Config and Soneta.Types): only what ocrExt calls. The
// configuration tree is kept in memory, one tree per session.
using System;
using System.Collections.Generic;
using System.Globalization;
using Soneta.Business;

namespace Soneta.Config
{
    public enum CfgNodeType { Folder, OwnSubElement }

    public enum AttributeType { Text }

    public class CfgManager
    {
        public CfgManager(Session session) => Root = session.Get(() => new CfgNode());
        public CfgNode Root { get; }
    }

    public class CfgNode
    {
        private readonly Dictionary<string, CfgNode> nodes = new Dictionary<string, CfgNode>();
        private readonly Dictionary<string, CfgAttribute> attributes = new Dictionary<string, CfgAttribute>();

        public CfgNode FindSubNode(string name, bool required) => Find(nodes, name, required);
        /// <summary>
        /// The node type passed in is ignored here, as is the attribute type in AddAttribute,
        /// whereas the host's configuration tree records both.
        /// </summary>
        public CfgNode AddNode(string name, CfgNodeType type) => nodes[name] = new CfgNode();
        public CfgAttribute FindAttribute(string name, bool required) => Find(attributes, name, required);
        public CfgAttribute AddAttribute(string name, AttributeType type, object value) =>
            attributes[name] = new CfgAttribute { Value = value };

        private static T Find<T>(Dictionary<string, T> items, string name, bool required) where T : class =>
            items.TryGetValue(name, out var item) || !required ? item : throw new KeyNotFoundException(name);
    }

    public class CfgAttribute
    {
        public object Value { get; set; }
    }
}

namespace Soneta.Types
{
    public class FromTo { }

    public readonly record struct Date(DateTime Value)
    {
        public static explicit operator Date(DateTime value) => new Date(value.Date);
        public override string ToString() => Value.ToString("yyyy-MM-dd");
    }

    public readonly record struct Currency(decimal Value)
    {
        public static explicit operator Currency(decimal value) => new Currency(value);
        public override string ToString() => Value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    public readonly record struct Percent(decimal Value)
    {
        public override string ToString() => (Value * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";
    }
}
