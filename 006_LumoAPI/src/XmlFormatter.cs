/*
 * Builds the XML text of outgoing messages. Each method creates a fresh XmlDocument whose root
 * element is named by Constant.RootElement, places one property, method or event element beneath
 * it, and returns the document's OuterXml. Every element uses Constant.NameSpace, so only the root
 * carries the namespace declaration. The class holds no state, so each call is independent of the
 * others.
 */
using System.Collections.Generic;
using System.Xml;

namespace LumoAPI
{
    static class XmlFormatter
    {
        /// <summary>
        /// Produces a Set message with one Value child: property Amount with value 1500 gives
        /// SetAmount containing Value with the text 1500.
        /// </summary>
        public static string GetSetPropertyMessage(LumoProperty property, object value)
        {
            XmlDocument message = new XmlDocument();

            XmlElement root = message.CreateElement(Constant.RootElement, Constant.NameSpace);

            XmlElement propertyNode = message.CreateElement("Set" + property.ToString(), Constant.NameSpace);
            XmlElement valueNode = message.CreateElement("Value", Constant.NameSpace);
            // The value is turned into text with ToString, so a null value throws here, a bool
            // gives True or False, and an enum gives its member name.
            XmlText valueText = message.CreateTextNode(value.ToString());

            valueNode.AppendChild(valueText);
            propertyNode.AppendChild(valueNode);

            root.AppendChild(propertyNode);
            message.AppendChild(root);

            // No declaration node is added, so the string starts directly with the root element.
            return message.OuterXml;
        }

        /// <summary>
        /// Produces an empty Get element, for example GetTransactionResult, with no Value child.
        /// </summary>
        public static string GetGetPropertyMessage(LumoProperty property)
        {
            XmlDocument message = new XmlDocument();

            XmlElement root = message.CreateElement(Constant.RootElement, Constant.NameSpace);
            XmlElement propertyNode = message.CreateElement("Get" + property.ToString(), Constant.NameSpace);

            root.AppendChild(propertyNode);
            message.AppendChild(root);

            return message.OuterXml;
        }

        public static string GetMethodMessage(LumoMethod method, Dictionary<LumoParameter, string> parameters)
        {
            XmlDocument message = new XmlDocument();

            XmlElement root = message.CreateElement(Constant.RootElement, Constant.NameSpace);
            XmlElement methodNode = message.CreateElement(method.ToString(), Constant.NameSpace);

            // With null parameters, the method element is written with no children.
            if (parameters != null)
            {
                // Children follow the dictionary's enumeration order, which Dictionary does not
                // guarantee to match insertion order.
                foreach (KeyValuePair<LumoParameter, string> param in parameters)
                {
                    XmlElement paramNode = message.CreateElement(param.Key.ToString(), Constant.NameSpace);
                    // Characters such as < and & in the text are escaped when OuterXml is written,
                    // so callers need not escape parameter values.
                    XmlText text = message.CreateTextNode(param.Value);

                    paramNode.AppendChild(text);
                    methodNode.AppendChild(paramNode);
                }
            }

            root.AppendChild(methodNode);
            message.AppendChild(root);

            return message.OuterXml;
        }

        /// <summary>
        /// Same shape as GetMethodMessage, with the event's name as the element under the root.
        /// </summary>
        public static string GetEventMessage(LumoEvent lumoEvent, Dictionary<LumoParameter, string> parameters)
        {
            XmlDocument message = new XmlDocument();

            XmlElement root = message.CreateElement(Constant.RootElement, Constant.NameSpace);
            XmlElement eventNode = message.CreateElement(lumoEvent.ToString(), Constant.NameSpace);

            if (parameters != null)
            {
                foreach (KeyValuePair<LumoParameter, string> param in parameters)
                {
                    XmlElement paramNode = message.CreateElement(param.Key.ToString(), Constant.NameSpace);
                    XmlText text = message.CreateTextNode(param.Value);

                    paramNode.AppendChild(text);
                    eventNode.AppendChild(paramNode);
                }
            }

            root.AppendChild(eventNode);
            message.AppendChild(root);

            return message.OuterXml;
        }
    }
}
