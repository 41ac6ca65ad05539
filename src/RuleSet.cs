/*
 * Names two rule sets; every one except Aggressive uses the default descriptor directory.
 */
namespace AlreTro
{
    public enum RuleSet
    {
        Default,
        Aggressive
    }

    public static class RuleSetExtensions
    {
        public static bool UseDefaultDescriptorDirectory(this RuleSet rules)
        {
            return rules != RuleSet.Aggressive;
        }
    }
}
