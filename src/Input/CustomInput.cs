/*
 * Combines up to two rebindable bindings into one button that the input system can query. Each
 * binding is kept twice. One copy is a serializable CustomInputInfo for settings. The other is a
 * live IInputButton, rebuilt from App.Keyboard and App.Mouse whenever Primary or Secondary is
 * assigned. The state properties OR the two live buttons and then gate the result on the optional
 * Condition. The constructor's values are kept as defaults for later comparison.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Input;

namespace Garvetix.Input
{
    internal class CustomInput : InputButton
    {
        private IInputButton? _primary, _secondary;

        /// <summary>
        /// Backing values for Primary and Secondary, kept apart from the live buttons so the
        /// setters can decide whether to rebuild.
        /// </summary>
        private CustomInputInfo? p_primary, p_secondary;

        public InputContext Context { get; }

        //Would have preferred IInputButtons, but we need to serialize these, so we use CustomInputKeys with both keyboard- and mouse bindings support.
        public CustomInputInfo? Primary
        {
            get => p_primary;
            set
            {
                // Compared by reference, not by CustomInputInfo.Equals. An equal but distinct
                // instance still rebuilds the button, while reassigning the same instance does
                // nothing.
                if (!ReferenceEquals(value, p_primary))
                {
                    p_primary = value;
                    _primary = CreateInputButton(p_primary);
                }
            }
        }
        public CustomInputInfo? Secondary
        {
            get => p_secondary;
            set
            {
                if (!ReferenceEquals(value, p_secondary))
                {
                    p_secondary = value;
                    _secondary = CreateInputButton(p_secondary);
                }
            }
        }

        public override bool IsDown
        {
            get
            {
                // An unbound slot has a null button and counts as not down. If either slot is
                // down, Condition decides, and a null Condition passes. For example, primary down,
                // secondary unbound and no Condition gives true.
                if (_primary?.IsDown == true || _secondary?.IsDown == true)
                    return Condition?.IsDown ?? true;
                return false;
            }
        }

        public override bool WasDown
        {
            get
            {
                if (_primary?.WasDown == true || _secondary?.WasDown == true)
                    return Condition?.WasDown ?? true;
                return false;
            }
        }

        public override bool WasPressed
        {
            get
            {
                // The press edge comes from the bindings, but Condition is checked with IsDown, so
                // a condition that is merely held lets the press through.
                if (_primary?.WasPressed == true || _secondary?.WasPressed == true)
                    return Condition?.IsDown ?? true;
                return false;
            }
        }

        public override bool WasReleased
        {
            get
            {
                if (_primary?.WasReleased == true || _secondary?.WasReleased == true)
                    return Condition?.WasDown ?? true;
                return false;
            }
        }

        public CustomInputInfo? DefaultPrimary { get; }
        public CustomInputInfo? DefaultSecondary { get; }

        public IInputButton? Condition { get; set; }

        /// <summary>
        /// Uses object.Equals, so CustomInputInfo value equality applies and two nulls count as
        /// default.
        /// </summary>
        public bool PrimaryIsDefault => Equals(Primary, DefaultPrimary);

        public bool SecondaryIsDefault => Equals(Secondary, DefaultSecondary);

        public bool ExclusiveModifiers { get; }

        public Predicate<CustomInput>? DontConflictWith { get; set; }

        public bool? UICursorContext { get; set; }
        public bool IgnoreNonExclusiveConflicts { get; set; }

        public bool IsBounded => Primary != null || Secondary != null;

        public CustomInput(InputContext context, CustomInputInfo? primary, CustomInputInfo? secondary = null, bool exclusiveModifiers = true)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            Context = context;
            // Must be set before Primary and Secondary, because their setters call
            // CreateInputButton, which reads ExclusiveModifiers.
            ExclusiveModifiers = exclusiveModifiers;

            Primary = DefaultPrimary = primary;
            Secondary = DefaultSecondary = secondary;
        }

        public CustomInput(InputContext context, ViKey[]? keys, bool exclusiveModifiers = true) : this(context, new CustomInputInfo(keys), null, exclusiveModifiers)
        { }

        /// <summary>
        /// A null keys array leaves Primary null, whereas the overload above wraps null in an info
        /// with no keys.
        /// </summary>
        public CustomInput(InputContext context, params ViKey[]? keys) : this(context, keys != null ? new CustomInputInfo(keys) : null, null, true)
        { }

        public CustomInput(InputContext context, ViKey key, bool exclusiveModifiers = true) : this(context, new CustomInputInfo(key), null, exclusiveModifiers)
        { }

        public CustomInput(InputContext context, MouseButton mouseButton, bool exclusiveModifiers = true) : this(context, new CustomInputInfo(mouseButton), null, exclusiveModifiers)
        { }

        public CustomInput(InputContext context, ViKey key, MouseButton mouseButton, bool exclusiveModifiers = true) : this(context, new CustomInputInfo(key, mouseButton), null, exclusiveModifiers)
        { }

        public override string ToString() => Primary?.ToString() ??
                                             Secondary?.ToString() ??
                                             Strings.GetText("Inputs/None");

        /// <summary>
        /// Builds a keyboard hotkey from the keys, or an empty hotkey when there are no keys but
        /// modifiers are exclusive, then adds one button per mouse button. One part is returned as
        /// is; several are joined with And. So a mouse-only binding with exclusive modifiers yields
        /// two parts that must both hold.
        /// </summary>
        private IInputButton? CreateInputButton(CustomInputInfo? info)
        {
            if (info == null)
                return null;

            var buttons = new List<IInputButton>();

            if (info.Keys != null && info.Keys.Length > 0)
                buttons.Add(App.Keyboard.CreateHotkey(info.Keys, ExclusiveModifiers));
            else if (ExclusiveModifiers)
            {
                buttons.Add(App.Keyboard.CreateHotkey(Array.Empty<ViKey>(), true));
            }
            if (info.MouseButtons != null)
            {
                foreach (var mb in info.MouseButtons)
                    buttons.Add(App.Mouse[mb]);
            }

            return buttons.Count == 1 ? buttons[0] : new MultiInputButton(App.Input, ButtonCombineMode.And, buttons.ToArray());
        }

        protected override InputManager GetInputManager() => App.Input;
    }
}
