using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using FreeJackLauncher.ViewModels;

namespace FreeJackLauncher
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm = new();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _vm;
            Loaded += (_, _) => _vm.UpdateCommand.Execute(null);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            _vm.SaveSettings();
            base.OnClosing(e);
        }

        /// <summary>
        /// While the Controls pane listens, the pressed key goes to it. Alt and F10 arrive as
        /// Key.System with the real key in SystemKey.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_vm.Controls.IsListening) return;
            _vm.Controls.AssignKey(e.Key == Key.System ? e.SystemKey : e.Key);
            e.Handled = true;
        }
    }
}
