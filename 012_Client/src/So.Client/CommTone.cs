using So.Contracts;

namespace So.Client;

/// The comm tone's cue, once per encounter instance that waits on a
/// response, and only while something is worn to hear it.
internal static class CommTone
{
    public static bool Due(EncounterView view, string worn, ref long heard)
    {
        if (string.IsNullOrEmpty(worn) || view is null || view.Closed
            || view.Hook != EncounterHookCode.Hail || view.Instance == heard) return false;
        // Recording the instance keeps this false for the same encounter until a new instance
        // arrives.
        heard = view.Instance;
        return true;
    }
}
