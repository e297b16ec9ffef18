namespace ObnoLia
{
    /// <summary>
    /// Specifies the format, i.e. the type of serialization,
    /// used by a data storage service.
    /// </summary>
    public enum FormatModeOptions
    {
        /// <summary>
        /// The serializer is automatically inferred.
        /// </summary>
        Auto,
        /// <summary>
        /// The serializer is System.Xml.Serialization.XmlSerializer.
        /// </summary>
        XmlSerializer,
        /// <summary>
        /// The serializer is System.Runtime.Serialization.DataContractSerializer.
        /// </summary>
        DataContractSerializer
    }
}
