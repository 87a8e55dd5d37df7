/*
 * Collects the inputs of a request against one named BDE: paging sizes, a model of type T, a data
 * area, a filter, the attributes to select and a processing scope. It also holds a
 * DataAreaReceived callback for data the request returns. The BDE name is fixed at construction,
 * and every other member is a settable property.
 */
namespace Dorveren.LN.WebClient.Bde
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    public class BDERequestData<T>
    {
        // Input parameters
        public int MaxNumberOfObjects { get; set; }

        public int IteratorFetchSize { get; set; }

        public String BdeName { get; private set; }

        /// <summary>
        /// Starts at -1 until it is set, and the property stores any value without checking it.
        /// </summary>
        private int locn = -1;
        public int Locn { 
            get
            {
                return locn;
            }
            set 
            {
                locn = value;
            }
        }

        public T BdeModel { get; set; }

        public String DataArea { get; set; }

        public BDEExpression Filter { get; set; }
        public List<String> SelectionAttributes { get; set; }

        public ProcessingScope ProcessingScope { get; set; }
        public bool DiscardResponseData { get; set; }

        // Output methods
        public DataAreaReceived DataAreaCallback { get; set; } 

        public BDERequestData(String bdeName)
        {
            BdeName = bdeName;
        }

        /// <summary>
        /// Creates the list on first use and appends the names in the given order. Duplicates are
        /// kept, and a call with no arguments still leaves an empty list behind.
        /// </summary>
        public void AddSelectionAttributes(params String[] attributes)
        {
            if (SelectionAttributes == null)
            {
                SelectionAttributes = new List<string>();
            }
            foreach (String attribute in attributes)
            {
                SelectionAttributes.Add(attribute);
            }
        }

    }
}
