namespace D2.Rules.Map;

/// <summary>
/// Visit Site Condition - Triggered in location event
/// </summary>
/// <param name="SiteId">ID of the site that needs to be visited</param>
public sealed record class VisitSiteCondition(
    string SiteId
  ) : EventCondition(12, "L_VISIT_SITE");
