/*
 * Turns an item's placement data into a 4×4 column-major matrix and uses it to find where, as an
 * offset from the carrier, a carried item's smoke leaves and how fast it starts. LoadBodyMatrix
 * (or LoadEntityModelMatrix) builds the carrier's body, and LoadHeldItemMatrix or
 * LoadWornItemMatrix multiplies the attachment or element pose onto it. LoadGroundItemMatrix
 * stands alone for a dropped stack. TryTransformModelPoint then carries the item's EmitFrom
 * through the result, and ReleaseVelocity gives the column's starting velocity from the carrier's
 * motion.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RealSmoke
{
    /// <summary>
    ///     Where an item's particles leave it, worked out from the same placement data
    ///     the engine uses.
    /// </summary>
    public static class CarriedSmokePlacement
    {
        /// <summary>
        ///     The engine's model units: a full block is 16 units wide.
        /// </summary>
        public const float ModelUnitsPerBlock = 16f;

        /// <summary>
        ///     The fixed scale of a dropped stack.
        /// </summary>
        public const float GroundItemScale = 0.2f;

        /// <summary>
        ///     The rate the engine integrates an item's velocity at.
        /// </summary>
        public const double EngineMotionTicksPerSecond = 60d;

        /// <summary>
        ///     From a shape's own model space to the entity body's.
        /// </summary>
        const float ShapeFacingOffsetDegrees = 90f;

        /// <summary>
        ///     Half a block on X and Z, centring the model on the carrier.
        /// </summary>
        const float BodyCenterOffset = 0.5f;

        /// <summary>
        ///     The rise a released column starts with, in blocks per second.
        /// </summary>
        public const double ReleaseRiseSpeed = 0.35;

        /// <summary>
        ///     How much of the carrier's own motion a released column keeps.
        /// </summary>
        const double CarrierVelocityShare = 0.5;

        /// <summary>
        ///     How far above the model a released column starts, in blocks.
        /// </summary>
        public const double ReleaseHeightAboveModel = 0.125;

        /// <summary>
        ///     The body's matrix: its yaw and the shape's Y rotation, scaled, with no
        ///     pitch, roll or pivot.
        /// </summary>
        public static void LoadBodyMatrix(
                    float[] output,
                    float bodyYaw,
                    float shapeRotateYDegrees,
                    float size)
        {
            // A pivot height of 0 makes the two pivot translations cancel.
            LoadEntityModelMatrix(output, bodyYaw, 0f, 0f, 0f, shapeRotateYDegrees, 0f, size, 0f);
        }

        /// <summary>
        ///     The entity model's matrix: every rotation about the pivot height, then the
        ///     scale, then the model centred on the carrier. Yaw, pitch and roll are in
        ///     radians, the shape's rotations in degrees.
        /// </summary>
        public static void LoadEntityModelMatrix(
                    float[] output,
                    float yaw,
                    float pitch,
                    float roll,
                    float shapeRotateXDegrees,
                    float shapeRotateYDegrees,
                    float shapeRotateZDegrees,
                    float size,
                    float pivotHeight)
        {
            // Each Mat4f call multiplies onto the right, so a point meets these steps last to
            // first. It is centred by half a block on X and Z, scaled, then rotated about Z, Y and
            // X around the pivot height.
            Mat4f.Identity(output);
            Mat4f.Translate(output, output, 0f, pivotHeight, 0f);
            Mat4f.RotateX(output, output, pitch + shapeRotateXDegrees * GameMath.DEG2RAD);
            // The shape's facing offset is added here, so yaw 0 with shapeRotateY 0 still turns
            // the model 90 degrees.
            Mat4f.RotateY(output, output, yaw + (ShapeFacingOffsetDegrees + shapeRotateYDegrees) * GameMath.DEG2RAD);
            Mat4f.RotateZ(output, output, roll + shapeRotateZDegrees * GameMath.DEG2RAD);
            Mat4f.Translate(output, output, 0f, -pivotHeight, 0f);
            Mat4f.Scale(output, output, size, size, size);
            Mat4f.Translate(output, output, -BodyCenterOffset, 0f, -BodyCenterOffset);
        }

        /// <summary>
        ///     The held item's matrix: the body, the attachment pose, then the item's own
        ///     transform about its origin.
        /// </summary>
        public static void LoadHeldItemMatrix(
                    float[] output,
                    float[] bodyMatrix,
                    float[] attachmentPoseMatrix,
                    AttachmentPoint attachPoint,
                    ModelTransform transform)
        {
            // Translation and rotation fall back to zero when unset; origin and scale are used as
            // given.
            FastVec3f origin = transform.Origin;
            FastVec3f translation = SetOrZero(transform.Translation);
            FastVec3f rotation = SetOrZero(transform.Rotation);
            FastVec3f scale = transform.ScaleXYZ;

            Mat4f.Mul(output, bodyMatrix, attachmentPoseMatrix);
            // The two origin translations bracket the scale, offset and rotation so that these act
            // about the transform's origin. The scale also multiplies the offset that follows it.
            Mat4f.Translate(output, output, origin.X, origin.Y, origin.Z);
            Mat4f.Scale(output, output, scale.X, scale.Y, scale.Z);
            // Attachment positions are in model units and are divided by 16 before the transform's
            // own translation is added; for example, PosY 12 becomes 0.75 blocks.
            Mat4f.Translate(
                        output,
                        output,
                        (float)(attachPoint.PosX / ModelUnitsPerBlock) + translation.X,
                        (float)(attachPoint.PosY / ModelUnitsPerBlock) + translation.Y,
                        (float)(attachPoint.PosZ / ModelUnitsPerBlock) + translation.Z);
            // Attachment and item rotations are summed in degrees before conversion to radians.
            Mat4f.RotateByXYZ(output,
                              (float)(attachPoint.RotationX + rotation.X) * GameMath.DEG2RAD,
                              (float)(attachPoint.RotationY + rotation.Y) * GameMath.DEG2RAD,
                              (float)(attachPoint.RotationZ + rotation.Z) * GameMath.DEG2RAD);
            Mat4f.Translate(output, output, -origin.X, -origin.Y, -origin.Z);
        }

        /// <summary>
        ///     The worn item's matrix: the body times the element's pose.
        /// </summary>
        public static void LoadWornItemMatrix(
                    float[] output,
                    float[] bodyMatrix,
                    float[] elementPoseMatrix)
        {
            // Argument order matters: the element pose reaches points first, then the body.
            Mat4f.Mul(output, bodyMatrix, elementPoseMatrix);
        }

        /// <summary>
        ///     A dropped stack's matrix from its ground transform, at the ground item scale.
        /// </summary>
        public static void LoadGroundItemMatrix(float[] output, ModelTransform transform)
        {
            FastVec3f origin = transform.Origin;
            FastVec3f translation = SetOrZero(transform.Translation);
            FastVec3f rotation = SetOrZero(transform.Rotation);
            FastVec3f scale = transform.ScaleXYZ;

            Mat4f.Identity(output);
            // The translation sits outside the scale, so it is not shrunk. The item's own scale is
            // multiplied by 0.2, so scale 2 gives 0.4.
            Mat4f.Translate(output, output, translation.X, translation.Y, translation.Z);
            Mat4f.Scale(output, output, GroundItemScale * scale.X, GroundItemScale * scale.Y, GroundItemScale * scale.Z);
            // The rotation calls run Y, Z, X, so a point is turned about X first, then Z, then Y.
            Mat4f.RotateY(output, output, rotation.Y * GameMath.DEG2RAD);
            Mat4f.RotateZ(output, output, rotation.Z * GameMath.DEG2RAD);
            Mat4f.RotateX(output, output, rotation.X * GameMath.DEG2RAD);
            Mat4f.Translate(output, output, -origin.X, -origin.Y, -origin.Z);
        }

        /// <summary>
        ///     Carries a point from model space through the final matrix, in blocks.
        /// </summary>
        public static bool TryTransformModelPoint(float[] matrix, Vec3f modelPoint, out double offsetX, out double offsetY, out double offsetZ)
        {
            // EmitFrom is in model units; dividing by 16 turns the default centre (8, 8, 8) into
            // (0.5, 0.5, 0.5) blocks.
            float x = modelPoint.X / ModelUnitsPerBlock;
            float y = modelPoint.Y / ModelUnitsPerBlock;
            float z = modelPoint.Z / ModelUnitsPerBlock;

            // Column-major layout: indices 12 to 14 hold the translation.
            offsetX = matrix[0] * x + matrix[4] * y + matrix[8] * z + matrix[12];
            offsetY = matrix[1] * x + matrix[5] * y + matrix[9] * z + matrix[13];
            offsetZ = matrix[2] * x + matrix[6] * y + matrix[10] * z + matrix[14];
            // False when any coordinate is NaN or infinite, for example when the matrix was built
            // from bad transform values.
            return double.IsFinite(offsetX) && double.IsFinite(offsetY) && double.IsFinite(offsetZ);
        }

        /// <summary>
        ///     The carrier's body yaw: a player's reported body yaw when it is set,
        ///     otherwise the look yaw.
        /// </summary>
        public static float CarrierBodyYaw(bool isPlayer, float reportedBodyYaw, float lookYaw)
        {
            // A player's body yaw of exactly 0 is treated as unset. Non-players always use their
            // look yaw.
            return !isPlayer || reportedBodyYaw == 0f ? lookYaw : reportedBodyYaw;
        }

        /// <summary>
        /// Motion is per engine tick, so it is multiplied by 60 to give blocks per second and
        /// halved, and the rise is added on Y; motionX 0.1 gives 3 blocks per second. Any
        /// non-finite component drops the carrier's motion and leaves only the rise.
        /// </summary>
        public static FastVec3d ReleaseVelocity(
                    double carrierMotionX,
                    double carrierMotionY,
                    double carrierMotionZ)
        {
            if (!double.IsFinite(carrierMotionX) ||
                !double.IsFinite(carrierMotionY) ||
                !double.IsFinite(carrierMotionZ))
            {
                return new FastVec3d(0d, ReleaseRiseSpeed, 0d);
            }

            return new FastVec3d(
                        carrierMotionX * CarrierVelocityShare * EngineMotionTicksPerSecond,
                        carrierMotionY * CarrierVelocityShare * EngineMotionTicksPerSecond
                        + ReleaseRiseSpeed,
                        carrierMotionZ * CarrierVelocityShare * EngineMotionTicksPerSecond);
        }

        /// <summary>
        /// A translation or rotation equal to ModelTransformNoDefaults.defaultTf counts as unset
        /// and becomes zero.
        /// </summary>
        static FastVec3f SetOrZero(FastVec3f value) =>
                    value.Equals(ModelTransformNoDefaults.defaultTf) ? default : value;
    }
}
