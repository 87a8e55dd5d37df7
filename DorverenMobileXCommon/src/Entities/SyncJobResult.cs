using System.Collections.Generic;
using System.Linq;

using Dorveren.MobileX.Common.Sync;

namespace Dorveren.MobileX.Common.Entities
{
  /// <summary>
  /// Collects what one sync job did: its status, message, the entity keys it processed and the
  /// objects queued for download or reparse. A new result starts as Success with empty lists, so
  /// the lists are never null unless a caller assigns null.
  /// </summary>
  public class SyncJobResult
  {
    public SyncJobResult()
    {
      Status = SyncServiceStatus.Success;
      ProcessedEntities = new List<ProcessedEntity>();
      ObjectsToDownload = new List<SyncObject>();
      ObjectsToReparse = new List<SyncObject>();
    }

    public SyncServiceStatus Status { get; set; }
    public List<ProcessedEntity> ProcessedEntities { get; set; }
    public int TotalProcessed { get; set; }
    public object Message { get; set; }
    public int? SyncJobStatusId { get; set; }

    /// <summary>
    /// Objects that need to be downloaded. This field is intended to be used by "master" jobs to keep track of what
    /// objects need to be downloaded during their run.
    /// </summary>
    public List<SyncObject> ObjectsToDownload { get; set; }

    /// <summary>
    /// Objects that need to be reparsed have potentially had their data change between when they were initially downloaded and
    /// when they were parsed.  For example, this could occur when new objects are added to the OSD queue after downloading, but
    /// before parsing.  Since OSD is a time based queue, there is a chance that the timestamp that new changes were added to
    /// OSD is just before the time period of a new changes query.  In this case, the new changes happened after the download query
    /// ran, but before the objects could be parsed, and will be missed by the next changes query. In such cases, the objects are
    /// added to the ObjectsToReparse list to force a reparse of the objects at a later time.
    /// </summary>
    public List<SyncObject> ObjectsToReparse { get; set; }

    public void SetResultFromDownSyncWorkerResponse(IDownSyncWorkerResponse downSyncWorkerResponse, bool allMessages = true)
    {
      Status = downSyncWorkerResponse.SyncServiceStatus;
      Message = downSyncWorkerResponse.LnBdeResponse.GetMessageResult(allMessages);
    }

    /// <summary>
    /// Records the entity as processed as a whole, without an object key.
    /// </summary>
    public void AddProcessedEntity(string entityName)
    {
      if (!ProcessedEntities.Exists(x => x.Name == entityName))
      {
        ProcessedEntities.Add(new ProcessedEntity() { Name = entityName });
      }
    }

    /// <summary>
    /// Add a new object key to the ProcessedEntity object (or add a new ProcessedEntity object) to the SyncJobResult.
    /// </summary>
    public void AddProcessedEntity(string entityName, string objectKey)
    {
      // An existing entity gets the key appended without a duplicate check, so repeated calls can
      // store the same key twice under one entity.
      if (ProcessedEntities.Exists(x => x.Name == entityName))
      {
        ProcessedEntities.FirstOrDefault(x => x.Name == entityName).ObjectKeys.Add(objectKey);
      }
      else
      {
        var processedEntity = new ProcessedEntity();
        processedEntity.Name = entityName;
        // The list was created just above and is empty, so this check always passes.
        if (!processedEntity.ObjectKeys.Exists(x => x == objectKey))
        {
          processedEntity.ObjectKeys.Add(objectKey);
        }
        ProcessedEntities.Add(processedEntity);
      }
    }

    /// <summary>
    /// Merges by entity name, adding only keys not already present. An entity not yet known is
    /// added as the same instance rather than a copy, so later changes to it show up in both lists.
    /// </summary>
    public void AddProcessedEntities(List<ProcessedEntity> processedEntities)
    {
      if (processedEntities == null)
      {
        return;
      }

      foreach (var processedEntity in processedEntities)
      {
        if (ProcessedEntities.Exists(x => x.Name == processedEntity.Name))
        {
          var currentProcessedEntity = ProcessedEntities.FirstOrDefault(x => x.Name == processedEntity.Name);
          foreach (var key in processedEntity.ObjectKeys)
          {
            if (!currentProcessedEntity.ObjectKeys.Exists(x => x == key))
            {
              currentProcessedEntity.ObjectKeys.Add(key);
            }
          }
        }
        else
        {
          ProcessedEntities.Add(processedEntity);
        }
      }
    }

    /// <summary>
    /// Duplicates are detected with ==, which is reference equality unless SyncObject overloads it.
    /// A null array is ignored.
    /// </summary>
    public void AddObjectsToDownload(params SyncObject[] objectsToDownload)
    {
      if (objectsToDownload != null)
      {
        foreach (var obj in objectsToDownload)
        {
          if (!ObjectsToDownload.Exists(x => x == obj))
          {
            ObjectsToDownload.Add(obj);
          }
        }
      }
    }

    public void AddObjectsToReparse(params SyncObject[] objectsToReparse)
    {
      if (objectsToReparse != null)
      {
        foreach (var obj in objectsToReparse)
        {
          if (!ObjectsToReparse.Exists(x => x == obj))
          {
            ObjectsToReparse.Add(obj);
          }
        }
      }
    }

    public class ProcessedEntity
    {
      public ProcessedEntity()
      {
        ObjectKeys = new List<string>();
      }

      public string Name { get; set; }
      public List<string> ObjectKeys { get; set; }

      /// <summary>
      /// Same merge rule as AddProcessedEntities, but it works on any list. A null source list is a
      /// no-op, and new entities are shared by reference.
      /// </summary>
      public static void AddToList(List<ProcessedEntity> processedEntities, List<ProcessedEntity> addProcessedEntities)
      {
        if (addProcessedEntities == null)
        {
          return;
        }

        foreach (var addProcessedEntity in addProcessedEntities)
        {
          if (processedEntities.Exists(x => x.Name == addProcessedEntity.Name))
          {
            var processedEntity = processedEntities.FirstOrDefault(x => x.Name == addProcessedEntity.Name);
            foreach (var addObjectKey in addProcessedEntity.ObjectKeys)
            {
              if (!processedEntity.ObjectKeys.Exists(x => x == addObjectKey))
              {
                processedEntity.ObjectKeys.Add(addObjectKey);
              }
            }
          }
          else
          {
            processedEntities.Add(addProcessedEntity);
          }
        }
      }
    }
  }
}
