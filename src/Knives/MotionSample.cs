/*
 * Holds two pose values: ForearmRoll is 180 times PoseB and Weight is their sum, so 0.5 and 0.25
 * give 90 and 0.75.
 */
namespace MastabaInspect.Knives;

internal readonly struct MotionSample
{
    public readonly float PoseB;
    public readonly float UprightA;
    public float ForearmRoll => 180f * PoseB;
    public float Weight => PoseB + UprightA;

    public MotionSample(float poseB, float uprightA)
    {
        PoseB = poseB;
        UprightA = uprightA;
    }
}
