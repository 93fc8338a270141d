/*
 * Shows one module's update state as a WPF control. On load it connects the SshUpdater, reads the
 * installed versions and builds one SMARCApplicationInfoView row per application, kept in _views
 * by name. The rows' tick boxes choose what UpdateSMARCApps uploads and installs, and progress
 * reports are routed back to rows by name. After the install, the versions are read again and
 * pushed to the rows. The label combines _deviceName and _connectionState, so either can change
 * without losing the other, and the MainWindow's update-all button is disabled while an update
 * runs.
 */
using SMARCLib.Core;
using SMARCLib.Updater;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SMARCUpdaterGui.Views
{
    /// <summary>
    /// Interaction logic for SMARCInfo.xaml: one module, with a row per application
    /// </summary>
    public partial class SMARCInfo : UserControl
    {
        private readonly SshUpdater _updater;
        private readonly MainWindow _mainWindow;
        private readonly Dictionary<string, SMARCApplicationInfoView> _views = new Dictionary<string, SMARCApplicationInfoView>();
        private string _deviceName;
        /// <summary>
        /// Kept so that setting DeviceName re-renders the label with the last known state; it stays
        /// "connecting" until UserControl_Loaded finishes.
        /// </summary>
        private string _connectionState = "connecting";

        /// <summary>
        /// Shown at the top of the control, with whether the module is connected
        /// </summary>
        public string DeviceName
        {
            get { return _deviceName; }
            set
            {
                _deviceName = value;
                ShowConnectionState(_connectionState);
            }
        }

        public bool IsConnected { get; private set; }

        public SMARCInfo(SshUpdater updater, MainWindow mainWindow)
        {
            InitializeComponent();

            _updater = updater;
            _mainWindow = mainWindow;
            // Raised on SSH.NET's thread, so the controls are changed through the Dispatcher.
            _updater.ConnectionLost += (_, _) => Dispatcher.InvokeAsync(() =>
            {
                IsConnected = false;
                UpdateButton.IsEnabled = false;
                ShowConnectionState("connection lost");
            });
        }

        private void ShowConnectionState(string state)
        {
            _connectionState = state;
            DeviceNameLabel.Content = $"{_deviceName} ({state})";
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The && short-circuits, so FetchCurrentAppInfo runs only after a successful Connect.
            // Either one returning false leaves the control not connected and the button disabled.
            IsConnected = await _updater.Connect() && await _updater.FetchCurrentAppInfo();
            UpdateButton.IsEnabled = IsConnected;
            ShowConnectionState(IsConnected ? "connected" : "not connected");

            // Rows are built even when the connection failed, from whatever CurrentApplications
            // holds. A repeated name would replace the _views entry but still add a second row.
            foreach (var app in _updater.CurrentApplications)
            {
                // AvailableVersion's setter enables the tick box only where a package is available.
                var view = new SMARCApplicationInfoView { AppName = app.Name, CurrentVersion = app.Current, AvailableVersion = app.Available };
                _views[app.Name] = view;
                ApplicationPanel.Children.Add(view);
            }
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            await UpdateSMARCApps();
        }

        private SMARCApplication[] CheckedApps()
        {
            // IsChecked is bool?, so == true skips both unticked and indeterminate boxes. The
            // result keeps CurrentApplications order, and every application needs a row in _views.
            return _updater.CurrentApplications.Where(app => _views[app.Name].UpdateCheckBox.IsChecked == true).ToArray();
        }

        public void SelectAllApps()
        {
            // Only enabled boxes are ticked, so rows without an available package stay unticked.
            foreach (var view in _views.Values.Where(view => view.UpdateCheckBox.IsEnabled))
                view.UpdateCheckBox.IsChecked = true;
        }

        public Task PreloadAllApps()
        {
            return _updater.PreloadUpdateFiles(CheckedApps());
        }

        /// <summary>
        /// Uploads and installs the ticked applications, with root writable while opkg runs
        /// </summary>
        public async Task UpdateSMARCApps()
        {
            var apps = CheckedApps();
            // With nothing ticked, this returns before touching the module or the main window's
            // button.
            if (apps.Length == 0)
                return;

            _mainWindow.EnableUpdateAllButton(false, this);
            await _updater.StartUpdate();

            // The read-only state is saved so that root goes back to read-only afterwards only if
            // it was read-only before.
            var readOnly = await _updater.IsReadOnly;
            if (readOnly)
                await _updater.EnableWrite(true);

            // Progress reports come back on this (the UI) thread.
            await _updater.UpdateApplication(apps, new Progress<IUpdateProgress>(ShowProgress));

            if (readOnly)
                await _updater.EnableWrite(false);
            await _updater.FinishUpdate();

            // Refreshed after the install so that each row shows the version now installed.
            await _updater.FetchCurrentAppInfo();
            foreach (var app in _updater.CurrentApplications)
                _views[app.Name].CurrentVersion = app.Current;

            _mainWindow.EnableUpdateAllButton(true, this);
        }

        /// <summary>
        /// Shows a report on the rows it names; a batch names them joined by ':'
        /// </summary>
        private void ShowProgress(IUpdateProgress progress)
        {
            // A single name has no ':' and gives one element. For example,
            // "sd-meter-bridge:sd-bank-switcher" updates both rows from the same report.
            foreach (var name in progress.Name.Split(':'))
            {
                var view = _views[name];

                // The error is checked first, so a failed report of any type shows the error
                // rather than a stage.
                if (progress.LastError != null)
                {
                    // Negative and positive infinity lie outside the 0 to 100 percentage range,
                    // which keeps an error, and an install with no percentage, apart from upload
                    // progress.
                    view.Progress = double.NegativeInfinity;
                    view.Status = progress.LastError;
                }
                else if (progress is UploadingProgress uploading)
                {
                    view.Progress = uploading.Percentage;
                    view.Status = "Uploading";
                }
                else if (progress is InstallingProgress { Success: true })
                {
                    view.Progress = 100;
                    view.Status = "Installed";
                }
                else
                {
                    // An InstallingProgress without Success, and any other report type without an
                    // error, lands here.
                    view.Progress = double.PositiveInfinity;
                    view.Status = "Installing";
                }
            }
        }
    }
}
