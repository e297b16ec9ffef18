namespace ObnoLia
{
    using System.Data;

    /// <summary>
    /// A parameter of a named command as the metabase defines it. Name is the provider's parameter
    /// name, ParameterName the name the client sees. System is true when Value names a system
    /// value, false when Value is a constant, and null for a value the client may pass.
    /// </summary>
    internal class CachedParameter : DbParameter
    {
        public string ParameterName;
        public bool? System;
        public bool Access;
        public bool Audit;
        public bool ErrorAudit;

        public CachedParameter(string name, DbType type, ParameterDirection direction, object value, int size, byte scale, byte precision, string parameterName, bool? system, bool access, bool audit, bool errorAudit)
            : base(name, type, direction, value, size, scale, precision)
        {
            ParameterName = parameterName;
            System = system;
            Access = access;
            Audit = audit;
            ErrorAudit = errorAudit;
        }
    }
}
