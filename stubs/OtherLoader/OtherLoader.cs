// Stand-in for OtherLoader, the mod loader that loads the plug-in's asset bundle: it keeps each
// request in its queue and loads nothing. Written from the calls in src/, not OtherLoader's code.
using System.Collections.Generic;

namespace OtherLoader
{
    public sealed class DirectLoad
    {
        public string Folder, Guid, Dependencies, LoadFirst, LoadAny, LoadLast;
    }

    public static class OtherLoader
    {
        public static readonly List<DirectLoad> Queue = new List<DirectLoad>();

        /// <summary>Asks for the bundles named in the lists (comma-separated) to be loaded from a folder.</summary>
        public static void RegisterDirectLoad(string folder, string guid, string dependencies, string loadFirst, string loadAny, string loadLast) =>
            Queue.Add(new DirectLoad { Folder = folder, Guid = guid, Dependencies = dependencies, LoadFirst = loadFirst, LoadAny = loadAny, LoadLast = loadLast });
    }
}
