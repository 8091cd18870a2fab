/*
 * Stores and reads two text settings, apiKey and apiSecret, in the configuration tree under the
 * node path "DocumentLib" then "Baza", using the Session supplied by the context. Reads return the
 * caller's default when any node or attribute on that path is missing or holds null. Writes create
 * whatever nodes or attribute are missing and commit in their own transaction. The instance
 * properties pass the instance Session to the static methods, so Session must be set before either
 * property is used.
 */
using Soneta.Business;
using Soneta.Config;
using Soneta.Types;

namespace ocrExt
{
    public class CfgOCRExtender
    {
        [Context]
        public Session Session { get; set; }

        [Context]
        public Context Context { get; set; }

        public string apiKey
        {
            get { return GetValue<string>("apiKey", ""); }
            set { SetValue<string>("apiKey", value, AttributeType.Text); }
        }

        public string apiSecret
        {
            get { return GetValue<string>("apiSecret", ""); }
            set { SetValue<string>("apiSecret", value, AttributeType.Text); }
        }

        private void SetValue<T>(string name, T value, AttributeType type)
        {
            SetValue(Session, name, value, type);
        }

        private T GetValue<T>(string name, T def)
        {
            return GetValue<T>(Session, name, def);
        }

        public static void SetValue<T>(Session session, string name, T value, AttributeType type)
        {
            // The write runs in its own transaction on the given session and is committed by
            // CommitUI at the end of the block.
            using (var transaction = session.Logout(true))
            {
                var cfgManager = new CfgManager(session);
                // Missing nodes are created, so the first write builds the DocumentLib folder and
                // its Baza sub-element.
                var cfgNode = cfgManager.Root.FindSubNode("DocumentLib", false)
                         ?? cfgManager.Root.AddNode("DocumentLib", CfgNodeType.Folder);

                var dbNode = cfgNode.FindSubNode("Baza", false)
                                  ?? cfgNode.AddNode("Baza", CfgNodeType.OwnSubElement);

                // The type argument is used only when the attribute is created; an existing
                // attribute just gets the new value.
                var cfgAttribute = dbNode.FindAttribute(name, false);
                if (cfgAttribute == null)
                    dbNode.AddAttribute(name, type, value);
                else
                    cfgAttribute.Value = value;
                transaction.CommitUI();
            }
        }

        public static T GetValue<T>(Session session, string name, T def)
        {
            var cfgManager = new CfgManager(session);
            var cfgNode = cfgManager.Root.FindSubNode("DocumentLib", false);
            // Each missing step (folder, sub-element, attribute or value) falls back to the
            // default instead of throwing.
            if (cfgNode == null) return def;
            var dbNode = cfgNode.FindSubNode("Baza", false);
            if (dbNode == null) return def;
            var cfgAttribute = dbNode.FindAttribute(name, false);
            if (cfgAttribute == null) return def;
            if (cfgAttribute.Value == null) return def;
            // The cast throws if the stored value is not a T.
            return (T)cfgAttribute.Value;
        }
    }
}
