/*
 * Three camera modes, Orbit, Follow and Cab; the enum's default value is Orbit.
 */
namespace TrainArchitect
{
    public enum CameraMode
    {
        Orbit,
        Follow,
        Cab
    }
}
