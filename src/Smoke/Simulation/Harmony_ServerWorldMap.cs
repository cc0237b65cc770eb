using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.MathTools;
using Vintagestory.Server;

namespace RealSmoke.Smoke.Simulation
{
    // ServerWorldMap is server-only and server-thread-only, so the dirty
    // stream below is main-thread-only by construction.
    [HarmonyPatch]
    public static class Harmony_ServerWorldMap
    {
        private const string TargetMethodName = "MarkBlockEntityDirty";

        // Fires after the original method has run.
        public static event Action<int, int, int>? BlockEntityMarkedDirty;

        public static bool IsTargetPresent => TargetMethod() is not null;
        /// <summary>
        /// Harmony skips the patch when the target method is absent, rather than failing to patch.
        /// </summary>
        public static bool Prepare() => IsTargetPresent;

        public static MethodBase? TargetMethod()
        {
            return AccessTools.Method(
                typeof(ServerWorldMap),
                TargetMethodName,
                new[] { typeof(BlockPos) });
        }

        public static void Postfix(BlockPos pos)
        {
            // The handler receives plain coordinates rather than the BlockPos, so it holds no
            // reference to the engine's position object.
            BlockEntityMarkedDirty?.Invoke(pos.X, pos.Y, pos.Z);
        }
    }
}
