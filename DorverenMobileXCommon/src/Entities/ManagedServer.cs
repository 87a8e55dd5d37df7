/*
 * Keeps named server settings in the ManagedServer table, storing one Server string per Name.
 * WriteManagedServer inserts or updates by Name. GetManagedServer and GetManagedServers read rows.
 * RemoveManagedServer deletes by Name after ManagedServerExists finds a match.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.Common.Entities
{
    public class ManagedServer : Entity
    {
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }

        public String Name
        {
            get { return (GetValue<String>()); }
            set { SetValue(value); }
        }
        public String Server
        {
            get { return (GetValue<String>()); }
            set { SetValue(value); }
        }

        public static void WriteManagedServer(IDataConnection connection, string name, string settings)
        {
            // Works as an upsert by name. An existing row keeps its Id and only its Server
            // changes. Otherwise a new entity gets both Name and Server before the shared
            // WriteObject call.
            ManagedServer manageServer = GetManagedServer(connection, name);
            if (manageServer == null)
            {
                manageServer = new ManagedServer();
                manageServer.Name = name;
                manageServer.Server = settings;
            }
            else
            {
                manageServer.Server = settings;
            }
            connection.WriteObject(manageServer);
        }

        public static void RemoveManagedServer(IDataConnection connection, string name)
        {
            // The existence check makes removing an unknown name do nothing.
            if (ManagedServerExists(connection, name))
            {
                // The parameter is bound by name through DataCommand.Bind. Every row with that
                // Name is deleted, not just one.
                String deleteStatement = "DELETE FROM ManagedServer WHERE Name = @feature ";
                DataCommand deleteCommand = new DataCommand(connection, deleteStatement);
                deleteCommand.Bind("@feature", name);
                deleteCommand.ExecuteNonQuery();
            }
        }

        public static bool ManagedServerExists(IDataConnection connection, string name)
        {
            bool exists = false;
            // A null connection gives false without running a query.
            if (connection != null)
            {
                // LIMIT 1 stops after the first match, since only presence matters.
                String selectStatement = "SELECT MAS.* FROM ManagedServer AS MAS WHERE MAS.Name = ?1 LIMIT 1";
                exists = connection.Query<BackendFeature>(selectStatement, name).FirstOrDefault() != null;
            }
            return exists;
        }

        public static ManagedServer GetManagedServer(IDataConnection connection, string name)
        {
            String selectStatement = "SELECT MAS.* FROM ManagedServer AS MAS WHERE MAS.Name = ?1";
            // Returns the first row with the name, or null when none exists.
            return connection.Query<ManagedServer>(selectStatement, name).FirstOrDefault();
        }

        public static List<ManagedServer> GetManagedServers(IDataConnection connection)
        {
            List<ManagedServer> results = new List<ManagedServer>();
            String selectStatement = "SELECT MAS.* FROM ManagedServer AS MAS";
            results = connection.Query<ManagedServer>(selectStatement);
            return results;
        }

    }
}
