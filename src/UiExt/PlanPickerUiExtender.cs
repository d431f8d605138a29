/*
 * Registers this assembly's UI extensions with UIExtenderEx under the module name, then records in
 * PlanPickerLayer.UsesUiExtender whether that worked.
 */
using System;
using Bannerlord.UIExtenderEx;

namespace BLCharacterImport.UiExt
{
    // Registers the plan picker through UIExtenderEx. When registration fails,
    // PlanPickerLayer.UsesUiExtender stays false and the overlay is used instead.
    internal static class PlanPickerUiExtender
    {
        const string ModuleName = "BannerlordDB";

        public static bool TryApply()
        {
            try
            {
                var extender = UIExtender.Create(ModuleName);
                extender.Register(typeof(PlanPickerUiExtender).Assembly);
                extender.Enable();
                // The flag is set only after Create, Register and Enable all return. An exception
                // from any of them leaves it false.
                PlanPickerLayer.UsesUiExtender = true;
                ImportLog.Write("plan picker: UIExtenderEx active (TopPanelParent), overlay off");
                return true;
            }
            catch (Exception ex)
            {
                PlanPickerLayer.UsesUiExtender = false;
                ImportLog.Write("plan picker: UIExtenderEx failed, overlay used: " + ex);
                // The return value always matches the flag just set.
                return false;
            }
        }
    }
}
