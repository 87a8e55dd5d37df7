/*
 * An XML-serializable result, typed MFS_Initialize in XML, that adds department, warehouse,
 * company, currency, car, area and DMS fields to the inherited InitializeDataParameters.
 */
using System;
using System.Xml.Serialization;

namespace Dorveren.MobileX.MobileService.SyncService
{
    [Serializable]
    [XmlType("MFS_Initialize")]
    public class InitializeDataResult : Common.Entities.InitializeDataParameters
    {
        /// <summary>
        /// Several element names drop the property's "Code" suffix; the XML element names, not the
        /// property names, must match the exchanged document.
        /// </summary>
        [XmlElement("ServiceDepartment")]
        public string ServiceDepartmentCode { get; set; }

        [XmlElement("DepartmentWarehouse")]
        public string DepartmentWarehouseCode { get; set; }

        [XmlElement("FinancialCompany")]
        public int FinancialCompany { get; set; }

        [XmlElement("LocalCurrency")]
        public string LocalCurrency { get; set; }

        [XmlElement("LocalCurrencyDisplayFormat")]
        public string LocalCurrencyDisplayFormat { get; set; }

        [XmlElement("ServiceCar")]
        public string ServiceCarCode { get; set; }

        [XmlElement("CarWarehouse")]
        public string CarWarehouseCode { get; set; }

        [XmlElement("ServiceArea")]
        public string ServiceAreaCode { get; set; }

        [XmlElement("AreaWarehouse")]
        public string AreaWarehouseCode { get; set; }

        [XmlElement("DmsImplemented")]
        public string DmsImplemented { get; set; }

    }

}
