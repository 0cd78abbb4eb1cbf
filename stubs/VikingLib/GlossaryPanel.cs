// Stand-in for VikingLib's character stats panel (VikingLib.UI.CharacterStatsGlossaryPanel): only the
// hook other mods use to add sections, plus a host API that builds the panel's custom text.
using System;
using System.Text;

namespace VikingLib.UI
{
    public static class CharacterStatsGlossaryPanel
    {
        /// <summary>Subscribers append their sections for the player to the builder.</summary>
        public static event Action<Player, StringBuilder> OnFormatCustomSections;

        /// <summary>Host API: raises OnFormatCustomSections for the player and returns the text written.</summary>
        public static string BuildText(Player player)
        {
            var sb = new StringBuilder();
            OnFormatCustomSections?.Invoke(player, sb);
            return sb.ToString();
        }
    }
}
