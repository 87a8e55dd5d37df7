namespace Dorveren.MobileX.MobileService.Core.Migration
{
    /// <summary>
    /// When migrating the database, we use a MigrateFromVersion (migrate FROM which database version do we migrate) 
    /// and a MigrateToVersion (migrate TO which database version do we migrate). The MigrateFromVersion can be obtained from the
    /// database itself. The MigrateToVersion is a constant the Application knows.
    /// We do not need to know the application version in the Core, but do need to know the Database version it is working with.
    /// To simplify this, we use this class AppVersion, which does nothing else but define a constant for the database version the
    /// Core is aware of.
    /// The AppCodeGeneratorConfiguration.xml file (Core/Tools/CodeGenerator) has a File tag for the Core/Migration/Migrations.cs
    /// file. If you change the AppProtocolVersion constant in this class, the CodeGenerator will automatically adapt and create
    /// a new Migrations.cs which has a MigrateToVersion the same AppProtocolVersion this class has.
    /// </summary>
    public class AppVersion
    {
        /// <summary>
        /// Normally, this is exactly the same as the AppVersion. But, if a developer wants the application to update its database
        /// without having to change the Major, Minor, Build properties of the Application Version, this property ensures the
        /// application can still recognise a normal application version change (and for example report it to the support team)
        /// and still have the database updated.
        /// As an example: if you would change the order of columns in a table of the database, no typical information generated
        /// for the support team would allow them to reproduce this problem, resulting in an error log with an older version.
        /// Updating the AppProtocolVersion would prompt a change in the Migrations.cs file, resulting in an updated database
        /// in which the columns now have a different order. This would most likely lead to a problem that is impossible to reproduce, as 
        /// updating through the App Store/Play Store would properly update the two digits that form the version number.
        /// This problem is the primary reason for the existence of this constant, and the accompanying "MigrateTo" mechanism.
        /// It decouples the actual application version from the version the database supports.
        /// </summary>
        public const int AppProtocolVersion = 1;
    }
}
