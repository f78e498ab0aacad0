/*
 * The kinds of object an avatar carries; SceneJson writes the member name as the object's type.
 */
namespace ALVERIX.VketCloudSDK.Builder.Model
{
    public enum ObjectType
    {
        heo,
        hep,
    }
}
