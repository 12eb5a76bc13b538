/*
 * Builds one editable row per action by looking up ControllerConfig properties through reflection
 * by name: the action name, that name plus "2", and the same two with a "Pad" prefix. Key edits go
 * through SetKey, which updates both the row and the matching config property, so Bindings and
 * Config stay in step. Key capture takes two steps: a listen command records the target row and
 * slot, then AssignKey, called from the view with the pressed key, writes the key and moves it off
 * any clashing row. A 150 ms timer runs only while the controller page is shown and refreshes the
 * status text from the live pad.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FreeJackLauncher.Helpers;
using FreeJackLauncher.Models;
using FreeJackLauncher.Services;

namespace FreeJackLauncher.ViewModels
{
    /// <summary>
    /// Controls pane: choose keyboard or controller. The keyboard page is the
    /// per-action key rows; the controller page has the enable switch, the pad
    /// button map, the deadzone and a live test.
    /// </summary>
    public class ControllerConfigViewModel : ObservableObject
    {
        /// <summary>
        /// Filled once in the constructor, one row per ControllerConfig.Actions entry in that
        /// order, and never rebuilt; reset updates these rows in place.
        /// </summary>
        public ObservableCollection<ActionBinding> Bindings { get; } = new();

        private bool _showController;
        /// <summary>
        /// The row waiting for a key press; null while no capture is pending.
        /// </summary>
        private ActionBinding? _listeningEntry;
        /// <summary>
        /// True when the pending key goes to the row's second key (VKey2) rather than its primary
        /// key.
        /// </summary>
        private bool _listeningAlt;
        public ControllerConfig Config { get; }

        public bool ShowController
        {
            get => _showController;
            set
            {
                // ShowKeyboard is derived from this value, so it needs its own notification.
                SetProperty(ref _showController, value);
                OnPropertyChanged(nameof(ShowKeyboard));
                if (value)
                {
                    // Refreshes at once so the status does not wait for the first 150 ms tick.
                    RefreshControllerStatus();
                    _padProbeTimer.Start();
                }
                else
                {
                    _padProbeTimer.Stop();
                }
            }
        }

        public bool ShowKeyboard => !ShowController;

        /// <summary>Polls the live pad so the status label shows button presses.</summary>
        private readonly DispatcherTimer _padProbeTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };

        public ControllerConfigViewModel(ControllerConfig config)
        {
            Config = config;
            _padProbeTimer.Tick += (_, _) => RefreshControllerStatus();
            foreach (var (action, label) in ControllerConfig.Actions)
            {
                // A missing property gives 0 for a key and "None" for a pad button, so an action
                // without, say, a second-key property still gets a row.
                PropertyInfo? primaryProp = typeof(ControllerConfig).GetProperty(action);
                PropertyInfo? secondaryProp = typeof(ControllerConfig).GetProperty(action + "2");
                PropertyInfo? padPrimary = typeof(ControllerConfig).GetProperty("Pad" + action);
                PropertyInfo? padSecondary = typeof(ControllerConfig).GetProperty("Pad" + action + "2");
                int vKey = primaryProp != null ? (int)primaryProp.GetValue(config)! : 0;
                int vKey2 = secondaryProp != null ? (int)secondaryProp.GetValue(config)! : 0;
                string padButton = padPrimary != null ? (string)padPrimary.GetValue(config)! : "None";
                string padButton2 = padSecondary != null ? (string)padSecondary.GetValue(config)! : "None";
                Bindings.Add(new ActionBinding(config, label, action, vKey, vKey2, padButton, padButton2));
            }
            // Both listen commands pass the row as the command parameter; OnStartListen ignores
            // any other parameter.
            StartKeyListenCommand = new RelayCommand(p => OnStartListen(p, alt: false));
            StartAltKeyListenCommand = new RelayCommand(p => OnStartListen(p, alt: true));
            ClearAltKeyCommand = new RelayCommand(OnClearAlt);
            ResetDefaultsCommand = new RelayCommand(OnResetDefaults);
            SwitchToKeyboardCommand = new RelayCommand(() => ShowController = false);
            SwitchToControllerCommand = new RelayCommand(() => ShowController = true);
        }

        private void OnStartListen(object? parameter, bool alt)
        {
            if (parameter is not ActionBinding binding) return;
            _listeningEntry = binding;
            _listeningAlt = alt;
            ListenLabel = alt ? "Press a second key for: " + binding.Label : "Press a key for: " + binding.Label;
            IsListening = true;
        }

        private void OnClearAlt(object? parameter)
        {
            if (parameter is not ActionBinding binding) return;
            // 0 marks the slot as unbound, the same value AssignKey writes when it takes a key
            // away from another row.
            SetKey(binding, alt: true, 0);
        }

        private void SetKey(ActionBinding binding, bool alt, int vk)
        {
            if (alt)
                binding.VKey2 = vk;
            else
                binding.VKey = vk;
            // The name is the action name, or the action name plus "2" for the second key; with no
            // such property only the row changes.
            typeof(ControllerConfig)
                .GetProperty(binding.ActionName + (alt ? "2" : ""))
                ?.SetValue(Config, vk);
        }

        private bool _isListening;
        public bool IsListening
        {
            get => _isListening;
            set => SetProperty(ref _isListening, value);
        }

        private string _listenLabel = "";
        public string ListenLabel
        {
            get => _listenLabel;
            set => SetProperty(ref _listenLabel, value);
        }

        /// <summary>One line describing the connected controller, or that there is none or it is off.</summary>
        private string _controllerStatus = "";
        public string ControllerStatus
        {
            get => _controllerStatus;
            set => SetProperty(ref _controllerStatus, value);
        }

        /// <summary>Colour of <see cref="ControllerStatus"/>: green, amber, grey or red.</summary>
        private string _controllerStatusColor = "#FF707078";
        public string ControllerStatusColor
        {
            get => _controllerStatusColor;
            set => SetProperty(ref _controllerStatusColor, value);
        }

        public bool ControllerEnabled
        {
            get => Config.ControllerEnabled;
            set
            {
                // The enabled flag decides whether the status shows the "input is off" message or
                // the live button reading.
                Config.ControllerEnabled = value;
                OnPropertyChanged(nameof(ControllerEnabled));
                RefreshControllerStatus();
            }
        }

        public int Deadzone
        {
            get => Config.Deadzone;
            set
            {
                // For example 150 is stored as 100 and -5 as 0; the notification is raised either
                // way so the view shows the clamped value.
                Config.Deadzone = Math.Clamp(value, 0, 100);
                OnPropertyChanged(nameof(Deadzone));
            }
        }

        /// <summary>The buttons the controller page can bind an action to.</summary>
        public string[] GamepadButtons => ControllerConfig.GamepadButtons;

        public RelayCommand StartKeyListenCommand { get; }
        public RelayCommand StartAltKeyListenCommand { get; }
        public RelayCommand ClearAltKeyCommand { get; }
        public RelayCommand ResetDefaultsCommand { get; }
        public RelayCommand SwitchToKeyboardCommand { get; }
        public RelayCommand SwitchToControllerCommand { get; }

        /// <summary>Gets called by the code-behind when it sees the key the user pressed.</summary>
        public void AssignKey(Key key)
        {
            // Keys arriving while no capture is pending are dropped, so the view can forward every
            // key press.
            if (!IsListening || _listeningEntry == null) return;
            // A key that maps to 0 or fails IsBindable leaves capture running and only changes the
            // prompt.
            int vk = ControllerConfig.NormalizeVKey(KeyInterop.VirtualKeyFromKey(key));
            if (!ControllerConfig.IsBindable(vk))
            {
                string name = vk == 0 ? "That key" : ControllerConfig.VKeyName(vk);
                ListenLabel = name + " can't be used in game. Press another key for: " + _listeningEntry.Label;
                return;
            }
            var binding = _listeningEntry;
            // Saved before overwriting, because a clashing primary key is handed this old key. For
            // example, with Jump on Space and Drift on Shift, binding Drift's primary to Space
            // leaves Jump on Shift.
            int previous = _listeningAlt ? binding.VKey2 : binding.VKey;
            SetKey(binding, _listeningAlt, vk);
            // two actions on one key are ambiguous, so the key simply moves
            foreach (var other in Bindings)
            {
                if (other == binding) continue;
                // A clashing primary key gets the old key only when a primary was being set; when
                // a second key was set it becomes 0. For example, with Jump on Space, giving Drift
                // the second key Space leaves Jump's primary key unbound.
                if (other.VKey == vk) SetKey(other, alt: false, _listeningAlt ? 0 : previous);
                // A clashing second key on another row is cleared in both cases.
                if (other.VKey2 == vk) SetKey(other, alt: true, 0);
            }
            // the two keys of one action need to differ
            if (binding.VKey2 == binding.VKey) SetKey(binding, alt: true, 0);
            // Capture ends only here, after a bindable key has been stored.
            IsListening = false;
            _listeningEntry = null;
        }

        // ---- Controller page -------------------------------------------------

        /// <summary>
        /// Reads the connected XInput controller (if any) and writes
        /// <see cref="ControllerStatus"/>/<see cref="ControllerStatusColor"/>.
        /// </summary>
        private void RefreshControllerStatus()
        {
            // The slot from ReadFirst is only used in the status messages.
            var reading = XInputProbe.ReadFirst(out int slot);
            // The checks run in order, availability, then a pad reading, then the enabled flag,
            // and the first that applies sets the message.
            if (!XInputProbe.Available)
            {
                ControllerStatus = "Controller support is unavailable on this PC (XInput is missing).";
                ControllerStatusColor = "#FFc84a4a";
                return;
            }
            if (!reading.HasValue)
            {
                ControllerStatus = "No controller detected. The game reads Xbox-mode (XInput) controllers: some pads, such as 8BitDo, have a switch or button combo for that mode, and PlayStation pads need a tool such as DS4Windows.";
                ControllerStatusColor = "#FFa0a0a4";
                return;
            }
            if (!Config.ControllerEnabled)
            {
                ControllerStatus = $"Controller detected (slot {slot}), but controller input is off. Tick Enabled to use it in game.";
                ControllerStatusColor = "#FFe88a10";
                return;
            }
            // Name the buttons that are pressed right now, so the user sees the map responding.
            var pressed = new System.Collections.Generic.List<string>();
            // "None" is the value unbound pad slots hold, not a real button, so it is skipped;
            // Config.Deadzone goes to IsHeld with every button.
            foreach (string button in ControllerConfig.GamepadButtons)
                if (button != "None" && XInputProbe.IsHeld(reading.Value, button, Config.Deadzone))
                    pressed.Add(ControllerConfig.PadButtonDisplay(button));
            // With no button held the text invites a test press; otherwise it lists the display
            // names of the held buttons.
            ControllerStatus = pressed.Count == 0
                ? $"Controller detected (slot {slot}). Press a button to test it."
                : $"Controller detected (slot {slot}). Pressing: {string.Join(", ", pressed)}";
            ControllerStatusColor = "#FF5cb85c";
        }

        /// <summary>
        /// Copies each writable public property of a fresh ControllerConfig onto the existing
        /// Config object, so anything holding Config sees the defaults, then reads each row's keys
        /// and pad buttons back from Config.
        /// </summary>
        private void OnResetDefaults()
        {
            var defaults = new ControllerConfig();
            foreach (var prop in typeof(ControllerConfig).GetProperties())
                if (prop.CanWrite) prop.SetValue(Config, prop.GetValue(defaults));
            // The rows keep their own copies of the values, so they are updated one by one after
            // Config changes.
            foreach (var binding in Bindings)
            {
                var keyProp = typeof(ControllerConfig).GetProperty(binding.ActionName);
                var key2Prop = typeof(ControllerConfig).GetProperty(binding.ActionName + "2");
                var padProp = typeof(ControllerConfig).GetProperty("Pad" + binding.ActionName);
                var pad2Prop = typeof(ControllerConfig).GetProperty("Pad" + binding.ActionName + "2");
                if (keyProp != null) binding.VKey = (int)keyProp.GetValue(Config)!;
                if (key2Prop != null) binding.VKey2 = (int)key2Prop.GetValue(Config)!;
                if (padProp != null) binding.PadButton = (string)padProp.GetValue(Config)!;
                if (pad2Prop != null) binding.PadButton2 = (string)pad2Prop.GetValue(Config)!;
            }
            // These two properties read straight from Config and would otherwise show stale values
            // after the reset.
            OnPropertyChanged(nameof(ControllerEnabled));
            OnPropertyChanged(nameof(Deadzone));
            // The enabled flag may have changed, so the status is redrawn.
            RefreshControllerStatus();
        }
    }
}
