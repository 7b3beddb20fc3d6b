/*
 * Plain data classes nesting a blacklist: printer names, and add-in registry entries split into a
 * current-user and a local-machine list; nothing here has logic.
 */
using System.Collections.Generic;

namespace AddInCoreAPI.Model
{
    public class BlackList
    {
        public BlackListResults results { get; set; }
    }

    public class BlackListResults
    {
        public List<string> blacklist_printer { get; set; }
        public BlackListAddInRegistry blacklist_addin_registry { get; set; }
    }

    public class BlackListAddInRegistry
    {
        public List<string> HKEY_CURRENT_USER { get; set; }
        public List<string> HKEY_LOCAL_MACHINE { get; set; }
    }
}
