/*
 * Serializable records that name a class and its commands, where each command is a method name
 * plus a table of its parameters.
 */
using System;
using System.Data;
using System.Security.Policy;
using ObnoLia;

namespace Explorer
{
    [Serializable]
    public class AssemblyClass
    {
        public String Class;
        public AssemblyCommand[] Commands;
    }

    [Serializable]
    public class AssemblyCommand
    {
        public String Method;
        public DataTable Parameters;
    }
}
