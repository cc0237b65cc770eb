/*
 * Where a carried item smokes: in a hand, worn in a gear slot, or lying on the ground. An item's
 * realSmokeCarried "when" list combines them.
 */
namespace RealSmoke;

[Flags]
public enum CarriedSmokeSituation
{
    None = 0,
    Held = 1,
    Worn = 2,
    Ground = 4
}
