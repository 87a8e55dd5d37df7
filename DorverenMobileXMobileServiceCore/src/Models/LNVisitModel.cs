/*
 * Keeps local visit-report records for a service order and queues finalized ones for upload.
 * Insert and Update run Validate first, then UpdateLNVisitAssignments, which calls DeleteTempData
 * to remove every non-finalized visit of the order with its dependent rows. It then saves one
 * assignment row per selected item and derives the visit's start and finish times from them. The
 * visit row is written last, so it carries those times. For up-sync, finalized visits changed
 * since their last queue entry are saved with a custom XML builder that nests their assignment
 * rows, and queued report filenames are later rewritten when local keys gain remote keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using static Dorveren.MobileX.Common.Entity;
using static Dorveren.MobileX.Common.Utils;

namespace Dorveren.MobileX.MobileService.Core.Models
{
  /// <summary>
  /// Adds ServiceDepartment to LNVisit so that Validate can look up the company's signing
  /// preferences for the visit's department.
  /// </summary>
  public class LNVisitModel : LNVisit, IValidatableLNVisitModel
  {
    /// <summary>
    /// Filled by GetLNVisitHoldingAssignment from the joined ServiceOrder row through the column
    /// alias ServiceDepartment.
    /// </summary>
    public string ServiceDepartment { get; set; }

    /// <summary>
    /// If validation marks the result NotWritten, that result is returned and nothing is written.
    /// Otherwise the returned value is the insert result, and on success the model's original
    /// values are updated so that later dirty checks compare against what was stored.
    /// </summary>
    public static WriteResult Insert(IDataConnection connection, IValidatableLNVisitModel validatableModel, List<VisitReportAssignmentSelectionItemModel> assignmentSelection)
    {
      var result = Validate(connection, validatableModel);

      if (result.WriteState != WriteState.NotWritten)
      {
        // The line number must exist before the assignments are written, because each assignment
        // row copies it.
        validatableModel.VisitLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(connection);
        var writeResult = UpdateLNVisitAssignments(connection, validatableModel, assignmentSelection);

        // With an empty selection the times keep their sentinels, DateTime.MaxValue for the start
        // and DateTime.MinValue for the finish, and are stored like that.
        validatableModel.ActualStartTime = writeResult.ExtraInfo.StartTime;
        validatableModel.ActualFinishTime = writeResult.ExtraInfo.FinishTime;
        // Cleared before the insert, so the new row does not reuse any key the model held.
        validatableModel.Pk = null;
        result = UpdatableEntity.New<LNVisit>(validatableModel).Insert(connection);

        if (result.IsSuccessful)
        {
          validatableModel.UpdateOriginalValues();
        }
      }

      return result;
    }

    /// <summary>
    /// Returns an empty WriteResult and touches nothing only when the model is clean, forceWrite is
    /// false and updateAction is not Unchanged. For example, a clean model with updateAction
    /// Unchanged still goes through validation and the assignment rewrite.
    /// </summary>
    public static WriteResult Update(
        IDataConnection connection, 
        IValidatableLNVisitModel validatableModel, 
        List<VisitReportAssignmentSelectionItemModel> assignmentSelection,
        LNVisit originalEntityInstance = null, 
        UpdateAction updateAction = UpdateAction.None, 
        bool forceWrite = false)
    {
      var result = new WriteResult();

      if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.Unchanged)
      {
        return result;
      }

      result = Validate(connection, validatableModel);

      if (result.WriteState != WriteState.NotWritten)
      {
        // The assignments are rewritten even when the model itself is clean; the visit row is
        // saved only when the dirty check below passes.
        var writeResult = UpdateLNVisitAssignments(connection, validatableModel, assignmentSelection);

        validatableModel.ActualStartTime = writeResult.ExtraInfo.StartTime;
        validatableModel.ActualFinishTime = writeResult.ExtraInfo.FinishTime;

        // Checked after the derived times are copied, so a change in assignment times alone is
        // enough to save the visit.
        if (validatableModel.IsDirty())
        {
          var entity = connection.Read<LNVisit>(validatableModel.Pk);
          if (entity == null)
          {
            // A visit that is not finalized was removed by DeleteTempData in
            // UpdateLNVisitAssignments, so it is inserted again under its own line number.
            result = UpdatableEntity.New<LNVisit>(validatableModel).Insert(connection);
          }
          else
          {
            // Copies only the model's changed fields onto the stored entity before it is saved.
            entity.UpdateOnlyDirty(validatableModel);

            result = entity.Save(connection);
          }

          if (result.IsSuccessful)
          {
            validatableModel.UpdateOriginalValues();
          }
        }
      }

      return result;
    }


    /// <summary>
    /// Uses each item's actual time when present, otherwise its planned time, and keeps the
    /// earliest start and the latest finish. For example, starts of planned 08:00 and actual 09:30
    /// give 08:00, and finishes of planned 12:00 and actual 11:00 give 12:00. Items with neither
    /// time leave the sentinels unchanged.
    /// </summary>
    private static WriteResult<LNVisitAssignmentWriteInfo> UpdateLNVisitAssignments(IDataConnection connection, IValidatableLNVisitModel validatableModel, List<VisitReportAssignmentSelectionItemModel> assignmentSelection)
    {


      var result = new WriteResult<LNVisitAssignmentWriteInfo>();
      result.ExtraInfo = new LNVisitAssignmentWriteInfo();

      // Removes every non-finalized visit of this service order, including the one being updated,
      // before the selection is saved again. This is why Update can find its own row missing.
      DeleteTempData(CommonAppCore.DataConnection, validatableModel.ServiceOrderCode);


      foreach (var vam in assignmentSelection)
      {
        var lnVisitAssignment = UpdatableEntity.New<LNVisitAssignment>(vam);
        lnVisitAssignment.VisitLineNumber = validatableModel.VisitLineNumber;
        var startTime = vam.AssignmentActualStartTime ?? vam.AssignmentPlannedStartTime;
        if (startTime != null && startTime < result.ExtraInfo.StartTime)
        {
          result.ExtraInfo.StartTime = startTime.Value;
        }

        var finishTime = vam.AssignmentActualFinishTime ?? vam.AssignmentPlannedFinishTime;
        if (finishTime != null && finishTime > result.ExtraInfo.FinishTime)
        {
          result.ExtraInfo.FinishTime = finishTime.Value;
        }

        // Each item becomes a new LNVisitAssignment under the visit's line number and is saved
        // with its local change time updated.
        lnVisitAssignment.Save(connection, default(WriteAction), false, autoUpdateLocalChangeTime: true);
      }

      return result;
    }

    /// <summary>
    /// Only finalized visits are checked. For the customer rule, an error is added when the
    /// department's preference is Never and SignedBy is neither Customer nor None; SignedBy
    /// ServEngineer under that preference adds CustomerSignature. The engineer rule mirrors this
    /// with ServEngineer.
    /// </summary>
    private static WriteResult Validate(IDataConnection connection, IValidatableLNVisitModel validatableModel)
    {
      WriteResult writeResult = new WriteResult();

      // Clearing first means errors from an earlier call cannot keep a now-valid model from being
      // written.
      validatableModel.ClearErrors();
      if (validatableModel.Status == LNVisitStatus.Finalized)
      {
        if (AppCore.CompanyPreferences.GetVisitReportSigningByCustomer(validatableModel.ServiceDepartment) == VisitReportSigning.Never &&
          validatableModel.VisitReportSignedBy != ReportSignedBy.Customer && validatableModel.VisitReportSignedBy != ReportSignedBy.None)
        {
          validatableModel.AddError("CustomerSignature", "Customer must sign the visit report.");
        }
        if (AppCore.CompanyPreferences.GetVisitReportSigningByEngineer(validatableModel.ServiceDepartment) == VisitReportSigning.Never &&
          validatableModel.VisitReportSignedBy != ReportSignedBy.ServEngineer && validatableModel.VisitReportSignedBy != ReportSignedBy.None)
        {
          validatableModel.AddError("EngineerSignature", "Service engineer must sign the visit report.");
        }
      }


      // NotWritten is the state that Insert and Update test to skip all writes; without errors the
      // default state is kept.
      writeResult.WriteState = validatableModel.HasErrors ? WriteState.NotWritten : writeResult.WriteState;
      return writeResult;
    }

    /// <summary>
    /// The constructor sets the start to DateTime.MaxValue and the finish to DateTime.MinValue, so
    /// the first real time compared replaces each of them.
    /// </summary>
    private class LNVisitAssignmentWriteInfo
    {
      public LNVisitAssignmentWriteInfo()
      {
        this.StartTime = DateTime.MaxValue;
        this.FinishTime = DateTime.MinValue;
      }

      public DateTime StartTime { get; set; }
      public DateTime FinishTime { get; set; }
    }

    /// <summary>
    /// Joins the visit's VisitAssignment rows to their Assignment rows and then to the
    /// LNVisitAssignment and LNVisit rows of the same order. LIMIT 1 returns one visit even if
    /// several match. When none match, it returns a new unsaved model: status Actual, the visit's
    /// engineer, no signature and no line number, which Insert assigns.
    /// </summary>
    public static LNVisitModel GetLNVisitHoldingAssignment(IDataConnection connection, VisitModel selectedVisit)
    {
      var lnRecordQuery = @"SELECT LVT.*, SOR.ServiceDepartment AS ServiceDepartment " +
            "FROM LNVisitAssignment AS LVA " +
            "JOIN LNVisit AS LVT " +
            "ON LVA.ServiceOrderCode = LVT.ServiceOrderCode AND LVA.VisitLineNumber = LVT.VisitLineNumber " +
            "JOIN Assignment AS ASS " +
            "ON ASS.ServiceOrderCode = LVA.ServiceOrderCode AND ASS.AssignmentLineNumber = LVA.AssignmentLineNumber " +
            "JOIN VisitAssignment AS VTA " +
            "ON ASS.Pk = VTA.AssignmentPk " +
            "JOIN ServiceOrder AS SOR ON LVT.ServiceOrderCode = SOR.ServiceOrderCode " +
            "WHERE LVA.ServiceOrderCode = ?1 AND VTA.VisitId = ?2 LIMIT 1";

      LNVisitModel lnVisit = connection.Query<LNVisitModel>(lnRecordQuery, selectedVisit.ServiceOrderCode, selectedVisit.Id).FirstOrDefault();
      if (lnVisit == null)
      {
        lnVisit = UpdatableEntity.New<LNVisitModel>();
        lnVisit.ServiceOrderCode = selectedVisit.ServiceOrderCode;
        lnVisit.Status = LNVisitStatus.Actual;
        lnVisit.ServiceEngineerId = selectedVisit.ServiceEngineerId;
        lnVisit.VisitReportSignedBy = ReportSignedBy.None;
      }

      return lnVisit;
    }

    public static WriteResult InsertActualVisit(IDataConnection connection, LNVisit lnVisit, VisitModel visitModel )
    {
      return new WriteResult();
    }
    public static WriteResult UpdateActualVisit()
    {
      return new WriteResult();
    }



      /// <summary>
      /// Finalized visits are never touched. For each other visit of the order it deletes the visit
      /// row, its history, its assignment rows and their history, the lock rows of the visit and
      /// its assignments, and the key translation whose LocalKey equals the line number.
      /// </summary>
      public static void DeleteTempData(IDataConnection connection, string serviceOrderCode)
    {
      string lnRecordQuery = @"SELECT VisitLineNumber FROM LNVisit WHERE ServiceOrderCode = ?1 " +
        @"AND Status <> ?2";

      foreach (LNVisit lnVisitRecord in connection.Query<LNVisit>(lnRecordQuery,
        serviceOrderCode, Utils.EnumToLnString(LNVisitStatus.Finalized)))
      {
        lnRecordQuery = "DELETE FROM LNVisit WHERE ServiceOrderCode = @serviceOrderCode AND VisitLineNumber = @visitLineNumber";
        // One command is reused for every delete of this visit, and later statements are not bound
        // again for @serviceOrderCode and @visitLineNumber.
        var dataCommand = new DataCommand(connection, lnRecordQuery)
          .Bind("@serviceOrderCode", serviceOrderCode)
          .Bind("@visitLineNumber", lnVisitRecord.VisitLineNumber);
        dataCommand.ExecuteNonQuery();

        dataCommand.CommandText = "DELETE FROM LNVisit_History WHERE ServiceOrderCode = @serviceOrderCode AND VisitLineNumber = @visitLineNumber";
        dataCommand.ExecuteNonQuery();

        dataCommand.CommandText = "DELETE FROM LNVisitAssignment WHERE ServiceOrderCode = @serviceOrderCode AND VisitLineNumber = @visitLineNumber";
        dataCommand.ExecuteNonQuery();

        dataCommand.CommandText = "DELETE FROM LNVisitAssignment_History WHERE ServiceOrderCode = @serviceOrderCode AND VisitLineNumber = @visitLineNumber";
        dataCommand.ExecuteNonQuery();

        dataCommand.CommandText = "DELETE FROM LockIndicator WHERE EntityType = 'LNVisit' AND EntityPk = @entityPk";
        // The lock key is the order code, then PKS, then the line number; assignment locks are
        // matched below by that same text followed by the LIKE wildcard.
        dataCommand.Bind("@entityPk", $"{serviceOrderCode}{PKS}{lnVisitRecord.VisitLineNumber}");
        dataCommand.ExecuteNonQuery();

        dataCommand.CommandText = "DELETE FROM LockIndicator WHERE EntityType = 'LNVisitAssignment' AND EntityPk LIKE @entityPkMatch";
        dataCommand.Bind("@entityPkMatch", $"{serviceOrderCode}{PKS}{lnVisitRecord.VisitLineNumber}%");
        dataCommand.ExecuteNonQuery();

        dataCommand.CommandText = "DELETE FROM AutoLogicalKeyTranslation WHERE LocalKey = @visitLineNumber";
        dataCommand.ExecuteNonQuery();
      }



    }

    #region Up Sync specific methods

    public static void Submit(IDataConnection connection, object entity = null)
    {
      var changedLNVisits = SubmitQuery(connection, entity);

      // Submits every row that SubmitQuery returns. EntitySubmitted is published only when at
      // least one row was queued.
      foreach (var item in changedLNVisits)
      { 
        // An entity already tied to a queue entry, or not in the New state, is queued as an
        // update. Only a new, never-queued entity is queued as an insert.
        var writeAction = item.State != UpdatableEntityState.New || item.UpSyncQueueId != null ? WriteAction.Update : WriteAction.Insert;

        item.UpSyncPreProcessingMethod = "VisitReports:LNVisit:VisitReportTempfile:UploadFile:VisitReportFilename";

        item.Save(connection, writeAction, true, false, true,
                        LNVisitCustomXmlProcessor,
                        Utils.EnumToLnString(UpSyncProcessingFlag.None));

      } 
      
      if(changedLNVisits.Count > 0)
      {
        //fire event that entity was submitted to allow child/parent handlers to be run.
        CommonAppCore.EventBus.PublishAsync(new EntitySubmitted(nameof(LNVisit)));
      }
    }

    /// <summary>
    /// Adds LIMIT 1, so only the first matching row is fetched to answer the yes-or-no question.
    /// </summary>
    public static bool SubmitExists(IDataConnection connection)
    {
      var result = SubmitQuery(connection, null, true);
      return result.FirstOrDefault() != null; 
    }


    /// <summary>
    /// Selects finalized visits that have a local change time and have either never been queued or
    /// have a queue entry older than their last change. A visit whose UpSyncQueueId points to a
    /// missing queue row matches neither branch and is left out.
    /// </summary>
    private static List<LNVisit> SubmitQuery(IDataConnection connection, object entity = null, bool oneRecord = false)
    {
      var lnVisitQuerySql = "SELECT LVT.* FROM LNVisit AS LVT LEFT JOIN UpSyncQueue AS USQ ON LVT.UpSyncQueueId = USQ.Id " +
            "WHERE LVT.LocalChangeTime IS NOT NULL AND (LVT.UpSyncQueueId IS NULL OR (USQ.Id IS NOT NULL " +
            "AND USQ.LocalChangeTime < LVT.LocalChangeTime)) AND LVT.Status = ?";

      if (oneRecord)
      {
        lnVisitQuerySql += " LIMIT 1 ";
      }

      return connection.Query<LNVisit>(lnVisitQuerySql, Utils.EnumToLnString(LNVisitStatus.Finalized));

    }

    /// <summary>
    /// Returns the visit's XML alone when the assignment template is null. Otherwise each
    /// assignment row with the same order code and line number is added under the LNVisit node.
    /// </summary>
    public static XDocument LNVisitCustomXmlProcessor(IDataConnection connection, LNVisit changedData, XmlParseJobTemplate xmlParseJobTemplate)
    {
      var xDoc = new XDocument();


      xDoc = changedData.Xml(xmlParseJobTemplate);

      XmlParseJobTemplate vaXmlTemplate = CommonAppCore.TableTemplateDictionary[typeof(LNVisitAssignment).Name];

      if (vaXmlTemplate == null)
      {
        return xDoc;
      }

      var sqlCommand = @"SELECT * FROM LNVisitAssignment AS LVA WHERE LVA.ServiceOrderCode = ?1 " +
        "AND LVA.VisitLineNumber = ?2";

      var lnVisitAssignmentList = connection.Query<LNVisitAssignment>(sqlCommand,
        changedData.ServiceOrderCode, changedData.VisitLineNumber);

      if (xDoc != null)
      {
        foreach (LNVisitAssignment lnVisitAssignment in lnVisitAssignmentList)
        {
          // Each assignment is marked as new so that DirtyXmlAddNode writes all of its fields
          // under the visit node.
          lnVisitAssignment.EntityState = EntityState.New;

          xDoc = lnVisitAssignment.DirtyXmlAddNode(xDoc, nameof(LNVisit), vaXmlTemplate);

          // When the assignment line number has a key translation entry, the last
          // AssignmentLineNumber element in document order is emptied and given an AutoLogicalKey
          // child holding the local number.
          if (AutoLogicalKeyTranslation.GetUsedKey(CommonAppCore.DataConnection, lnVisitAssignment.AssignmentLineNumber.ToString()) != null)
          {
            List<XElement> autoLogicalKeyList = xDoc.Descendants("AssignmentLineNumber").ToList();

            if (autoLogicalKeyList != null && autoLogicalKeyList.Count > 0)
            {
              XElement logicalKeyElement = autoLogicalKeyList[autoLogicalKeyList.Count - 1];

              if (logicalKeyElement != null)
              {
                logicalKeyElement.Value = "";
                XElement autoLogicalKeyElement = new XElement("AutoLogicalKey", lnVisitAssignment.AssignmentLineNumber.ToString());
                logicalKeyElement.Add(autoLogicalKeyElement);
              }
            }
          }

        }
      }


      return xDoc;
    }

    /// <summary>
    /// Needs a VisitReportFilename of at least six underscore-separated parts, where part 2 holds
    /// the service order code and part 3 the visit line number. Each is replaced by its remote key
    /// when a translation exists. If neither changes, nothing is done. For example, "a_b_C_7_d_e"
    /// with 7 mapped to 120 becomes "a_b_C_120_d_e".
    /// </summary>
    public static void LNVisitTryCustomReplaceAutoLogicKeys(UpSyncQueue upSyncItem)
    {
      

      XDocument dataDoc = XDocument.Parse(upSyncItem.Data);
      XElement visitReportFilenameElement = dataDoc.Descendants("VisitReportFilename").FirstOrDefault();

      var visitReportFilenameValue = visitReportFilenameElement?.Value;

      if (string.IsNullOrEmpty(visitReportFilenameValue))
      {
        return;
      }

      string[] splitStrings = visitReportFilenameValue.Split('_');

      if (splitStrings.Length < 6)
      {
        return;
      }

      //process key for service order code 
      var srvOrderCode = AutoLogicalKeyTranslation.GetUsedKey(CommonAppCore.DataConnection, splitStrings[2])?.RemoteKey ?? splitStrings[2];

      //process key for visit line number
      var visitLineNumberCode = AutoLogicalKeyTranslation.GetUsedKey(CommonAppCore.DataConnection, splitStrings[3])?.RemoteKey ?? splitStrings[3];

      if (srvOrderCode == splitStrings[2] && visitLineNumberCode == splitStrings[3])
      {
        return;
      }

      //update the split strings with new info.
      splitStrings[2] = srvOrderCode;

      splitStrings[3] = visitLineNumberCode;

      //reconstruct the updated filename
      var strUpdatedFilename = "";
      // Joins only the first six parts, so any further parts are not carried into the new name.
      strUpdatedFilename = splitStrings[0] + '_' + splitStrings[1] + '_' + splitStrings[2] + '_' + splitStrings[3] + '_' + splitStrings[4] + '_' + splitStrings[5];

      visitReportFilenameElement.Value = strUpdatedFilename;

      // The queue data is updated before the file is moved, so both use the new name once the move
      // succeeds.
      upSyncItem.Data = dataDoc.ToString();

      string strPathFrom = FileSystem.Current.CombinePath(FileSystem.Current.DocumentsPath, "VisitReports", visitReportFilenameValue);
      string strPathTo = FileSystem.Current.CombinePath(FileSystem.Current.DocumentsPath, "VisitReports", strUpdatedFilename);

      FileSystem.Current.MoveFile(strPathFrom, strPathTo, false);
      
    }

    #endregion Up Sync specific methods
  }
}
