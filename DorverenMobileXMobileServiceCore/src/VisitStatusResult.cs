/*
 * Reduces a combined set of activity state flags to one visit status by picking the highest-ranked
 * state present. The same value also tells whether the visit is partial or only assigned. Every
 * property is recomputed from ActivityStates on each read, so a change takes effect at once, and
 * the static GetVisitStatus wraps the value in a throwaway instance.
 */
using Dorveren.MobileX.MobileService.Core.Entities;

public class VisitStatusResult
{
    /// <summary>
    /// HasFlag with this combined value is true only when both the Rejected and Completed bits are
    /// set.
    /// </summary>
    private AssignedActivityStates _rejectedAndCompleted = AssignedActivityStates.Rejected | AssignedActivityStates.Completed;
    public VisitStatusResult()
    {
    }

    public VisitStatusResult(AssignedActivityStates activityStates)
    {
        ActivityStates = activityStates;
    }

    public VisitStatusResult(Visit visit)
    {
        ActivityStates = visit.ActivityStates;
    }

    public AssignedActivityStates ActivityStates { get; set; }

    public bool HasPartialStatus
    {
        get
        { return DoesHavePartialStatus(); }
    }

    public VisitStatus MaxStatusCode
    {
        get
        { return GetMaxStatusCode(); }
    }

    public bool HasOnlyAssignedStatus
    {
        get
        { return HasOnlyAssignedStates(); }
    }

    private bool HasOnlyAssignedStates()
    {
        return ActivityStates.HasFlag(AssignedActivityStates.Assigned) && AllActivitiesHaveSameStatus();
    }

    /// <summary>
    /// Partial means the top status is Accepted, Rejected or Completed and more than one bit is
    /// set, unless Rejected and Completed are both present: Accepted plus Assigned gives true,
    /// while Rejected plus Completed gives false.
    /// </summary>
    private bool DoesHavePartialStatus()
    {
        if (MaxStatusCode == VisitStatus.Accepted || MaxStatusCode == VisitStatus.Rejected || MaxStatusCode == VisitStatus.Completed)
        { 
        if (ActivityStates.HasFlag(_rejectedAndCompleted))
                { return false; }

            if (ActivitiesHaveDifferentStates())
            { return true; }
        }
        return false;
    }

    public static VisitStatus GetVisitStatus(AssignedActivityStates activityStates)
    {
        VisitStatusResult result = new VisitStatusResult(activityStates);

        return result.GetMaxStatusCode();
    }

    /// <summary>
    /// Checks flags from highest to lowest rank and returns the first match, so Started plus
    /// Assigned yields Started, and no matching flag yields Planned.
    /// </summary>
    private VisitStatus GetMaxStatusCode()
    {
        VisitStatus result;

        if (ActivityStates.HasFlag(AssignedActivityStates.Finalized))
        { result = VisitStatus.Finalized; }
        else if (ActivityStates.HasFlag(AssignedActivityStates.Costed) || ActivityStates.HasFlag(AssignedActivityStates.Completed))
        { result = VisitStatus.Completed; }
        else if (ActivityStates.HasFlag(AssignedActivityStates.Stopped))
        { result = VisitStatus.Stopped; }
        else if (ActivityStates.HasFlag(AssignedActivityStates.Started))
        { result = VisitStatus.Started; }
        else if (ActivityStates.HasFlag(AssignedActivityStates.Accepted))
        { result = VisitStatus.Accepted; }
        else if (ActivityStates.HasFlag(AssignedActivityStates.Rejected))
        { result = VisitStatus.Rejected; }
        else if (ActivityStates.HasFlag(AssignedActivityStates.Assigned))
        { result = VisitStatus.Assigned; }
        else
        { result = VisitStatus.Planned; }

        return result;
    }

    /// <summary>
    /// x &amp; (x - 1) clears the lowest set bit, so the result is non-zero only when two or more
    /// bits are set: 6 &amp; 5 = 4 gives true, 4 &amp; 3 = 0 gives false, and 0 gives false.
    /// </summary>
    private bool ActivitiesHaveDifferentStates()
    {
        //https://stackoverflow.com/questions/18812925/how-to-check-if-bits-are-set-smarter-way/18812953#18812953
        if ((((int)ActivityStates) & ((int)ActivityStates - 1)) != 0)
        { return true; }

        return false;
    }

    private bool AllActivitiesHaveSameStatus()
    { return !ActivitiesHaveDifferentStates(); }
}
