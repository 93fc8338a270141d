using SMARCLib.Core;
using SMARCLib.Core.Types;
using SMARCLib.Updater;
using SMARCUpdaterGui.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SMARCInfo = SMARCUpdaterGui.Views.SMARCInfo;

namespace SMARCUpdaterGui
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private List<SMARCInfo> _updatingSMARCS = new List<SMARCInfo>();
        private LocalIPKRepository _repository;

        public MainWindow()
        {
            //Make sure the package repo path exists or nothing we do here will work
            string repositoryPath = "Surface_CPU";

            // Relative path, so it resolves against the working directory rather than the
            // executable's folder.
            if (!Directory.Exists(repositoryPath))
            {
                MessageBox.Show(this, $"The '{repositoryPath}' folder does not exist in the current directory, please run this program from the console application folder", "Could not find update folder", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown(1);
                // Exit code 1 marks the failure; InitializeComponent never runs, so no controls
                // are built.
                return;
            }

            // Try set the path of the SOM
            var somLocation = EngineLocation.EngineA;

            if (File.Exists("Q8Serial.ini"))
            {
                // Attempt to read the device ini file and determine the slot
                try
                {
                    var iniParser = new IniParser();
                    iniParser.Parse("Q8Serial.ini");

                    // Only "B" in any case selects EngineB; a missing key, any other value or any
                    // read error leaves EngineA.
                    string topSlot = iniParser.GetValue("Location", "Slot") ?? "A";
                    somLocation = topSlot.ToUpper() == "B" ? EngineLocation.EngineB : EngineLocation.EngineA; // If this a A slot, it's the top
                }
                catch (Exception) { }
            }

            // Get the local repository
            _repository = new LocalIPKRepository(repositoryPath);

            // UpdatePanel exists only after this call, so the rows must be added below it.
            InitializeComponent();

            // Add the controls for the 3 surface types
            SMARCInfo leftInfo = new SMARCInfo(new SshUpdater(somLocation, SurfaceLocation.Left, _repository), this);
            leftInfo.DeviceName = "Left Surface";
            UpdatePanel.Children.Add(leftInfo);

            SMARCInfo centreInfo = new SMARCInfo(new SshUpdater(somLocation, SurfaceLocation.Centre, _repository), this);
            centreInfo.DeviceName = "Centre Surface";
            UpdatePanel.Children.Add(centreInfo);

            SMARCInfo rightInfo = new SMARCInfo(new SshUpdater(somLocation, SurfaceLocation.Right, _repository), this);
            rightInfo.DeviceName = "Right Surface";
            UpdatePanel.Children.Add(rightInfo);
        }

        private async void UpdateAllButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateAllButton.IsEnabled = false;

            List<Task> tasks = new List<Task>();

            foreach(var panel in UpdatePanel.Children)
            {
                SMARCInfo info = panel as SMARCInfo;

                if (info == null || !info.IsConnected)
                    continue;

                info.SelectAllApps();
                // Each preload is awaited before its update starts, but updates are not awaited
                // here, so the next module's preload overlaps earlier updates.
                await info.PreloadAllApps();
                tasks.Add(info.UpdateSMARCApps());
            }

            // Disconnected modules add no task; with none connected this completes at once.
            await Task.WhenAll(tasks);
            UpdateAllButton.IsEnabled = true;
        }

        // When an SMARC updater has finished, this will get called to see if we should re-enable the Update button
        public void EnableUpdateAllButton(bool enable, SMARCInfo updater)
        {
            // Duplicates aren't checked, so each disable needs one matching enable or Update All
            // stays off.
            if (enable)
                _updatingSMARCS.Remove(updater);
            else
                _updatingSMARCS.Add(updater);

            UpdateAllButton.IsEnabled = _updatingSMARCS.Count == 0;

            foreach (var control in UpdatePanel.Children)
            {
                SMARCInfo info = control as SMARCInfo;

                if (info != null)
                    info.UpdateButton.IsEnabled = info.IsConnected && UpdateAllButton.IsEnabled;
            }
        }
    }
}
