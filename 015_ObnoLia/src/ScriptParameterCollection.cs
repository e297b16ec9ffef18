namespace ObnoLia
{
   /// <summary>
   /// The parameters of a script command, in the order they are passed to the called method.
   /// </summary>
   public class ScriptParameterCollection : ObjectLoaderParameterCollection<ScriptParameter>
   {
   }
}
