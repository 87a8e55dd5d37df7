/*
 * Enumerations whose XmlEnum names set the lower-case tokens written for logical operators,
 * comparison operators and actions. A delegate type receives an XmlReader.
 */
using System.Xml;
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde {
    public enum LogicalOperator{
        [XmlEnum(Name = "and")]
        AND,
        [XmlEnum(Name = "or")]
        OR
    }

    public enum ComparisonOperator{
        [XmlEnum(Name = "like")]
        LIKE,
        [XmlEnum(Name = "eq")]
        EQUAL,
        [XmlEnum(Name = "ne")]
        NOT_EQUAL,
        [XmlEnum(Name = "lt")]
        LESS,
        [XmlEnum(Name = "le")]
        LESS_OR_EQUAL,
        [XmlEnum(Name = "gt")]
        GREATER,
        [XmlEnum(Name = "ge")]
        GREATER_OR_EQUAL
    }

    public enum ActionType{
        /// <summary>
        /// EMPTY has no XmlEnum name, so XmlSerializer writes it as "EMPTY".
        /// </summary>
        EMPTY,
        [XmlEnum(Name = "create")]
        CREATE,
        [XmlEnum(Name = "change")]
        CHANGE,
        [XmlEnum(Name = "delete")]
        DELETE,
        [XmlEnum(Name = "createorchange")]
        CREATE_OR_CHANGE,
        [XmlEnum(Name = "unchanged")]
        UNCHANGED
    }

    public delegate void DataAreaReceived(XmlReader reader);

}
