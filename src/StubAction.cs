namespace UnityEditor
{
    /// <summary>
    /// What may happen to a method's body: kept (None), stubbed when the method is not used, or
    /// always stubbed.
    /// </summary>
    public enum StubAction
    {
        None,
        IfNotUsed,
        Force
    }
}
