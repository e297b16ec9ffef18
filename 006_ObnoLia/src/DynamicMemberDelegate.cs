namespace ObnoLia
{
    /// <summary>
    /// A delegate for dynamically accessing a member.
    /// </summary>
    /// <param name="target">The target object.</param>
    /// <returns>The value of the member.</returns>
    public delegate object DynamicMemberDelegate(object target);
}
