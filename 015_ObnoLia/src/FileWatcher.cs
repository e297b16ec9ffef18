using System;
using System.Collections.Generic;
using System.IO;

namespace ObnoLia
{
   /// <summary>
   /// Watches one script file and lists the cache keys of the loaders compiled from it.
   /// </summary>
   public class FileWatcher
   {
      public FileSystemWatcher Watcher;
      public List<String> Keys;
   }
}
