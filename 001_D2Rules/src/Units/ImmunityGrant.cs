namespace D2.Rules.Units;

//один пункт IMMUNES из HERODUNITS.DB: юниту дана иммунность
// к категории урона по номеру из Gtmartyp.dbf
public readonly record struct ImmunityGrant(int Category, ImmunityLevel Level);
