/*
 * Maps one labor line of a service-order activity to the local LaborCost table as a kind of Cost,
 * keyed by a composed Pk and by a unique logical key of order code, activity line and labor line
 * number. It also builds the display text that names a labor line, by reading the row and the
 * description of its service task, and it reports whether a service order has any estimated labor.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using SQLite;
using System;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class LaborCost : Cost
    {
        [PrimaryKey]
        [MaxLength(255)]
        public override string Pk
        {
            get
            {
                return GetValue<string>() ?? string.Format(
                    "{0}" + Entity.PKS + "{1}" + Entity.PKS + "{2}",
                    this.ServiceOrderCode, this.ActivityLineNumber, this.LaborLineNumber);
            }
            set
            {
                SetValue<string, Entities.ServiceOrder>(nameof(Pk), value);
            }
        }

        /// <summary>
        /// The override re-declares the column so that it can join the LaborCost_LogicalKey unique
        /// index as its first part, with a length of 9.
        /// </summary>
        [MaxLength(9)]
        [Indexed(Name = "LaborCost_LogicalKey", Order = 1, Unique = true)]
        public override string ServiceOrderCode
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        [Indexed(Name = "LaborCost_LogicalKey", Order = 2, Unique = true)]
        public int ActivityLineNumber
        {
            get
            {
                return GetValue<int>();
            }
            set
            {
                SetValue(value);
            }
        }

        /// <summary>
        /// Orders 1 to 3 make one unique index, so a labor line number may repeat under other
        /// activities or orders.
        /// </summary>
        [Indexed(Name = "LaborCost_LogicalKey", Order = 3, Unique = true)]
        public int LaborLineNumber
        {
            get
            {
                return GetValue<int>();
            }
            set
            {
                SetValue(value);
            }
        }

        [MaxLength(8)]
        public string ServiceTaskCode
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        [MaxLength(3)]
        public string LaborTypeCode
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        public TimeSpan EstimatedDuration
        {
            get
            {
                return GetValue<TimeSpan>();
            }
            set
            {
                SetValue(value);
            }
        }

        public TimeSpan ActualDuration
        {
            get
            {
                return GetValue<TimeSpan>();
            }
            set
            {
                SetValue(value);
            }
        }

        public string LaborText
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        /// <summary>
        /// Labor lines are told apart within their activity by the line number, given here as text.
        /// </summary>
        public override string GetEntityKey()
        {
            return this.LaborLineNumber.ToString();
        }

        public override string GetReadableIdentifier(IDataConnection connection)
        {
            return GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber, LaborLineNumber);
        }

        private class LaborCostReadableIdentifier : Model
        {
            public string ServiceOrderCode { get; set; }
            public int ActivityLineNumber { get; set; }
            public int LaborLineNumber { get; set; }
            public string ServiceTaskDescription { get; set; }

            /// <summary>
            /// The LEFT JOIN keeps labor lines whose task code has no ServiceTask row, leaving
            /// ServiceTaskDescription null. If the labor line itself is missing, an object with
            /// only the passed keys is returned instead of null.
            /// </summary>
            public static LaborCostReadableIdentifier GetLaborCost(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber, int laborLineNumber)
            {
                var query = @"SELECT ServiceOrderCode, ActivityLineNumber, LaborLineNumber, STK.Description AS ServiceTaskDescription
                              FROM LaborCost AS LRC
                              LEFT JOIN ServiceTask AS STK
                                    ON STK.ServiceTaskCode = LRC.ServiceTaskCode
                              WHERE LRC.ServiceOrderCode = ? AND LRC.ActivityLineNumber = ? AND LRC.LaborLineNumber = ?";

                var laborCost = dataConnection.Query<LaborCostReadableIdentifier>(
                    query, serviceOrderCode, activityLineNumber, laborLineNumber).FirstOrDefault();

                if (laborCost == null)
                {
                    laborCost = new LaborCostReadableIdentifier()
                    {
                        ServiceOrderCode = serviceOrderCode,
                        ActivityLineNumber = activityLineNumber,
                        LaborLineNumber = laborLineNumber
                    };
                }

                return laborCost;
            }
        }

        /// <summary>
        /// Composes an identifier code from order, activity and labor line. That code is combined
        /// with the service task description under the LaborCost type name, and the result is
        /// wrapped as an entity identifier line. Layout and separator are passed through to the
        /// composer unchanged.
        /// </summary>
        public static string GetReadableIdentifier(IDataConnection dataConnection,
                string serviceOrderCode, int activityLineNumber, int laborLineNumber, ReadableIdentifierType layout = ReadableIdentifierType.Undefined, string customIdentifierSeparator = null)
        {
            var laborCost = LaborCostReadableIdentifier.GetLaborCost(dataConnection, serviceOrderCode, activityLineNumber, laborLineNumber);
            var laborCostIdentifier = Model.ComposeIdentifierCode(laborCost.ServiceOrderCode, laborCost.ActivityLineNumber, laborCost.LaborLineNumber);
            if (laborCost == null)
                return "";

            var readableIdentifier = Model.ComposeReadableIdentifier(typeof(LaborCost).Name, laborCostIdentifier,
                laborCost.ServiceTaskDescription, layout, customIdentifierSeparator);
            readableIdentifier = Model.ComposeEntityReadableIdentifierLine(typeof(LaborCost).Name, readableIdentifier);

            return readableIdentifier;
        }

        /// <summary>
        /// Returns true as soon as any labor line of the order has IsEstimated = 1, whatever its
        /// activity; only the existence of a row matters, not which one is returned.
        /// </summary>
        public static bool OrderHasEstimatedLabor(IDataConnection dataConnection, string serviceOrderCode)
        {
            var hasEstimatedLabor = false;

            var query = @"SELECT LaborLineNumber FROM LaborCost AS LRC
                          WHERE LRC.ServiceOrderCode = ? AND LRC.IsEstimated = 1";
            var estimatedLabor = dataConnection.Query<LaborCost>(query, serviceOrderCode).FirstOrDefault();

            if (estimatedLabor != null)
            {
                hasEstimatedLabor = true;
            }

            return hasEstimatedLabor;
        }
    }
}
