/*
 * Wraps one row of an installation list (an installation group, an installation or a serialized
 * item) and derives the row's display text, picture, status labels, flags and expand state from
 * whichever model it holds. The static factory methods load a model list, wrap each entry and set
 * Category and CategoryDescription, which the constructors leave alone. Group rows keep a child
 * Installations collection that VisibleInstallations exposes only while the row is expanded.
 * Refresh, DeleteInstallation and RemoveInstallation queue job bodies on the shared
 * CommonAppCore.JobQueue, and those bodies read the models when the job runs. Display getters test
 * the models in a fixed order and use the first one that is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class InstallationListItemViewModel : ListItemViewModel
    {
        /// <summary>
        /// Kind of row. InstallationGroup is the first member and therefore the enum's default, so
        /// an instance whose Category was never assigned reports IsInstallationGroup as true.
        /// </summary>
        public enum CategoryType
        {
            InstallationGroup,
            Installation,
            SerializedItem
        }

        private CategoryType _category;
        private string _categoryDescription;

        /// <summary>
        /// Queues BeginRefresh as a job instead of running it inline, so this returns before the
        /// model is reloaded. The string array is passed to the queue together with the job.
        /// </summary>
        public void Refresh()
        {
            CommonAppCore.JobQueue.AddJob(
                "RefreshInstallationListItem",
                (s) =>
                {
                    return BeginRefresh(s);
                },
                new string[] { "InstallationGroup", "Installation", "SerializedItem" }
            );
        }

        /// <summary>
        /// Reloads the held group or installation by its key, replaces the model, then raises a
        /// change with an empty name. Under the common INotifyPropertyChanged convention that tells
        /// bindings every property may have changed. This is needed because the display properties
        /// are computed from the model and raise nothing themselves. A group takes precedence, so a
        /// row holding both reloads only the group. A row holding only a SerializedItem returns
        /// early with no notification. The job result passes through untouched.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult)
        {
            if (InstallationGroup == null && Installation == null)
            {
                return jobResult;
            }

            if (InstallationGroup != null)
            {
                // The lookup uses the code of the model being replaced. If it returns null, the
                // row loses its group model and display getters fall through to the other models.
                InstallationGroup = GetInstallationGrouptItemModel(InstallationGroup.InstallationGroupCode);
            }
            else if (Installation != null)
            {
                // Installations are looked up by group code plus line number.
                Installation = GetInstallationItemModel(Installation.InstallationGroupCode, Installation.Line);
            }
            
            RaisePropertyChanged(string.Empty);
            
            return jobResult;
        }

        /// <summary>
        /// Each model constructor chains to the parameterless one and stores the model, leaving
        /// Category at its default. Code that builds rows outside the static factories must set
        /// Category itself for the Is* flags to match the model.
        /// </summary>
        public InstallationListItemViewModel(InstallationListInstallationGroupItemModel modelInstance) : this()
        {
            InstallationGroup = modelInstance;
        }

        public InstallationListItemViewModel(InstallationListInstallationItemModel modelInstance) : this()
        {
            Installation = modelInstance;
        }

        public InstallationListItemViewModel(InstallationListSerializedItemModel modelInstance) : this()
        {
            SerializedItem = modelInstance;
        }

        /// <summary>
        /// Every instance starts with an empty child collection, so Installations is not null
        /// unless a caller later sets it to null.
        /// </summary>
        public InstallationListItemViewModel()
        {
            Installations = new ObservableCollection<InstallationListItemViewModel>();
        }
        
        /// <summary>
        /// Stored through the base class's keyed GetValue/SetValue under the property's own name.
        /// The three model properties are independent, and nothing here prevents more than one from
        /// being set.
        /// </summary>
        public InstallationListInstallationGroupItemModel InstallationGroup
        {
            get { return GetValue<InstallationListInstallationGroupItemModel>("InstallationGroup"); }
            set { SetValue("InstallationGroup", value); }
        }
        
        public InstallationListInstallationItemModel Installation
        {
            get { return GetValue<InstallationListInstallationItemModel>("Installation"); }
            set { SetValue("Installation", value); }
        }
        
        public InstallationListSerializedItemModel SerializedItem
        {
            get { return GetValue<InstallationListSerializedItemModel>("SerializedItem"); }
            set { SetValue("SerializedItem", value); }
        }

        /// <summary>
        /// Plain field-backed property. Assigning it raises no change for IsInstallationGroup,
        /// IsInstallation or IsSerializedItem, so bound views see those flags only as they were
        /// when they last read them.
        /// </summary>
        public CategoryType Category
        {
            get { return _category; }
            set
            {
                _category = value;
            }
        }
        /// <summary>
        /// Localized category label, filled in by the static factories from the label dictionary.
        /// No logic in this class reads it.
        /// </summary>
        public string CategoryDescription
        {
            get { return _categoryDescription; }
            set
            {
                _categoryDescription = value;
            }
        }

        /// <summary>
        /// Gives bindings the children only while a group row is expanded and null otherwise, so a
        /// bound child list empties on collapse. It reads the same stored collection as
        /// Installations. The IsExpanded and Installations setters announce its change.
        /// </summary>
        public ObservableCollection<InstallationListItemViewModel> VisibleInstallations{
            get
            {
                if (IsInstallationGroup && IsExpanded)
                {
                    return GetValue<ObservableCollection<InstallationListItemViewModel>>("Installations");
                }
                else
                {
                    return null;
                }
            }
        }
        public ObservableCollection<InstallationListItemViewModel> Installations
        {
            get { return GetValue<ObservableCollection<InstallationListItemViewModel>>("Installations"); }
            // Replacing the collection also announces VisibleInstallations, because that getter
            // returns the same stored object. Adding to or removing from the existing collection
            // does not pass through this setter.
            set
            {
                SetValue("Installations", value);
                RaisePropertyChanged("VisibleInstallations");
            }
        }

        /// <summary>
        /// True only for a non-null, non-empty child collection. For example, a group with zero
        /// installations has no children and is never expandable.
        /// </summary>
        public bool HasChildren
        {
            get { return this.Installations != null && this.Installations.Count > 0;}
            set { }
        }
        public bool IsInstallationGroup
        {
            get { return this.Category == CategoryType.InstallationGroup; }
            set { }
        }

        public bool IsInstallation
        {
            get { return this.Category == CategoryType.Installation; }
            set { }
        }

        public bool IsSerializedItem
        {
            get { return this.Category == CategoryType.SerializedItem; }
            set { }
        }

        /// <summary>
        /// Picks an image by precedence. A group uses its own image id. An installation or
        /// serialized item uses the serial image when both a serial number and a serial image id
        /// are present, and otherwise the item image. For example, serial "SN1" with no serial
        /// image id falls back to the item image. With no usable id the getter returns an empty
        /// ImageDefinition, and with no model at all it returns null.
        /// </summary>
        public ImageDefinition ItemPicture
        {
            get { 
                if (this.InstallationGroup != null)
                {
                    var itemPicture = new ImageDefinition();
                    if (!string.IsNullOrWhiteSpace(this.InstallationGroup.InstallationGroupImageStandardUUId))
                    {
                        itemPicture = new ImageDefinition("InstallationGroup", new string[] { this.InstallationGroup.InstallationGroupImageStandardUUId });
                    }
                    return itemPicture;
                }
                else
                    if (this.Installation != null)
                    {
                        var itemPicture = new ImageDefinition();
                        if (!string.IsNullOrWhiteSpace(this.Installation.SerialNumber) && !string.IsNullOrWhiteSpace(this.Installation.ItemSerialImageStandardUUId))
                        {
                            itemPicture = new ImageDefinition("SerializedItem", new string[] { this.Installation.ItemSerialImageStandardUUId });
                        }
                        else
                            if (!string.IsNullOrWhiteSpace(this.Installation.ItemImageStandardUUId))
                            {
                                itemPicture = new ImageDefinition("Item", new string[] { this.Installation.ItemImageStandardUUId });
                            }
                        return itemPicture;
                    }
                    else
                        if (this.SerializedItem != null)
                        {
                            var itemPicture = new ImageDefinition();
                            if (!string.IsNullOrWhiteSpace(this.SerializedItem.SerialNumber) && !string.IsNullOrWhiteSpace(this.SerializedItem.ItemSerialImageStandardUUId))
                            {
                                itemPicture = new ImageDefinition("SerializedItem", new string[] { this.SerializedItem.ItemSerialImageStandardUUId });
                            }
                            else
                                if (!string.IsNullOrWhiteSpace(this.SerializedItem.ItemImageStandardUUId))
                                {
                                    itemPicture = new ImageDefinition("Item", new string[] { this.SerializedItem.ItemImageStandardUUId });
                                }
                            return itemPicture;
                        }
                        else
                        {
                            return null;
                        };
            }
        }

        /// <summary>
        /// Code and description joined by one space. Because concatenation treats null as empty,
        /// code "G1" with a null description gives "G1 ".
        /// </summary>
        public string InstallationGroupText{
            get {
                if (this.InstallationGroup != null)
                {
                    return this.InstallationGroup.InstallationGroupCode + " " + this.InstallationGroup.Description;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Counts the current child collection, or zero if it is null, and appends the count to the
        /// label text. For example, label text "Installations:" and three children give
        /// "Installations: 3". Rows without a group return null.
        /// </summary>
        public string NumberOfInstallationsText
        {
            get
            {
                if (this.InstallationGroup != null)
                {
                    var numInst = 0;
                    if (this.Installations != null)
                    {
                        numInst = Installations.Count;
                    }
                    return CommonAppCore.LabelDictionary["Installations"].LabelTextWithColon + " " + numInst.ToString();
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Joins the non-empty formatted address lines of the group, or failing that the serialized
        /// item, with ", " between them. Rows with neither model return null.
        /// </summary>
        public string LocationAddressText
        {
            get
            {
                if (this.InstallationGroup != null)
                {
                    var stbAddress = new StringBuilder();
                    if (!String.IsNullOrEmpty(this.InstallationGroup.FormattedAddressLine01) && 
                        !String.IsNullOrEmpty(this.InstallationGroup.AddressName) && 
                        this.InstallationGroup.FormattedAddressLine01 != this.InstallationGroup.AddressName)
                    {
                        stbAddress.Append(
                           String.IsNullOrEmpty(this.InstallationGroup.FormattedAddressLine01) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.InstallationGroup.FormattedAddressLine01
                        );
                    }
                    // A separator is added only when something is already in the builder, so the
                    // result never starts with ", ". For example, Line02 "12 Main St", an empty
                    // Line03 and Line04 "Springfield" give "12 Main St, Springfield".
                    stbAddress.Append(String.IsNullOrEmpty(this.InstallationGroup.FormattedAddressLine02) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.InstallationGroup.FormattedAddressLine02
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.InstallationGroup.FormattedAddressLine03) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.InstallationGroup.FormattedAddressLine03
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.InstallationGroup.FormattedAddressLine04) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.InstallationGroup.FormattedAddressLine04
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.InstallationGroup.FormattedAddressLine05) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.InstallationGroup.FormattedAddressLine05
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.InstallationGroup.FormattedAddressLine06) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.InstallationGroup.FormattedAddressLine06
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.InstallationGroup.FormattedAddressLine07) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.InstallationGroup.FormattedAddressLine07
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.InstallationGroup.FormattedAddressLine08) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.InstallationGroup.FormattedAddressLine08
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.InstallationGroup.FormattedAddressLine09) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.InstallationGroup.FormattedAddressLine09
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.InstallationGroup.FormattedAddressLine10) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.InstallationGroup.FormattedAddressLine10
                    );
                    return stbAddress.ToString();
                }
                else
                if (this.SerializedItem != null)
                {
                    // Same rules as the group branch, applied to the serialized item's address
                    // fields.
                    var stbAddress = new StringBuilder();
                    if (!String.IsNullOrEmpty(this.SerializedItem.FormattedAddressLine01) &&
                        !String.IsNullOrEmpty(this.SerializedItem.AddressName) &&
                        this.SerializedItem.FormattedAddressLine01 != this.SerializedItem.AddressName)
                    {
                        stbAddress.Append(
                           String.IsNullOrEmpty(this.SerializedItem.FormattedAddressLine01) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.SerializedItem.FormattedAddressLine01
                        );
                    }
                    stbAddress.Append(String.IsNullOrEmpty(this.SerializedItem.FormattedAddressLine02) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.SerializedItem.FormattedAddressLine02
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.SerializedItem.FormattedAddressLine03) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.SerializedItem.FormattedAddressLine03
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.SerializedItem.FormattedAddressLine04) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.SerializedItem.FormattedAddressLine04
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.SerializedItem.FormattedAddressLine05) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.SerializedItem.FormattedAddressLine05
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.SerializedItem.FormattedAddressLine06) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.SerializedItem.FormattedAddressLine06
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.SerializedItem.FormattedAddressLine07) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.SerializedItem.FormattedAddressLine07
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.SerializedItem.FormattedAddressLine08) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.SerializedItem.FormattedAddressLine08
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.SerializedItem.FormattedAddressLine09) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.SerializedItem.FormattedAddressLine09
                    );
                    stbAddress.Append(String.IsNullOrEmpty(this.SerializedItem.FormattedAddressLine10) ? "" :
                           (stbAddress.Length > 0 ? ", " : "") + this.SerializedItem.FormattedAddressLine10
                    );
                    return stbAddress.ToString();
                }
                else
                {
                    return null;
                }
            }
            set { }
        }

        /// <summary>
        /// Only installation rows with a status time produce text. The time is converted to local
        /// time and formatted with "g", the current culture's short date plus short time. Every
        /// other case, including a missing time, yields an empty string, not null.
        /// </summary>
        public string StatusTimeDisplayText
        {
            get
            {
                if (this.Installation != null)
                {
                    if (Installation.StatusTime.HasValue)
                    {
                        var ldtStatusTime = this.Installation.StatusTime.Value.ToLocalTime();
                        return string.Format("{0:g}", ldtStatusTime);
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Builds a readable item identifier through Common.Model.ComposeReadableIdentifier, keyed
        /// by the Item type name and the item code. An installation prefers its serialized item
        /// description and falls back to the item description when that is empty. A serialized item
        /// prefers its own description the same way.
        /// </summary>
        public string ItemDisplayText
        {
            get
            {
                if (this.Installation != null)
                {
                    return Common.Model.ComposeReadableIdentifier(
                        typeof(Item).Name, 
                        this.Installation.Item,
                        !string.IsNullOrEmpty(this.Installation.SerializedItemDescription) ? 
                            this.Installation.SerializedItemDescription : 
                            this.Installation.ItemDescription
                    );
                }
                else
                                    if (this.SerializedItem != null)
                                    {
                                        return Common.Model.ComposeReadableIdentifier(
                                            typeof(Item).Name, 
                                            this.SerializedItem.ItemCode, 
                                            !string.IsNullOrEmpty(SerializedItem.Description) ? 
                                                SerializedItem.Description : 
                                                SerializedItem.ItemDescription
                                        );
                                    }
                                    else
                                    {
                                        return null;
                                    }
            }
            set
            { }
        }

        /// <summary>
        /// Installation takes precedence over SerializedItem. The returned number may be null or
        /// empty.
        /// </summary>
        public string SerialDisplayText
        {
            get
            {
                if (this.Installation != null)
                {
                    return this.Installation.SerialNumber;
                }
                else
                    if (this.SerializedItem != null)
                    {
                        return this.SerializedItem.SerialNumber;
                    }
                    else
                    {
                        return null;
                    }
            }
            set
            { }
        }

        /// <summary>
        /// Converts the serial status enum with EnumToLnString and looks the result up in the label
        /// dictionary together with the "SerializedItemStatus" key, so the shown text is the
        /// localized label, not the enum name.
        /// </summary>
        public string SerialStatusDisplayText
        {
            get
            {
                if (this.Installation != null)
                {
                    return CommonAppCore.LabelDictionary[this.Installation.SerialStatus.EnumToLnString(), "SerializedItemStatus"].LabelText;
                }
                else
                    if (this.SerializedItem != null)
                    {
                        return CommonAppCore.LabelDictionary[this.SerializedItem.Status.EnumToLnString(), "SerializedItemStatus"].LabelText;
                    }
                    else
                    {
                        return null;
                    }
            }
            set
            { }
        }

        /// <summary>
        /// Same label lookup as the serial status, using the installation's status and the
        /// "InstallationStatus" key. Rows that hold no installation return null.
        /// </summary>
        public string InstallationStatusDisplayText
        {
            get
            {
                if (this.Installation != null)
                {
                    return CommonAppCore.LabelDictionary[this.Installation.Status.EnumToLnString(), "InstallationStatus"].LabelText;
                }
                else
                {
                    return null;
                }
            }
            set
            { }
        }

        /// <summary>
        /// The change notifications for IsExpandable and IsCollapsable are needed because both are
        /// computed from this value. VisibleInstallations is announced only for group rows, the
        /// only rows whose getter can return children.
        /// </summary>
        public bool IsExpanded
        {
            get { return GetValue<bool>("IsExpanded"); }
            set
            {
                SetValue("IsExpanded", value);
                RaisePropertyChanged("IsExpandable");
                RaisePropertyChanged("IsCollapsable");
                if (IsInstallationGroup)
                {
                    RaisePropertyChanged("VisibleInstallations");
                }
            }
        }

        /// <summary>
        /// For example, a collapsed group with two children is expandable, while a collapsed group
        /// with none is not.
        /// </summary>
        public bool IsExpandable
        {
            get { return this.HasChildren && !this.IsExpanded; }
            set { }
        }

        /// <summary>
        /// Does not check HasChildren, so an expanded row with no children still reports itself
        /// collapsible.
        /// </summary>
        public bool IsCollapsable
        {
            get { return this.IsExpanded; }
            set { }
        }

        /// <summary>
        /// Set only for installation rows whose model reports a lock.
        /// </summary>
        public bool ShowDirtyIndicator
        {
            get { return this.Installation != null && this.Installation.HasLock; }
            set { }
        }

        /// <summary>
        /// Set only for group rows whose model reports a lock on a child.
        /// </summary>
        public bool ShowDirtyChildIndicator
        {
            get { return this.InstallationGroup != null && this.InstallationGroup.HasChildLock; }
            set { }
        }

        /// <summary>
        /// Checks the "PhysicalBreakdown" feature flag first. When the flag is inactive the option
        /// is hidden regardless of the row; otherwise it is shown exactly when the row has a serial
        /// number.
        /// </summary>
        public bool IsPhysicalBreakdownOptionVisible
        {
            get
            {
                if (!FeatureActive.Instance.IsActive("PhysicalBreakdown"))
                {
                    return false;
                }
                else
                {
                    return this.HasSerial;
                }
            }
        }

        /// <summary>
        /// Installation takes precedence over SerializedItem. Group-only rows and empty rows report
        /// false.
        /// </summary>
        public bool HasItem
        {
            get
            {
                if (this.Installation != null)
                {
                    return !String.IsNullOrEmpty(this.Installation.Item);
                }
                else
                    if (this.SerializedItem != null)
                    {
                        return !String.IsNullOrEmpty(this.SerializedItem.ItemCode);
                    }
                    else
                    {
                        return false;
                    };
            }
        }

        /// <summary>
        /// Installation takes precedence over SerializedItem. Group-only rows report false, which
        /// also hides the physical breakdown option.
        /// </summary>
        public bool HasSerial
        {
            get
            {
                if (this.Installation != null)
                {
                    return !String.IsNullOrEmpty(this.Installation.SerialNumber);
                }
                else
                    if (this.SerializedItem != null)
                    {
                        return !String.IsNullOrEmpty(this.SerializedItem.SerialNumber);
                    }
                    else
                    {
                        return false;
                    };
            }
        }

        /// <summary>
        /// Only installation rows queue a delete. The completion callback receives the DeleteResult
        /// stored by BeginDelete. For any other row the callback, when given, runs immediately and
        /// synchronously with a new DeleteResult, so callers get a callback in both cases.
        /// </summary>
        public void DeleteInstallation(Action<DeleteResult> afterDeleteCallback = null)
        {
            if (this.Installation != null)
            {
                CommonAppCore.JobQueue.AddJob<DeleteResult>(
                    "DeleteInstallation",
                    (s) =>
                    {
                        return BeginDelete(s);
                    },
                    (r) =>
                    {
                        if (afterDeleteCallback != null)
                        {
                            afterDeleteCallback(r.Value);
                        }
                    },
                    new string[] { "InstallationGroup", "Installation" }
                );
            }
            else
            {
                if (afterDeleteCallback != null)
                {
                    afterDeleteCallback(new DeleteResult());
                }
            }
        }
        /// <summary>
        /// Job body run by the queue. It deletes the current Installation through
        /// InstallationModel.Delete on the shared data connection and stores the outcome in the job
        /// result, where the completion callback reads it as Value.
        /// </summary>
        private JobResult<DeleteResult> BeginDelete(JobResult<DeleteResult> jobResult)
        {
            var result = new DeleteResult();

            result = InstallationModel.Delete(CommonAppCore.DataConnection, this.Installation);
            jobResult.Value = result;
            return jobResult;
        }

        /// <summary>
        /// Mirrors DeleteInstallation, but the callback also receives this row so the caller can
        /// update the list entry. Rows without an installation get an immediate callback with a new
        /// WriteResult.
        /// </summary>
        public void RemoveInstallation(Action<WriteResult, InstallationListItemViewModel> afterWriteCallback = null)
        {
            if (this.Installation != null)
            {
                CommonAppCore.JobQueue.AddJob<WriteResult>(
                    "RemoveInstallation",
                    (s) =>
                    {
                        return BeginRemove(s);
                    },
                    (r) =>
                    {
                        if (afterWriteCallback != null)
                        {
                            afterWriteCallback(r.Value, this);
                        }
                    },
                    new string[] { "InstallationGroup", "Installation" }
                );
            }
            else
            {
                if (afterWriteCallback != null)
                {
                    afterWriteCallback(new WriteResult(), this);
                }
            }
        }
        /// <summary>
        /// Job body for RemoveInstallation. The status is set on the model before the write, so the
        /// in-memory installation shows Removed whatever WriteResult InstallationModel.Remove
        /// returns.
        /// </summary>
        private JobResult<WriteResult> BeginRemove(JobResult<WriteResult> jobResult)
        {
            WriteResult result = new WriteResult();

            Installation.Status = InstallationStatus.Removed;
            result = InstallationModel.Remove(CommonAppCore.DataConnection, this.Installation);
            jobResult.Value = result;
            return jobResult;
        }

        /// <summary>
        /// Thin wrapper over the group model's static lookup. BeginRefresh calls it with the
        /// current group code.
        /// </summary>
        public InstallationListInstallationGroupItemModel GetInstallationGrouptItemModel(string installationGroup)
        {
            return InstallationListInstallationGroupItemModel.GetInstallationGroupItem(installationGroup);
        }

        /// <summary>
        /// Thin wrapper over the installation model's static lookup, keyed by group code and line.
        /// BeginRefresh calls it.
        /// </summary>
        public InstallationListInstallationItemModel GetInstallationItemModel(string installationGroup, int line)
        {
            return InstallationListInstallationItemModel.GetInstallationItem(installationGroup, line);
        }
        
        /// <summary>
        /// Wraps each group returned for the owner as a row with Category InstallationGroup and the
        /// "InstallationGroups" label, keeping the source order. An empty source list gives an
        /// empty result.
        /// </summary>
        public static List<InstallationListItemViewModel> GetInstallationGroupItemViewModels(string ownerCode, bool isDepartment)
        {
            List<InstallationListItemViewModel> viewModelInstances = new List<InstallationListItemViewModel>();

            var list = InstallationListInstallationGroupItemModel.GetInstallationGroupItems(ownerCode, isDepartment);
            foreach (var item in list)
            {
                var viewModelInstance = new InstallationListItemViewModel(item);
                viewModelInstance.Category = CategoryType.InstallationGroup;
                viewModelInstance.CategoryDescription = CommonAppCore.LabelDictionary["InstallationGroups"].LabelText;
                viewModelInstances.Add(viewModelInstance);
            }

            return viewModelInstances;
        }

        /// <summary>
        /// All three filters are optional and are passed unchanged to GetInstallationItems. Each
        /// result becomes a row with Category Installation and the "Installations" label, in source
        /// order.
        /// </summary>
        public static List<InstallationListItemViewModel> GetInstallationItemViewModels(string ownerCode = null, bool isDepartment = false, string installationGroup = null)
        {
            List<InstallationListItemViewModel> viewModelInstances = new List<InstallationListItemViewModel>();

            var list = InstallationListInstallationItemModel.GetInstallationItems(ownerCode, isDepartment, installationGroup);
            foreach (var item in list)
            {
                var viewModelInstance = new InstallationListItemViewModel(item);
                viewModelInstance.Category = CategoryType.Installation;
                viewModelInstance.CategoryDescription = CommonAppCore.LabelDictionary["Installations"].LabelText;
                viewModelInstances.Add(viewModelInstance);
            }

            return viewModelInstances;
        }

        /// <summary>
        /// Wraps each serialized item returned for the owner as a row with Category SerializedItem.
        /// Its category label comes from the "TopSerializedItems" key, not from a key named after
        /// the category.
        /// </summary>
        public static List<InstallationListItemViewModel> GetSerializedItemViewModels(string ownerCode, bool isDepartment)
        {
            List<InstallationListItemViewModel> viewModelInstances = new List<InstallationListItemViewModel>();

            var list = InstallationListSerializedItemModel.GetSerializedItems(ownerCode, isDepartment);
            foreach (var item in list)
            {
                var viewModelInstance = new InstallationListItemViewModel(item);
                viewModelInstance.Category = CategoryType.SerializedItem;
                viewModelInstance.CategoryDescription = CommonAppCore.LabelDictionary["TopSerializedItems"].LabelText;
                viewModelInstances.Add(viewModelInstance);
            }

            return viewModelInstances;
        }
    }
}
