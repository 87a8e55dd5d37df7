/*
 * Service task entity with a lookup of all tasks by code and description and a static read of a
 * single task by its code.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using SQLite;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class ServiceTask : CodeDescriptionEntityBase
    {
        public ServiceTask()
        {
            CodeDescriptionQuery = delegate (IDataConnection connection, ReadableIdentifierType readableIdentifierType)
            {
                var sql = "SELECT Id, ServiceTaskCode AS Code, Description FROM ServiceTask"
                    + QueryOrderByPart(readableIdentifierType, "ServiceTaskCode", "Description");

                return connection.Query<CodeDescriptionEntity>(sql);
            };

        }

        [PrimaryKey]
        [AutoIncrement]
        public override int? Id { get; set; }

        /// <summary>
        /// The code column holds at most 8 characters and is indexed for the lookup in
        /// ReadServiceTask.
        /// </summary>
        [Column("ServiceTaskCode"), MaxLength(8), Indexed]
        public override string Code { get; set; }

        [MaxLength(30)]
        public override string Description { get; set; }

        [MaxLength(3)]
        public string LaborRateCode { get; set; }

        /// <summary>
        /// Not nullable, unlike the durations in ReferenceActivity; a new instance starts at
        /// TimeSpan.Zero.
        /// </summary>
        public TimeSpan TaskDuration { get; set; }

        public string TaskText { get; set; }

        public static ServiceTask ReadServiceTask(IDataConnection dataConnection, string serviceTaskCode)
        {
            // LIMIT 1 caps the query at one row, so the result is that row, or null when the code
            // matches none.
            var sql = " SELECT STK.* FROM ServiceTask as STK WHERE STK.ServiceTaskCode = ?1 LIMIT 1";

            return dataConnection.Query<ServiceTask>(sql, serviceTaskCode).FirstOrDefault();
        }
    }

}
