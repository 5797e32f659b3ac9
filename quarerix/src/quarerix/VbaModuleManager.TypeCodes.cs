/*
 * Converts the integer module codes 1, 2, 3 and 100 to VbaModuleType values and back, and fetches
 * a name for each code from StringTable.dkd.
 */
using Microsoft.Vbe.Interop;

namespace quarerix
{
    public partial class VbaModuleManager
    {
        // ==================== жһҡдёҫиҪ¬жҚўе·Ҙе…· ====================

        private VbaModuleType ToModuleType(int code)
        {
            // Any other code, such as 0 or 4, becomes StandardModule, so after conversion it
            // cannot be told apart from code 1.
            switch (code)
            {
                case 1: return VbaModuleType.StandardModule;
                case 2: return VbaModuleType.ClassModule;
                case 3: return VbaModuleType.UserForm;
                case 100: return VbaModuleType.Document;
                default: return VbaModuleType.StandardModule;
            }
        }

        private int ToModuleCode(VbaModuleType moduleType)
        {
            switch (moduleType)
            {
                case VbaModuleType.StandardModule: return 1;
                case VbaModuleType.ClassModule: return 2;
                case VbaModuleType.UserForm: return 3;
                case VbaModuleType.Document: return 100;
                // Mirrors the fallback above, so the four known values round-trip exactly.
                default: return 1;
            }
        }

        private string GetModuleTypeName(int code)
        {
            switch (code)
            {
                case 1: return StringTable.dkd(-281383422);
                case 2: return StringTable.dkd(-281384449);
                case 3: return StringTable.dkd(-281331651);
                case 100: return StringTable.dkd(-281384467);
                // Unlike the two conversions, unknown codes get their own name entry instead of
                // the StandardModule one.
                default: return StringTable.dkd(-281387748);
            }
        }
    }
}
