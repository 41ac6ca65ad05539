/*
 * The one value, All, that the four EnableFeature options can name.
 */
namespace AlreTro
{
    public enum Feature
    {
        All
    }
}
