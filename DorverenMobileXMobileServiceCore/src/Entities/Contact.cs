/*
 * Maps the Contact table, with Code stored in ContactCode and Description in FullName, and finds
 * the contacts linked to an assignment. The list methods reach contacts through the activity's
 * ship-to contact, the serialized item or the installation group. They look either across every
 * assignment that shares a visit with the given one, or only through its own activity. Each list
 * query selects a single contact code column aliased as ContactCode, so the returned Contact
 * objects carry only Code. The public wrappers choose the column name and check feature flags, and
 * the private helpers build the SQL and run it.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using SQLite;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Class represents a Contact entity that is used to manage a person's contact information
    /// </summary>
    public class Contact : CodeDescriptionEntityBase
    {
        /// <summary>
        /// The unique identity of a Contact
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        public override int? Id { get; set; }

        /// <summary>
        /// The contact code uniquely identifies a Contact
        /// </summary>
        [SQLite.Column("ContactCode"), MaxLength(9), Indexed]
        public override string Code { get; set; }

        /// <summary>
        /// The complete name of the contact
        /// </summary>
        [SQLite.Column("FullName"), MaxLength(90)]
        public override string Description { get; set; }

        /// <summary>
        /// The title of this contact.
        /// </summary>
        [MaxLength(30)]
        public string Title { get; set; }

        /// <summary>
        /// The primary telephone number of this Contact.
        /// </summary>
        [MaxLength(32)]
        public string Telephone { get; set; }

        /// <summary>
        /// The telephone number of the office of this Contact.
        /// </summary>
        [MaxLength(32)]
        public string OfficePhone { get; set; }

        /// <summary>
        /// The Mobile Phone indicator
        /// </summary>
        [MaxLength(32)]
        public string MobilePhone { get; set; }

        /// <summary>
        /// The Contact's Home Phone Number
        /// </summary>
        [MaxLength(32)]
        public string HomePhone { get; set; }

        /// <summary>
        /// The Primary Phone indicator
        /// </summary>
        [MaxLength(16)]
        public string PrimaryPhone { get; set; }

        /// <summary>
        /// Do Not Call flag
        /// </summary>
        public bool DoNotCall { get; set; }

        /// <summary>
        /// The email address of this Contact.
        /// </summary>
        [MaxLength(100)]
        public string Email { get; set; }

        public Contact()
        {
            CodeDescriptionQuery = (connection, readableIdentifierType) =>
            {
                // ContactCode and FullName become Code and Description. QueryOrderByPart, given
                // both columns, supplies the ordering text that follows FROM.
                var query = "SELECT COT.ContactCode AS Code, COT.FullName AS Description"
                  + " FROM Contact AS COT"
                  + QueryOrderByPart(readableIdentifierType, "COT.ContactCode", "COT.FullName");

                return connection.Query<CodeDescriptionEntity>(query);
            };
        }

        public static Contact GetContact(IDataConnection connection, string contactCode)
        {
            Contact retVal = null;
            // Returns the whole row for the code, or null when no contact has it. If a code
            // repeats, only the first row returned is kept.
            const string selectQuery = "SELECT * FROM Contact WHERE ContactCode = ?1";

            retVal = connection.Query<Contact>(selectQuery, contactCode).FirstOrDefault();

            return retVal;
        }

        /// <summary>
        /// This returns the contacts for the Visit
        /// </summary>
        public static List<Contact> GetVisitShipToContacts(IDataConnection connection, IPrimaryKey assignment)
        {
            // The inner SELECT finds every visit that contains the given assignment, and the outer
            // part collects the ship-to contact of each activity behind any assignment in those
            // visits. For example, if assignment A shares visit V with assignment B, the result
            // holds the ship-to contacts of both activities, and DISTINCT removes repeats.
            const string query = @"SELECT 
										DISTINCT ACT.ShipToContact AS ContactCode 
									FROM VisitAssignment AS VTA
										JOIN Assignment AS ASS
											ON ASS.Pk = VTA.AssignmentPk
										JOIN Activity AS ACT
										   ON ASS.ServiceOrderCode = ACT.ServiceOrderCode
										   AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
									WHERE VTA.VisitId IN
										(SELECT DISTINCT VisitId 
											FROM VisitAssignment 
											WHERE AssignmentPk = ?1)";

            // The assignment's Pk is bound to ?1. Only ContactCode comes back, so each Contact in
            // the list carries just its Code.
            return connection.Query<Contact>(query, assignment.Pk);
        }

        public static List<Contact> GetVisitSerializedItemSoldToContact(IDataConnection connection, IPrimaryKey assignment)
        {
            // This literal, like the others passed to the helpers, is a column name of
            // SerializedItem or InstallationGroup that is written into the helper's SQL text.
            return GetVisitSerializedItemContact(connection, assignment, "SoldToContactCode");
        }
        public static List<Contact> GetVisitSerializedItemTechnicalContact(IDataConnection connection, IPrimaryKey assignment)
        {
            return GetVisitSerializedItemContact(connection, assignment, "TechnicalContactCode");
        }
        public static List<Contact> GetVisitSerializedItemInUseByContact(IDataConnection connection, IPrimaryKey assignment)
        {
            var retVal = new List<Contact>();
            // When the InUseByContact feature is off, an empty list comes back and no query runs.
            if (FeatureActive.Instance.IsActive("InUseByContact"))
            {
                retVal = GetVisitSerializedItemContact(connection, assignment, "InUseByContactCode");
            }
            return retVal;
        }
        public static List<Contact> GetVisitSerializedItemOperatorContact(IDataConnection connection, IPrimaryKey assignment)
        {
            return GetVisitSerializedItemContact(connection, assignment, "OperatorContactCode");
        }

        public static List<Contact> GetVisitInstallationGroupSoldToContact(IDataConnection connection, IPrimaryKey assignment)
        {
            return GetVisitInstallationGroupContact(connection, assignment, "SoldToContactCode");
        }
        // v13.2 need check in GetVisitInstallationGroupInUseByContact as InUseContact is not in InstallationGroup
        public static List<Contact> GetVisitInstallationGroupInUseByContact(IDataConnection connection, IPrimaryKey assignment)
        {
            var retVal = new List<Contact>();
            // Both flags must be on: InUseByContact is checked here and InstallationGroupContacts
            // inside the helper. If either is off, the list is empty.
            if (FeatureActive.Instance.IsActive("InUseByContact"))
            {
                retVal = GetVisitInstallationGroupContact(connection, assignment, "InUseByContactCode");
            }
            return retVal;
        }
        public static List<Contact> GetVisitInstallationGroupOperatorContact(IDataConnection connection, IPrimaryKey assignment)
        {
            return GetVisitInstallationGroupContact(connection, assignment, "OperatorContactCode");
        }

        // v13.2 Serial Item contacts
        private static List<Contact> GetVisitSerializedItemContact(IDataConnection connection, IPrimaryKey assignment, string contactCode)
        {
            // contactCode is concatenated into the SQL as a column name rather than bound, so it
            // must name a SerializedItem column; the only parameter is the assignment Pk. The
            // serialized item is matched through the service order's Item and SerialNumber, for
            // every assignment in the same visits. Because of the LEFT JOIN, a service order with
            // no matching serialized item still yields a row whose ContactCode is NULL, so the
            // list can hold a Contact with a null Code.
            string query = @"SELECT 
									  DISTINCT SIM." + contactCode + @" AS ContactCode
								  FROM VisitAssignment AS VTA
									  JOIN Assignment AS ASS
										  ON ASS.Pk = VTA.AssignmentPk
									  JOIN ServiceOrder AS SOR
										  ON ASS.ServiceOrderCode = SOR.ServiceOrderCode
									   LEFT JOIN SerializedItem AS SIM
										  ON SOR.Item = SIM.ItemCode 
										  AND SOR.SerialNumber = SIM.SerialNumber 
								  WHERE VTA.VisitId IN
										  (SELECT DISTINCT VisitId 
											  FROM VisitAssignment 
											  WHERE AssignmentPk = ?1)";

            return connection.Query<Contact>(query, assignment.Pk);
        }
        // v13.2 Installation Group contacts
        private static List<Contact> GetVisitInstallationGroupContact(IDataConnection connection, IPrimaryKey assignment, string contactCode)
        {
            var retVal = new List<Contact>();
            // Returns an empty list when the InstallationGroupContacts feature is inactive.
            if (FeatureActive.Instance.IsActive("InstallationGroupContacts"))
            {
                // The installation group comes from the service order here, while the
                // activity-level helper takes it from the activity. An order with no matching
                // group still yields a NULL ContactCode through the LEFT JOIN.
                string query = @"SELECT 
									  DISTINCT ING." + contactCode + @" AS ContactCode
								  FROM VisitAssignment AS VTA
									  JOIN Assignment AS ASS
										  ON ASS.Pk = VTA.AssignmentPk
									  JOIN ServiceOrder AS SOR
										  ON ASS.ServiceOrderCode = SOR.ServiceOrderCode
									   LEFT JOIN InstallationGroup AS ING
										  ON SOR.InstallationGroup = ING.InstallationGroupCode  
								  WHERE VTA.VisitId IN
										  (SELECT DISTINCT VisitId 
											  FROM VisitAssignment 
											  WHERE AssignmentPk = ?1)";
                retVal = connection.Query<Contact>(query, assignment.Pk);
            }
            return retVal;
        }

		/// <summary>
		/// Get the Activity Ship To Contact
		/// </summary>
        public static List<Contact> GetActivityShipToContact(IDataConnection connection, IPrimaryKey assignment)
        {
            // Joins on both ServiceOrderCode and ActivityLineNumber to reach this assignment's own
            // activity. Unlike the visit version, other assignments in the same visit are left
            // out.
            const string query = @"SELECT 
										DISTINCT ACT.ShipToContact AS ContactCode 
									FROM Assignment AS ASS
									   JOIN Activity AS ACT
									      ON ASS.ServiceOrderCode = ACT.ServiceOrderCode
				                          AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
                                    WHERE ASS.Pk = ?1";

            return connection.Query<Contact>(query, assignment.Pk);
        }
     
        // v13.2 Serial Item contacts
        public static List<Contact> GetActivitySerializedItemSoldToContact(IDataConnection connection, IPrimaryKey assignment)
        {
            return GetActivitySerializedItemContact(connection, assignment, "SoldToContactCode");
        }
        public static List<Contact> GetActivitySerializedItemTechnicalContact(IDataConnection connection, IPrimaryKey assignment)
        {
            return GetActivitySerializedItemContact(connection, assignment, "TechnicalContactCode");
        }
        public static List<Contact> GetActivitySerializedItemInUseByContact(IDataConnection connection, IPrimaryKey assignment)
        {
            var retVal = new List<Contact>();
            // Without the InUseByContact feature, the result is an empty list.
            if (FeatureActive.Instance.IsActive("InUseByContact"))
            {
                retVal = GetActivitySerializedItemContact(connection, assignment, "InUseByContactCode");
            }
            return retVal;
        }
        public static List<Contact> GetActivitySerializedItemOperatorContact(IDataConnection connection, IPrimaryKey assignment)
        {
            return GetActivitySerializedItemContact(connection, assignment, "OperatorContactCode");
        }

        public static List<Contact> GetActivityInstallationGroupSoldToContact(IDataConnection connection, IPrimaryKey assignment)
        {
            return GetActivityInstallationGroupContact(connection, assignment, "SoldToContactCode");
        }
        // v13.2 need check in GetActivityInstallationGroupInUseByContact as InUseContact is not in InstallationGroup
        public static List<Contact> GetActivityInstallationGroupInUseByContact(IDataConnection connection, IPrimaryKey assignment)
        {
            var retVal = new List<Contact>();
            // Needs InUseByContact here and InstallationGroupContacts in the helper; with either
            // one off, the list is empty.
            if (FeatureActive.Instance.IsActive("InUseByContact"))
            {
                retVal = GetActivityInstallationGroupContact(connection, assignment, "InUseByContactCode");
            }
            return retVal;
        }
        public static List<Contact> GetActivityInstallationGroupOperatorContact(IDataConnection connection, IPrimaryKey assignment)
        {
            return GetActivityInstallationGroupContact(connection, assignment, "OperatorContactCode");
        }

        // v13.2 Serial Item contacts
        private static List<Contact> GetActivitySerializedItemContact(IDataConnection connection, IPrimaryKey assignment, string contactCode)
        {
            // Works like the visit-level serialized item helper, but only for this assignment, and
            // the item is matched on the activity's Item and SerialNumber instead of the service
            // order's. contactCode is again written in as a column name, and the LEFT JOIN can
            // again give a NULL ContactCode.
            string query = @"SELECT 
									  DISTINCT SIM." + contactCode + @" AS ContactCode
                                    FROM Assignment AS ASS
                                    JOIN Activity AS ACT
                                       ON ASS.ServiceOrderCode = ACT.ServiceOrderCode
                                       AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
                                     LEFT JOIN SerializedItem AS SIM
                                      ON ACT.Item = SIM.ItemCode 
									  AND ACT.SerialNumber = SIM.SerialNumber 
								  WHERE ASS.Pk = ?1";

            return connection.Query<Contact>(query, assignment.Pk);
        }

        // v13.2 Installation Group contacts
        private static List<Contact> GetActivityInstallationGroupContact(IDataConnection connection, IPrimaryKey assignment, string contactCode)
        {
            var retVal = new List<Contact>();
            // Empty unless InstallationGroupContacts is active. Otherwise the group is found
            // through the activity's InstallationGroup column.
            if (FeatureActive.Instance.IsActive("InstallationGroupContacts"))
            {
                string query = @"SELECT 
									  DISTINCT ING." + contactCode + @" AS ContactCode
                                    FROM Assignment AS ASS
                                    JOIN Activity AS ACT
                                       ON ASS.ServiceOrderCode = ACT.ServiceOrderCode
                                       AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
                                     LEFT JOIN InstallationGroup AS ING
                                      ON ACT.InstallationGroup = ING.InstallationGroupCode  
								  WHERE ASS.Pk = ?1";
                retVal = connection.Query<Contact>(query, assignment.Pk);
            }
            return retVal;
        }
    }
}
