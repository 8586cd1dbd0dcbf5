// Stand-in for Everest's ModuleSettingsKeyboardConfigUI / ModuleSettingsButtonConfigUI: binding menus over a module's ButtonBinding settings.
using System.Collections.Generic;
using System.Reflection;

namespace Celeste.Mod {
    public partial class ModuleSettingsKeyboardConfigUI : KeyboardConfigUI {
        public EverestModule Module;

        public ModuleSettingsKeyboardConfigUI(EverestModule module) {
            Module = module;
            Reload();
        }

        /// <summary>Header, the module's sub-header, then per shown ButtonBinding setting its [SettingSubHeader] (if any) and a row; confirm on a row starts remapping it.</summary>
        public override void Reload(int index = -1) {
            base.Reload(index);
            foreach ((string label, ButtonBinding binding) in ModuleBindings.Rows(this, Module))
                Add(new Button(label + ": " + string.Join(" + ", binding.Keys)).Pressed(() => Remap(binding.Binding)));
            if (index >= 0)
                Selection = index;
        }
    }

    public partial class ModuleSettingsButtonConfigUI : ButtonConfigUI {
        public EverestModule Module;

        public ModuleSettingsButtonConfigUI(EverestModule module) {
            Module = module;
            Reload();
        }

        public override void Reload(int index = -1) {
            base.Reload(index);
            foreach ((string label, ButtonBinding binding) in ModuleBindings.Rows(this, Module))
                Add(new Button(label + ": " + string.Join(" + ", binding.Buttons)).Pressed(() => Remap(binding.Binding)));
            if (index >= 0)
                Selection = index;
        }
    }

    internal static class ModuleBindings {
        /// <summary>Adds the sub-headers to menu and yields (label, binding) for each ButtonBinding setting not marked [SettingIgnore].</summary>
        internal static IEnumerable<(string, ButtonBinding)> Rows(TextMenu menu, EverestModule module) {
            menu.Add(new TextMenu.SubHeader(Label(module.SettingsType.GetCustomAttribute<SettingNameAttribute>()?.Name ?? module.Metadata.Name)));
            foreach (PropertyInfo prop in module.SettingsType.GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
                if (prop.GetCustomAttribute<SettingIgnoreAttribute>() != null || !prop.CanRead || !prop.CanWrite || prop.PropertyType != typeof(ButtonBinding))
                    continue;
                if (prop.GetCustomAttribute<SettingSubHeaderAttribute>() is { } sub)
                    menu.Add(new TextMenu.SubHeader(Label(sub.SubHeader)));
                if (prop.GetValue(module._Settings) is ButtonBinding binding)
                    yield return (Label(prop.GetCustomAttribute<SettingNameAttribute>()?.Name ?? prop.Name), binding);
            }
        }

        private static string Label(string name) => name.DialogCleanOrNull() ?? name.SpacedPascalCase();
    }
}
