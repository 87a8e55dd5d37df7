/*
 * Keeps a single blocking callback that tells the parser whether an object, or a record of it
 * identified by key values, is held by foreground work. Each query the callback answers as blocked
 * is remembered. Whenever the callback is set, removed or reports a changed outcome, the
 * remembered queries are checked again. Once one of them is no longer blocked, or no callback
 * remains, the list is cleared and the parseBlockChanged action from Initialize fires once so
 * parsing can go on. Setting and removing the callback share one lock.
 */
#region Usings

using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using System;

#endregion Usings

namespace Dorveren.MobileX.Common.Sync
{
    /// <summary>
    /// This class stores data while parsing and manages the block functions 
    /// </summary>
    public class ParseController
    {
        private object blockParseLock = new object();
        private SynchronizationDict blockedObjectRequests = new SynchronizationDict();

        private Func<string, string[], bool> _blockCallback;
        private object _blockObject;
        private Action _parseBlockChanged;

        public void Initialize(Action parseBlockChanged)
        {
            _parseBlockChanged = parseBlockChanged;
        }

        public void SetParseBlockFunc(Func<string, string[], bool> blockCallback, object blockObject = null)
        {
            lock (blockParseLock)
            {
                _blockCallback = blockCallback;
                // Without an explicit owner, the delegate's target instance owns the callback;
                // that owner is what RemoveParseBlockFunc compares against.
                _blockObject = blockObject != null ? blockObject : blockCallback.Target;
                // Setting a new callback replaces any earlier one, and remembered requests are
                // rechecked against it.
                HandleParseBlockOutcomeChange();
            }
        }
        public void RemoveParseBlockFunc(Func<string, string[], bool> blockCallback)
        {
            RemoveParseBlockFunc(blockCallback.Target);
        }

        public void RemoveParseBlockFunc(object blockObject)
        {
            lock (blockParseLock)
            {
                // Removal only happens for the current owner, so a caller cannot clear a callback
                // registered by another object.
                if (_blockCallback != null && _blockObject == blockObject)
                {
                    _blockCallback = null;
                    _blockObject = null;
                    HandleParseBlockOutcomeChange();
                }
            }
        }

        public void ParseBlockFuncOutcomeChange(object targetObject)
        {
            // This compares with the callback's target, not the stored owner, so an owner given
            // explicitly to SetParseBlockFunc must call this with the delegate's target.
            if (_blockCallback != null && _blockCallback.Target == targetObject)
            {
                HandleParseBlockOutcomeChange();
            }
        }

        /// <summary>
        /// Checks whether a task is currently blocked by a foreground task.
        /// </summary>
        /// <param name="objectName"></param>
        /// <returns>True if blocked, otherwise false</returns>
        public bool IsObjectBlocked(string objectName)
        {
            return CheckBlocked(objectName);
        }

        /// <summary>
        /// Checks whether a data object is currently blocked by a foreground task.
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="keys"></param>
        /// <returns>True if blocked, otherwise false</returns>
        public bool IsBlocked(string objectName, params string[] keys)
        {
            return CheckBlocked(objectName, keys);
        }

        public bool IsPkBlocked(string objectName, string pk)
        {
            // The primary key string is split on Entity.PKS into the separate key values the
            // callback expects.
            return CheckBlocked(objectName, pk.Split(Entity.PKS));
        }

        private bool CheckBlocked(string objectName, params string[] keys)
        {
            if (_blockCallback?.Invoke(objectName, keys) ?? false)
            {
                // Only blocked queries are remembered; these are the ones rechecked when the
                // outcome changes.
                blockedObjectRequests.Add(objectName, keys);
                return true; 
            }
            return false;
        }

        private void HandleParseBlockOutcomeChange()
        {
            if (blockedObjectRequests.Count() == 0)
            {
                return;
            }
            else if (_blockCallback == null)
            {
                // With no callback left, nothing can block, so every remembered request is
                // released at once.
                blockedObjectRequests = new SynchronizationDict();
                _parseBlockChanged?.Invoke();
                return;
            }

            foreach (var objectName in blockedObjectRequests.GetObjects())
            {
                foreach (var keys in blockedObjectRequests.GetKeys(objectName))
                {
                    // At the first remembered request that is no longer blocked, all are cleared
                    // and the change is signalled once; if all stay blocked, nothing is signalled.
                    if (!(_blockCallback?.Invoke(objectName, keys) ?? false))
                    {
                        blockedObjectRequests = new SynchronizationDict();
                        _parseBlockChanged?.Invoke();
                        return;
                    }
                }
            }
        }
    }
}
