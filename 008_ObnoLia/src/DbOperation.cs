namespace ObnoLia {
    /// <summary>
    /// An operation against an ADO.NET 2.0 interface.
    /// </summary>
	public enum DbOperation {
        /// <summary>
        /// Members have no explicit values, so reordering or inserting one changes the numbers
        /// already sent between client and service.
        /// </summary>
        Open,

        ExecuteScalar,
        ExecuteNonQuery,
        ExecuteQuery,

        ExecuteReader,
        ExecuteReaderWithFillSchema,
        ExecuteXmlReader,
        None
    }
}
