/*
 * Base for BDE models: carries an actionType XML attribute, which XmlSerializer leaves out while
 * it equals EMPTY.
 */
namespace Dorveren.LN.WebClient.Bde
{
    using System;
    using System.Xml.Serialization;
    using System.ComponentModel;

    public class AbstractBDEModel
    {
        [XmlAttribute("actionType"), DefaultValue(ActionType.EMPTY)]
        public ActionType ActionType { get; set; }
    }
}
