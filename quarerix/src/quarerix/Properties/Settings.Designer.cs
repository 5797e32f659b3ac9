using System.CodeDom.Compiler;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace quarerix.Properties
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        public Settings()
        {
        }

        private static Settings defaultInstance = (Settings)SettingsBase.Synchronized(new Settings());

        public static Settings GetInstance()
        {
            return defaultInstance;
        }
    }
}
