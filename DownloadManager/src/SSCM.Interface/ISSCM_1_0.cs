using System.Collections.Generic;

namespace SSCM.Interface
{
    /// <summary>
    /// Version 1.0 of the Download Manager interface. Every change is two-phase: a Start call checks
    /// it and returns a CommandId, and ActionDone(commandId, "ok") applies it or "cancel" drops it.
    /// </summary>
    public interface ISSCM_1_0
    {
        ISSCMResult1_0 ShowManager();
        ISSCMResult1_0 StartSuppress();
        ISSCMResult1_0 ActionDone(string commandId, string action);
        ISSCMResult1_0 StartAddSystem(string downloadPagePath, string name);
        ISSCMResult1_0 StartRemoveSystem(string name);
        ISSCMResult1_0 StartAddElement(string referencedFile, string description, string product, string group, string version, string language,
            Dictionary<string, string> titles, Dictionary<string, string> tooltips, Dictionary<string, string> subtitles, bool showWithAllLanguages);
    }
}
