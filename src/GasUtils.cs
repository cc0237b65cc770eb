/*
 * Helpers for gas movement: whether the face a neighbouring block shares with a source is open,
 * which way a block faces from its variants, and quadratic drag on a velocity.
 */
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RealSmoke;

public static class GasUtils {
	private const double MINIMUM_DRAGGABLE_SPEED = 0.00001;

	public static bool IsAdjacentSidePorous(IBlockAccessor ba, BlockPos fromBlockPos, BlockPos adjacentBlockPos) {
		// The face of the adjacent block that points back to the source; from x=5 to x=4 this is
		// EAST, the east face of block 4.
		var facing = FacingTowardSource(fromBlockPos, adjacentBlockPos);
		return !ba.GetBlock(adjacentBlockPos).SideIsSolid(adjacentBlockPos, facing.Index);
	}

	/// <summary>
	/// X is compared before Z and Z before Y, so the first differing axis decides; equal positions
	/// give DOWN.
	/// </summary>
	public static BlockFacing FacingTowardSource(BlockPos fromBlockPos, BlockPos adjacentBlockPos) {
		if (fromBlockPos.X > adjacentBlockPos.X) {
			return BlockFacing.EAST;
		}

		if (fromBlockPos.X < adjacentBlockPos.X) {
			return BlockFacing.WEST;
		}

		if (fromBlockPos.Z > adjacentBlockPos.Z) {
			return BlockFacing.SOUTH;
		}

		if (fromBlockPos.Z < adjacentBlockPos.Z) {
			return BlockFacing.NORTH;
		}

		if (fromBlockPos.Y > adjacentBlockPos.Y) {
			return BlockFacing.UP;
		}

		return BlockFacing.DOWN;
	}

	public static BlockFacing HorizontalFacing(Block block) {
		return FacingFromVariants(block.Variant["side"], block.Variant["orientation"]);
	}

	public static BlockFacing FacingFromVariants(string side, string orientation) {
		// The side variant wins; otherwise the first letter of orientation is used, and the result
		// is null when neither gives a facing.
		return BlockFacing.FromCode(side) ?? (orientation == null ? null : BlockFacing.FromFirstLetter(orientation));
	}

	// Quadratic drag, clamped so the motion never reverses.
	public static void ApplyDrag(ref double motionX, ref double motionY, ref double motionZ, double dragCoefficient, double deltaTime) {
		double speed = Math.Sqrt(motionX * motionX + motionY * motionY + motionZ * motionZ);
		// Very slow motion is left alone, which also avoids dividing by a near-zero speed.
		if (speed < MINIMUM_DRAGGABLE_SPEED) {
			return;
		}
		// Example: coefficient 0.5, speed 2, dt 0.1 gives displacement 0.2 and scale 0.9, so the
		// new speed is 1.8.
		double dragDisplacement = Math.Min(dragCoefficient * speed * speed * deltaTime, speed);
		double scale = (speed - dragDisplacement) / speed;
		motionX *= scale;
		motionY *= scale;
		motionZ *= scale;
	}
}
