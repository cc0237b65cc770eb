/*
 * The side vents of the block smoke emitter. Starting from a random one of the four horizontal
 * neighbours, each is offered the releasable smoke in turn until one takes some; whatever is left
 * goes back to the store in ReleaseSmoke.
 */
using Vintagestory.API.MathTools;

namespace RealSmoke
{
    public partial class BlockEntityBehaviorRealSmokeEmitter
    {
        void TryVentSideways(int smokeTemp, ref int releasable)
        {
            int start = _sapi.World.Rand.Next(directions.Length);
            for (int i = 0; i < directions.Length; i++)
            {
                // As with the front vent, no emit point is passed.
                BlockPos target = _ventTarget.Set(Pos).Add(directions[(start + i) % directions.Length]);
                bool vented = _multiVent
                    ? SmokeUtils.TryMultiVentSmoke(_ba, _smokeController, _sapi.World.Rand, Pos, SourceSolidTop, null,
                                                   target, smokeTemp, MultiVentShare(releasable), _content, ref releasable)
                    : SmokeUtils.TryVentSmoke(_ba, _smokeController, _sapi.World.Rand, Pos, SourceSolidTop, null,
                                              target, smokeTemp, _content, ref releasable);
                if (vented) return;
            }
        }
    }
}
