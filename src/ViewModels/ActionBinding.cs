/*
 * Holds one action's two key codes and two pad button names for the Controls pane. The key names
 * are computed from the codes through ControllerConfig.VKeyName. Each pad setter mirrors its new
 * value into the shared config by reflection.
 */
using FreeJackLauncher.Helpers;
using FreeJackLauncher.Models;

namespace FreeJackLauncher.ViewModels
{
    /// <summary>
    /// One row of the Controls pane. ControllerConfigViewModel writes keys to the config itself;
    /// a pad button chosen on the row is written to the config's "Pad" property here.
    /// </summary>
    public class ActionBinding : ObservableObject
    {
        /// <summary>
        /// Target of the pad setters' reflective writes.
        /// </summary>
        private readonly ControllerConfig _config;
        private int _vKey;
        private int _vKey2;
        private string _padButton;
        private string _padButton2;

        public ActionBinding(ControllerConfig config, string label, string actionName,
            int vKey, int vKey2, string padButton, string padButton2)
        {
            _config = config;
            Label = label;
            ActionName = actionName;
            _vKey = vKey;
            _vKey2 = vKey2;
            _padButton = padButton;
            _padButton2 = padButton2;
        }

        public string Label { get; }
        public string ActionName { get; }

        public int VKey
        {
            get => _vKey;
            set
            {
                SetProperty(ref _vKey, value);
                // VKeyName has no field of its own, so its change is announced by hand. This runs
                // on every set, even when SetProperty found the value unchanged.
                OnPropertyChanged(nameof(VKeyName));
            }
        }

        public int VKey2
        {
            get => _vKey2;
            set
            {
                SetProperty(ref _vKey2, value);
                // Same for the second key's name.
                OnPropertyChanged(nameof(VKey2Name));
            }
        }

        public string VKeyName => ControllerConfig.VKeyName(VKey);
        public string VKey2Name => ControllerConfig.VKeyName(VKey2);

        public string PadButton
        {
            get => _padButton;
            set
            {
                SetProperty(ref _padButton, value);
                // The property is found by name: ActionName Jump gives PadJump. If
                // ControllerConfig has no such property, the write is skipped without error. The
                // write also runs when SetProperty saw no change.
                typeof(ControllerConfig).GetProperty("Pad" + ActionName)?.SetValue(_config, value);
            }
        }

        public string PadButton2
        {
            get => _padButton2;
            set
            {
                SetProperty(ref _padButton2, value);
                // Same lookup with a 2 suffix, as PadJump2 for the second button.
                typeof(ControllerConfig).GetProperty("Pad" + ActionName + "2")?.SetValue(_config, value);
            }
        }
    }
}
