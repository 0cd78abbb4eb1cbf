// Stand-in for the HarmonyX-only calls the mod makes (CodeMatcher.MatchForward/MatchBack,
// Harmony.UnpatchSelf), mapped onto the Lib.Harmony 2.4.3 methods that do the same job.
namespace HarmonyLib
{
    public static class HarmonyXCompatExtensions
    {
        /// <summary>Searches forward; the matcher stops on the first (useEnd false) or last (useEnd true) matched instruction.</summary>
        public static CodeMatcher MatchForward(this CodeMatcher matcher, bool useEnd, params CodeMatch[] matches)
        {
            return useEnd ? matcher.MatchEndForward(matches) : matcher.MatchStartForward(matches);
        }

        /// <summary>Searches backwards; the matcher stops on the first (useEnd false) or last (useEnd true) matched instruction.</summary>
        public static CodeMatcher MatchBack(this CodeMatcher matcher, bool useEnd, params CodeMatch[] matches)
        {
            return useEnd ? matcher.MatchEndBackwards(matches) : matcher.MatchStartBackwards(matches);
        }

        /// <summary>Removes only the patches registered under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
