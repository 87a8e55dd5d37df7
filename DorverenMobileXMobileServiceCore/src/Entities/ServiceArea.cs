/*
 * Maps one ServiceArea table row for SQLite, with an auto-increment Id, a code stored in the
 * ServiceAreaCode column, a description, and department and warehouse codes, all strings
 * length-limited.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class ServiceArea : CodeDescriptionEntityBase
    {
        public ServiceArea()
        {
        }

        [PrimaryKey]
        [AutoIncrement]
        public override int? Id { get; set; }

        /// <summary>
        /// No picker query is set in the constructor.
        /// </summary>
        [Column("ServiceAreaCode"), MaxLength(3), Indexed]
        public override string Code { get; set; }

        [MaxLength(30)]
        public override string Description { get; set; }

        [MaxLength(6)]
        public string ServiceDepartmentCode { get; set; }

        /// <summary>
        /// Six characters, the same limit as ServiceCar.WarehouseCode.
        /// </summary>
        [MaxLength(6)]
        public string WarehouseCode { get; set; }
    }
}
