// Stand-in for Everest's settings attributes (Celeste.Mod.Setting*Attribute, DefaultButtonBindingAttribute).
using System;
using System.Linq;
using Microsoft.Xna.Framework.Input;

namespace Celeste.Mod {
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
    public partial class SettingNameAttribute : Attribute {
        public string Name;
        public SettingNameAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public partial class SettingIgnoreAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public partial class SettingSubHeaderAttribute : Attribute {
        public string SubHeader;
        public SettingSubHeaderAttribute(string subHeader) { SubHeader = subHeader; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
    public partial class SettingInGameAttribute : Attribute {
        public bool InGame;
        public SettingInGameAttribute(bool inGame) { InGame = inGame; }
    }

    /// <summary>Default keys / buttons of a ButtonBinding setting (default(Buttons) / default(Keys) entries mean none).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public partial class DefaultButtonBindingAttribute : Attribute {
        public Buttons[] Buttons;
        public Keys[] Keys;
        public DefaultButtonBindingAttribute(Buttons button, Keys key) : this(new[] { button }, new[] { key }) { }
        public DefaultButtonBindingAttribute(Buttons[] buttons, Keys[] keys) {
            Buttons = buttons.Where(b => b != default).ToArray();
            Keys = keys.Where(k => k != default).ToArray();
        }
    }
}
