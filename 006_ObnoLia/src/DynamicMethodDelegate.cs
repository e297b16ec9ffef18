namespace ObnoLia
{
    /// <summary>
    /// A delegate for dynamically accessing a method.
    /// </summary>
    /// <param name="target">The target object.</param>
    /// <param name="parameters">The method's parameters.</param>
    /// <returns>The return value of the method.</returns>
    public delegate object DynamicMethodDelegate(object target, object[] parameters);
}
