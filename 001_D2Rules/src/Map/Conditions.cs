/*
 * Map event conditions, each an immutable record that fixes its own category number and name key
 * on the EventCondition base while carrying its own parameters. Each Copy override calls the
 * record's synthesized copy constructor and returns the concrete type, so a copy shares reference
 * members such as the Values list.
 */
using System.Collections.Generic;

namespace D2.Rules.Map;

public sealed record LeaderToCityCondition(string StackId, string CityId) : EventCondition(Category: 15, Name: "L_LEADER_TO_CITY")
{
	/// <inheritdoc />
	public override LeaderToCityCondition Copy() => new LeaderToCityCondition(this);
}

public sealed record ItemToZoneCondition(string ItemType, string LocationId) : EventCondition(Category: 16, Name: "L_ITEM_TO_LOCATION")
{
	/// <inheritdoc />
	public override ItemToZoneCondition Copy() => new ItemToZoneCondition(this);
}

public sealed record StackExistsCondition(string StackId, int Mode) : EventCondition(Category: 17, Name: "L_STACK_EXISTS")
{
	/// <inheritdoc />
	public override StackExistsCondition Copy() => new StackExistsCondition(this);
}

public sealed record VariableInRangeCondition(IReadOnlyList<int> Values) : EventCondition(Category: 18, Name: "L_VAR_IN_RANGE")
{
	/// <inheritdoc />
	public override VariableInRangeCondition Copy() => new VariableInRangeCondition(this);
}

/// <summary>
/// Unlike the other conditions, this one takes its category and name from the caller, so any
/// condition kind without a dedicated record can still be represented.
/// </summary>
public sealed record UnsupportedCondition(int Category, string Name) : EventCondition(Category, Name)
{
	/// <inheritdoc />
	public override UnsupportedCondition Copy() => new UnsupportedCondition(this);
}
