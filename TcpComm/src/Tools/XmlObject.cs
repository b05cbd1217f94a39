using System;
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace Tools
{
    /// <summary>
    /// A small XML element: a name, attributes (names such as "ds:added" are allowed),
    /// text content and child elements.
    /// </summary>
    public class XmlObject
    {
        public XmlObject parent;

        private string name;
        private string text = "";
        private List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>();
        private List<XmlObject> children = new List<XmlObject>();

        public XmlObject(string name)
        {
            this.name = name;
        }


        /// <summary>
        /// Gets the value of an attribute of the element at path ("" is this element;
        /// otherwise child names separated by '/').
        /// </summary>
        /// <returns>The value, or "" when the element or the attribute does not exist.</returns>
        public string GetAttribute(string path, string attributeName)
        {
            XmlObject target = Find(path);

            if (target != null)
            {
                foreach (KeyValuePair<string, string> a in target.attributes)
                {
                    if (a.Key.Equals(attributeName))
                        return a.Value;
                }
            }

            return "";
        }


        /// <summary>
        /// Sets the value of an attribute of the element at path; adds the attribute when it is absent.
        /// </summary>
        public bool EditAttribute(string path, string attributeName, string value)
        {
            XmlObject target = Find(path);

            if (target == null)
                return false;

            int index = target.attributes.FindIndex(a => a.Key.Equals(attributeName));

            if (index < 0)
                target.attributes.Add(new KeyValuePair<string, string>(attributeName, value));
            else
                target.attributes[index] = new KeyValuePair<string, string>(attributeName, value);

            return true;
        }


        public XmlObject CreateChildElement(string childName)
        {
            XmlObject child = new XmlObject(childName);
            child.parent = this;
            children.Add(child);
            return child;
        }


        public void AddTextContent(string content)
        {
            text += content;
        }


        /// <summary>
        /// The element as XML text.
        /// </summary>
        /// <param name="includeDeclaration">Begin with the XML declaration.</param>
        /// <param name="indent">Put each element on a line of its own, indented.</param>
        public string ToString(bool includeDeclaration, bool indent)
        {
            StringBuilder s = new StringBuilder();

            if (includeDeclaration)
                s.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + (indent ? Environment.NewLine : ""));

            Write(s, indent, 0);
            return s.ToString();
        }


        private void Write(StringBuilder s, bool indent, int depth)
        {
            string pad = indent ? new string(' ', depth * 2) : "";

            s.Append(pad + "<" + name);

            foreach (KeyValuePair<string, string> a in attributes)
                s.Append(" " + a.Key + "=\"" + SecurityElement.Escape(a.Value) + "\"");

            s.Append(">" + SecurityElement.Escape(text));

            foreach (XmlObject child in children)
            {
                if (indent)
                    s.Append(Environment.NewLine);

                child.Write(s, indent, depth + 1);
            }

            if (indent && children.Count > 0)
                s.Append(Environment.NewLine + pad);

            s.Append("</" + name + ">");
        }


        private XmlObject Find(string path)
        {
            XmlObject current = this;

            foreach (string step in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                current = current.children.Find(c => c.name.Equals(step));

                if (current == null)
                    return null;
            }

            return current;
        }
    }
}
