/*
 * Declares the mod's global options shown in the MCM settings menu. They are an account key and an
 * API address, plus toggles for automatic perks, focus points, attribute points, career choices
 * and policy votes. AttributeGlobalSettings supplies the shared instance, and the overrides below
 * identify it to MCM and choose its storage format.
 */
using MCM.Abstractions.Attributes;
using MCM.Abstractions.Attributes.v2;
using MCM.Abstractions.Base.Global;

namespace BLCharacterImport
{
    public sealed class BLImportSettings : AttributeGlobalSettings<BLImportSettings>
    {
        /// <summary>
        /// Id and FolderName identify these settings to MCM; DisplayName is the title shown in the
        /// menu.
        /// </summary>
        public override string Id => "BLCharacterImport";

        public override string DisplayName => "GalriDor";

        public override string FolderName => "BLCharacterImport";

        public override string FormatType => "json2";

        /// <summary>
        /// Order sets the menu position: key at 0, address at 1, then the toggles from 2 to 6, with
        /// policy votes at 5 and career choices at 6.
        /// </summary>
        [SettingPropertyBool("Automatic perks", Order = 2, RequireRestart = false,
            HintText = "Picks perks from the development plan of the character's build, as soon as the skill level allows it.")]
        public bool AutoPerks { get; set; }

        [SettingPropertyBool("Automatic focus points", Order = 3, RequireRestart = false,
            HintText = "Spends focus points from the plan: skills with the highest planned level first, then the largest missing focus.")]
        public bool AutoFocus { get; set; }

        [SettingPropertyBool("Automatic attribute points", Order = 4, RequireRestart = false,
            HintText = "Spends attribute points from the plan: the attribute with the largest missing value first.")]
        public bool AutoAttributes { get; set; }

        [SettingPropertyBool("Automatic career choices", Order = 6, RequireRestart = false,
            HintText = "TAOM only. Takes the career choices from the build's plan, in order, as your level allows. Only for your own character. Off by default.")]
        public bool AutoCareer { get; set; } = false;

        [SettingPropertyText("Mod key", Order = 0, RequireRestart = false,
            HintText = "Paste the key from galridor: Account -> Connect mod to game -> Create key.")]
        public string ModKey { get; set; } = "";

        [SettingPropertyText("API address", Order = 1, RequireRestart = false, HintText = "Default: https://galridor.example.")]
        public string ApiBase { get; set; } = "https://galridor.example";

        /// <summary>
        /// This is the only toggle that starts on.
        /// </summary>
        [SettingPropertyBool("Automatic policy votes", Order = 5, RequireRestart = false,
            HintText = "On: as a lord the mod votes for you (the cheapest support that wins). Off: the game's own vote window opens before each policy step, and you vote there. Kings always decide themselves.")]
        public bool AutoPolicyVotes { get; set; } = true;
    }
}
