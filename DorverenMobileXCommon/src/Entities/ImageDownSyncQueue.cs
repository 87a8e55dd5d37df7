using SQLite;
using System;
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// This Entity stores the images in queue from downsync stream to be processed and/or waiting for feedback
    /// </summary>
    public class ImageDownSyncQueue : Entity
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ImageDownSyncQueue()
        {
            // A new queue row starts as an Update that is waiting to be processed, so callers only
            // set these when they need something else.
            Action = ImageAction.Update;
            Status = ImageStatus.ToProcess;
        }

        /// <summary>
        /// PK of <see cref="ImageDownSyncQueue"/>
        /// </summary>
		[PrimaryKey]
		[AutoIncrement]
        public override int? Id
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the Object Name
        /// </summary>
        [MaxLength(50)]
        public string ObjectName
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the image Unique ID
        /// </summary>
        /// <value>
        /// Maximum Length: 22
        /// </value>
        [MaxLength(22)]
        public string ImageUUId
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the image Standard Unique ID
        /// </summary>
        /// <value>
        /// Maximum Length: 36
        /// </value>
        [MaxLength(36)]
        public string ImageStandardUUId
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the image modification date
        /// </summary>
        public DateTime? ImageModificationDate
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// LN String of <see cref="Action"/>
        /// </summary>
        [MaxLength(15)]
        [Column("Action")]
        public String ActionString
        {
            get { return GetValue<String>("Action"); }
            set { SetValue("Action", value); }
        }

        /// <summary>
        /// Gets or sets the action status of the record being inserted
        /// </summary>
        [Ignore]
        public ImageAction Action
        {
            get { return GetEnum<ImageAction>(); }
            set { SetEnum(value); }
        }

        /// <summary>
        /// LN String of <see cref="Status"/>
        /// </summary>
        [MaxLength(15)]
        [Column("Status")]
        public String StatusString
        {
            get { return GetValue<String>("Status"); }
            set { SetValue("Status", value); }
        }
        
        /// <summary>
        /// Gets or sets the record status
        /// </summary>
        [Ignore]
        public ImageStatus Status
        {
            get { return GetEnum<ImageStatus>(); }
            set { SetEnum(value); }
        }

        /// <summary>
        /// Gets or sets the record date
        /// </summary>
        public DateTime? RecordDate
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets the Images that have not been processed yet
        /// </summary>
        /// <param name="connection">The connection to the DB</param>
        /// <returns>A list of images to process</returns>
        public static List<ImageDownSyncQueue> GetToProcessImages(IDataConnection connection)
        {
            // RecordDate is not in the column list, so returned rows come back with it null, and a
            // later Write stamps it afresh.
            var sqlStatement = $"SELECT Id, ObjectName, ImageUUId, ImageStandardUUId, ImageModificationDate, Action, Status " +
                $"FROM {nameof(ImageDownSyncQueue)} " +
                $"WHERE Status = ? OR Status = ? " +
                $"ORDER BY ObjectName";

            // Rows in Error are picked up again together with ToProcess ones, so failed images are
            // retried on every pass until their status changes or CleanUpQueue removes them.
            return connection.Query<ImageDownSyncQueue>(sqlStatement,
                Utils.EnumToLnString(ImageStatus.ToProcess),
                Utils.EnumToLnString(ImageStatus.Error));
        }

        /// <summary>
        /// Updates the record status
        /// </summary>
        /// <param name="connection">The connection to the DB</param>
        /// <param name="status">The record status to save</param>
        public int? SaveStatus(IDataConnection connection, ImageStatus status)
        {
            // Setting the status goes through Write, so RecordDate is refreshed too, and each
            // status change restarts the retention clock used by CleanUpQueue.
            Status = status;

            return Write(connection);
        }

        /// <summary>
        /// Writes or overwrites the object on the DB
        /// </summary>
        /// <param name="connection">The connection to the DB</param>
        public int? Write(IDataConnection connection)
        {
            // RecordDate is stamped in UTC on every write, and CleanUpQueue compares against this
            // value.
            RecordDate = DateTimeUtils.GetUtcNow();
            connection.WriteObject(this);
            return Id;
        }

        /// <summary>
        /// Deletes all images with a record date older than the retention days
        /// </summary>
        /// <param name="retentionDays">Days to subtract from now</param>
        public static int? CleanUpQueue(IDataConnection connection, int? retentionDays)
        {
            // A null retentionDays skips the cleanup completely and returns null, which is
            // different from 0, meaning nothing matched.
            int? rowCount = null;

            if (retentionDays.HasValue)
            {
                // The threshold is counted back from UTC now. For example, retentionDays 7 at day
                // 10 00:00 UTC gives day 3 00:00, and rows last written before then are deleted
                // whatever their status is.
                var threshold = DateTimeUtils.GetUtcNow().Subtract(new TimeSpan(retentionDays.Value, 0, 0, 0));

                // Rows with a null RecordDate never satisfy the less-than comparison in SQL, so
                // they are never deleted here.
                var cmd = new DataCommand(connection, "DELETE FROM " + nameof(ImageDownSyncQueue) + " WHERE RecordDate < @treshold");
                cmd.Bind("@treshold", threshold);
                rowCount = cmd.ExecuteNonQuery();
            }

            return rowCount;
        }


        // ENUMS

        /// <summary>
        /// Defines what action to do with the document
        /// </summary>
        public enum ImageAction
        {
            /// <summary>
            /// Undeterminated
            /// </summary>
            Undetermined,
            /// <summary>
            /// Update image BLOB
            /// </summary>
            Update,
            /// <summary>
            /// Remove image BLOB
            /// </summary>
            Delete
        }

        /// <summary>
        /// Defines the status of the processing of the document
        /// </summary>
        public enum ImageStatus
        {
            /// <summary>
            /// Undeterminated, never should happen
            /// </summary>
            Undetermined,
            /// <summary>
            /// Document still needs to be processed
            /// </summary>
            ToProcess,
            /// <summary>
            /// Document processed OK, will change to delete only to retain when completely deleted
            /// </summary>
            Processed,
            /// <summary>
            /// Document processed with Error, check the full record for error details
            /// </summary>
            Error
        }

    }
}
