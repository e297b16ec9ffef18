using System;
using System.Data;

namespace ObnoLia
{
    /// <summary>
    /// Represents an SQL command for a remote server.
    /// </summary>
    [Serializable]
    public struct RemoteCommand
    {
        public long Id;
        public string Text;
        /// <summary>
        /// Copying this struct shares these arrays, so element edits through one copy affect all
        /// copies.
        /// </summary>
        public string[] Names;
        public ParameterDirection[] Directions;
        public System.Data.DbType[] Types;
        public object[] Values;
    }
}
