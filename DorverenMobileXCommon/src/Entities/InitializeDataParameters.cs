/*
 * Carries the result of data initialization. The XmlSerializer maps the MFS_Initialize XML onto
 * settings for the service engineer, warehouses, financial company, currency, languages and
 * backend features. XmlIgnore members are set in code and hold two outcome codes, a message and a
 * post-processing callback. IsSuccess combines the two outcome enums. BdeBackendFeatures reads the
 * Features element by hand through IXmlSerializable into a dictionary from feature name to flag.
 */
using Dorveren.MobileX.Common.Lib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Maps this type to the XML type name MFS_Initialize.
    /// </summary>
    [XmlType("MFS_Initialize")]
    public class InitializeDataParameters
    {
        public enum FieldServiceDataParametersResultType
        {
            Success,
            ChangedServiceEngineer,
            FunctionalLnError,
            OnlyInternalSessionAllowed
        }

        public enum InitializeDataParametersResultType
        {
            Success,
            Cancel,
            FullDataDownloadRequired,
            FunctionalLnError,
            InitializationPostProcessError,
            IncompatibleWithBackend,
            IncompatibleWithBackendDownSyncQueue
        }

        #region Properties

        /// <summary>
        /// XmlIgnore members are never filled from XML or written to it.
        /// </summary>
        [XmlIgnore]
        public string BdeName { get; set; }

        /// <summary>
        /// Implement this function partially (fully not reqired) to download application specific parameters lime LastInvoiceNumber/WarehouseId etc.
        /// </summary>
        [XmlIgnore]
        public Func<InitializeDataParameters, object, string, Task<InitializeDataParameters>> InitializePostProcessor { get; set; }

        /// <summary>
        /// This result and FieldServiceDataParametersResult both default to Success, the first enum
        /// value (0). IsSuccess is therefore true until one of them is set to something else.
        /// </summary>
        [XmlIgnore]
        public InitializeDataParametersResultType InitializeDataParametersResult { get; set; }

        [XmlIgnore]
        public object Message { get; set; }

        /// <summary>
        /// Wraps Message through MessageResult.GetMessageResult, passing false as its second
        /// argument.
        /// </summary>
        public MessageResult GetMessageResult()
        {
            return MessageResult.GetMessageResult(Message, false);
        }

        [XmlElement("ServiceEngineer")]
        public String ServiceEngineerId { get; set; }

        [XmlIgnore]
        public FieldServiceDataParametersResultType FieldServiceDataParametersResult { get; set; }

        /// <summary>
        /// Shortcut for InitializeDataParametersResult and FieldServiceDataParametersResult both being Success
        /// </summary>
        [XmlIgnore]
        public Boolean IsSuccess
        {
            get
            {
                // For example, InitializeDataParametersResult Success with
                // FieldServiceDataParametersResult ChangedServiceEngineer gives false.
                return InitializeDataParametersResult == InitializeDataParametersResultType.Success 
                    && FieldServiceDataParametersResult == FieldServiceDataParametersResultType.Success;
            }
        }

        [XmlElement("DepartmentWarehouse")]
        public String DepartmentWarehouseCode { get; set; }

        /// <summary>
        /// FinancialCompany and AppProtocolVersion are non-nullable Int32, so a missing element
        /// leaves them at 0.
        /// </summary>
        [XmlElement("FinancialCompany")]
        public Int32 FinancialCompany { get; set; }

        [XmlElement("LocalCurrency")]
        public String LocalCurrency { get; set; }

        [XmlElement("LocalCurrencyDisplayFormat")]
        public String LocalCurrencyDisplayFormat { get; set; }

        [XmlElement("UserLanguageCode")]
        public String UserLanguageCode { get; set; }
        
        /// <summary>
        /// Serialized as a Languages wrapper element that holds one Language element per entry.
        /// </summary>
        [XmlArray(ElementName = "Languages"), XmlArrayItem(ElementName = "Language")]
        public List<Language> Languages { get; set; }
        
        [XmlElement("Features")]
        public BdeBackendFeatures BackendFeatures { get; set; }
        
        [XmlElement("ServiceCar")]
        public String ServiceCarCode { get; set; }

        [XmlElement("CarWarehouse")]
        public String CarWarehouseCode { get; set; }
        
        [XmlElement("ServiceArea")]
        public String ServiceAreaCode { get; set; }

        [XmlElement("AreaWarehouse")]
        public string AreaWarehouseCode { get; set; }

        /// <summary>
        /// This flag and the similar ones below are kept as raw strings, and nothing in this class
        /// turns them into booleans.
        /// </summary>
        [XmlElement("DmsImplemented")]
        public String DmsImplemented { get; set; }

        [XmlElement("MultiSiteActive")]
        public String MultiSiteActive { get; set; }

        [XmlElement("ItemsByBusinessPartnerImplemented")]
        public String ItemsByBusinessPartnerImplemented { get; set; }

        [XmlElement("AppProtocolVersion")]
        public Int32 AppProtocolVersion { get; set; }

        [XmlElement("ShowCostedServiceOrders")]
        public String ShowCostedServiceOrders { get; set; }

        #endregion
    }

    /// <summary>
    /// Reads the children of the Features element into a dictionary keyed by child element name. A
    /// value is true only for the exact text yes, so Yes or YES reads as false.
    /// </summary>
    public class BdeBackendFeatures : IXmlSerializable
    {
        private Dictionary<String, Boolean> _features = new Dictionary<String, Boolean>();

        /// <summary>
        /// Returns null, as IXmlSerializable implementations conventionally do.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return (null);
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Loads the current element and its children into an XDocument through a subtree
            // reader. It then advances the outer reader past that element, so deserialization can
            // continue with the next sibling.
            var element = System.Xml.Linq.XDocument.Load(reader.ReadSubtree()).Elements().FirstOrDefault();
            reader.Read();

            // Clearing first makes a repeated read replace earlier features. A child name that
            // appears twice makes Dictionary.Add throw.
            _features.Clear();
            foreach (var featureElement in element.Elements())
            {
                _features.Add(featureElement.Name.ToString(), featureElement.Value == "yes");
            }
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
        }

        /// <summary>
        /// Returns the internal dictionary itself, so changes a caller makes affect this object.
        /// </summary>
        public Dictionary<String, Boolean> GetDictionary()
        {
            return _features;
        }
    }
}
