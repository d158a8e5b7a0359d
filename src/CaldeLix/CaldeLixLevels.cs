using CylaRex.Models;
using CylaRex.Services;
using Microsoft.Maui.Storage;
using System;
using System.Threading.Tasks;

namespace CylaRex.CaldeLix
{
    /// <summary>
    /// Maps between lab levels, skill levels and the saved chooser value. The extension mappings
    /// send any unmatched value to the Engineer level.
    /// </summary>
    public static class CaldeLixLevels
    {
        /// <summary>
        /// This is the Preferences key for the saved choice. Renaming it makes every existing saved
        /// choice read back as null.
        /// </summary>
        private const string ChoiceKey = "caldelix_level";

        /// <summary>
        /// Any value other than Explorer or Trainer gives "ENGINEER", including an out-of-range
        /// cast.
        /// </summary>
        public static string Code(this CaldeLixLevel l) =>
            l switch
            {
                CaldeLixLevel.Explorer => "EXPLORER",
                CaldeLixLevel.Trainer => "TRAINER",
                _ => "ENGINEER"
            };

        /// <summary>Friendly Arabic name.</summary>
        public static string NameAr(this CaldeLixLevel l) =>
            l switch
            {
                CaldeLixLevel.Explorer => "علّم الروبوت",
                CaldeLixLevel.Trainer => "ميزان القرار",
                _ => "مختبر التدريب"
            };

        /// <summary>Suggested lab level for a student's skill level.</summary>
        public static CaldeLixLevel FromSkill(SkillLevel s) =>
            s switch
            {
                SkillLevel.Beginner => CaldeLixLevel.Explorer,
                SkillLevel.Intermediate => CaldeLixLevel.Trainer,
                _ => CaldeLixLevel.Engineer
            };

        /// <summary>
        /// Lab level for the student's class, or null if they are not in a
        /// class. Refreshes the student's classroom level and maps it the
        /// same way as a skill level.
        /// </summary>
        public static async Task<CaldeLixLevel?> FromClassAsync()
        {
            await ClassroomService.Instance.RefreshMyLevelAsync();
            // If MyLevel is still null after the refresh, the student has no class and the result
            // is null. Otherwise the level goes through FromSkill.
            return ClassroomService.Instance.MyLevel is { } l ? FromSkill(l) : null;
        }

        /// <summary>Whatever the student last picked in the chooser, if anything.</summary>
        public static CaldeLixLevel? SavedChoice =>
            Enum.TryParse(Preferences.Get(ChoiceKey, ""), out CaldeLixLevel l) ? l : (CaldeLixLevel?)null;

        /// <summary>
        /// Stores the member name, which SavedChoice parses back. Renaming an enum member makes
        /// older saved values read as null.
        /// </summary>
        public static void SaveChoice(CaldeLixLevel l) => Preferences.Set(ChoiceKey, l.ToString());
    }
}
