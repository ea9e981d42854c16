/*
 * Ways a parameter obtains its value; XML uses the uppercase tokens, while numeric values start at
 * 1.
 */
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Components
{
    public enum ParamTypeEnum
    {
        /// <summary>
        /// No member has the value 0, so a field left at its default holds an unnamed value, not
        /// XPath.
        /// </summary>
        [XmlEnum("XPATH")]
        XPath=1,
        [XmlEnum("VALUETXT")]
        ValueTxt=2,
        [XmlEnum("SUBSTRING")]
        Substring=3,
        [XmlEnum("ORIGINALDOCUMENT")]
        OriginalDocument=4,
        [XmlEnum("BAGPARAMETER")]
        BagParameter=5,
        [XmlEnum("STATIC")]
        Static=6,
        [XmlEnum("XPATH2")]
        XPath2=7,
        [XmlEnum("INPUTPROCESS")]
        InputProcess = 8
    }
}
