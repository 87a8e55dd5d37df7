/*
 * A list row that serves as a group: it holds the top item record for a visit activity, a header
 * flag, and the assignment rows that enumerating it yields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class VisitActivityListItemViewModel : ListItemViewModel, IGroupHeaderInfo, IEnumerable
    {
        public VisitActivityListItemModel TopItem { get; set; }

        public bool HideHeader { get; set; }

        public bool HasVisibleHeader
        {
            get { return !HideHeader; }
        }

        public List<VisitAssignmentItemViewModel> Assignments { get; set; }

        public IEnumerator GetEnumerator()
        {
            // A null Assignments list yields an empty enumerator instead of throwing, so the group
            // simply has no rows.
            return Assignments != null ? Assignments.GetEnumerator() : new Object[0].GetEnumerator();
        }

        public string TopItemDisplayText
        {
            // Both display texts are empty when TopItem is null; otherwise they compose an
            // identifier from the type name, code and description. Their setters ignore values.
            get { return TopItem != null ? Model.ComposeReadableIdentifier(typeof(Item).Name, TopItem.TopItem, TopItem.TopItemDescription) : ""; }
            set { }
        }

        public string TopInstallationGroupDisplayText
        {
            get { return TopItem != null ? Model.ComposeReadableIdentifier(typeof(InstallationGroup).Name, TopItem.InstallationGroup, TopItem.InstallationGroupDescription) : ""; }
            set { }
        }
    }
}
