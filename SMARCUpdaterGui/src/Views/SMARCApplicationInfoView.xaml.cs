/*
 * A single row of the surface update view: it shows one application's name, install status,
 * progress bar and current and available versions. Each dependency property has a static change
 * callback that recovers the control instance and pushes the new value into a named label or the
 * progress bar. Progress uses sentinel values to switch the bar between indeterminate, error,
 * finished and normal modes. Both version properties share one callback, which picks its label
 * from the property name, and setting AvailableVersion through its CLR setter also enables or
 * greys out the update checkbox.
 */
using SMARCLib.Updater;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SMARCUpdaterGui.Views
{
    /// <summary>
    /// Interaction logic for SMARCApplicationInfoView.xaml
    /// </summary>
    public partial class SMARCApplicationInfoView : UserControl
    {
        /// <summary>
        /// Setting this raises OnAppNameChangedCallback, which copies the text into
        /// ApplicationNameLabel.
        /// </summary>
        public string AppName
        {
            get { return (string)GetValue(AppNameProperty); }
            set { SetValue(AppNameProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ApplicationName.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty AppNameProperty =
           DependencyProperty.Register(
           "AppName",                                         //Property name
           typeof(string),                                    //Property type
           typeof(SMARCApplicationInfoView),                  //Property owner type
            new FrameworkPropertyMetadata(OnAppNameChangedCallback)
        );

        //Method called when the property is changed
        private static void OnAppNameChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Callbacks are static, so the pattern match is how the instance is recovered;
            // anything that is not this control is ignored.
            if (!(d is SMARCApplicationInfoView view))
                return;

            view.ApplicationNameLabel.Content = e.NewValue;
        }

        public string Status
        {
            get { return (string)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        public static readonly DependencyProperty StatusProperty =
           DependencyProperty.Register(
           "Status",                                          //Property name
           typeof(string),                                    //Property type
           typeof(SMARCApplicationInfoView),                  //Property owner type
            new FrameworkPropertyMetadata(StatusChangedCallback)
        );

        //Method called when the property is changed
        private static void StatusChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is SMARCApplicationInfoView view))
                return;

            view.InstallationStatusLabel.Content = e.NewValue;
        }

        /// <summary>
        /// Taken from the control's Foreground at the end of the constructor and used to restore
        /// label and checkbox text after a red or gray state; readonly, so it is fixed once
        /// construction ends.
        /// </summary>
        protected readonly Brush DefaultBrush;

        /// <summary>
        /// Shared by every instance, so ProgressChangedCallback can compare the bar's current
        /// Foreground by reference against these exact objects and skip reassigning a brush that is
        /// already set.
        /// </summary>
        private static readonly Brush redProgress = new SolidColorBrush(Colors.Red);
        private static readonly Brush blueProgress = new SolidColorBrush(Colors.DodgerBlue);
        private static readonly Brush greenProgress = new SolidColorBrush(Colors.LimeGreen);

        /// <summary>
        /// PositiveInfinity means indeterminate busy, NegativeInfinity means fatal error, exactly
        /// 100 means finished, and any other value is drawn as normal blue progress.
        /// </summary>
        public double Progress
        {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        public static readonly DependencyProperty ProgressProperty =
           DependencyProperty.Register(
           "Progress",                                        //Property name
           typeof(double),                                    //Property type
           typeof(SMARCApplicationInfoView),                  //Property owner type
            new FrameworkPropertyMetadata(ProgressChangedCallback)
        );

        //Method called when the property is changed
        private static void ProgressChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is SMARCApplicationInfoView view))
                return;

            double val = (double)e.NewValue;

            // The value is left untouched here, so the bar keeps its last position once it leaves
            // indeterminate mode.
            if (val == double.PositiveInfinity)//auto reset
            {
                view.UpdateProgressBar.IsIndeterminate = true;

                if (view.UpdateProgressBar.Foreground == blueProgress)
                    return;//Don't recreate all these brushes if they are fine

                view.UpdateProgressBar.Foreground = blueProgress;
            }
            else if(val == double.NegativeInfinity)//A fatal error
            {
                view.UpdateProgressBar.IsIndeterminate = false;

                if(view.UpdateProgressBar.Foreground != redProgress)
                    view.UpdateProgressBar.Foreground = redProgress;

                // The bar is filled so the error shows as a full red bar, whatever the progress
                // was when it failed.
                view.UpdateProgressBar.Value = 100;
            }
            else if (val == 100)//finsished
            {
                // Reaching 100 shows a full green bar.
                view.UpdateProgressBar.IsIndeterminate = false;
                // Value is set before the early return, so a repeated 100 still leaves a full bar
                // even when the brush is already green.
                view.UpdateProgressBar.Value = 100;

                if (view.UpdateProgressBar.Foreground == greenProgress)
                    return;//Don't recreate all these brushes if they are fine

                view.UpdateProgressBar.Foreground = greenProgress;
            }
            else//Using the main update loop
            {
                view.UpdateProgressBar.IsIndeterminate = false;

                if (view.UpdateProgressBar.Foreground != blueProgress)
                    view.UpdateProgressBar.Foreground = blueProgress;

                // For example, Progress = 42 gives a determinate blue bar at 42.
                view.UpdateProgressBar.Value = val;
            }
        }

        public System.Version CurrentVersion
        {
            get { return (System.Version)GetValue(CurrentVersionProperty); }
            set { SetValue(CurrentVersionProperty, value); }
        }

        public static readonly DependencyProperty CurrentVersionProperty =
           DependencyProperty.Register(
           "CurrentVersion",                                  //Property name
           typeof(System.Version),                            //Property type
           typeof(SMARCApplicationInfoView),                  //Property owner type
            new FrameworkPropertyMetadata(VersionChangedCallback)
        );

        public System.Version AvailableVersion
        {
            get { return (System.Version)GetValue(AvailableVersionProperty); }
            // WPF bindings and direct SetValue calls bypass this setter, so the checkbox state
            // follows only assignments made through this property.
            set
            {
                SetValue(AvailableVersionProperty, value);
                UpdateCheckBox.IsEnabled = AvailableVersion != null;
                // A disabled checkbox is drawn gray so rows with no available version stand out.
                UpdateCheckBox.Foreground = UpdateCheckBox.IsEnabled ? DefaultBrush : new SolidColorBrush(Colors.Gray);

            }
        }

        public static readonly DependencyProperty AvailableVersionProperty =
           DependencyProperty.Register(
           "AvailableVersion",                                //Property name
           typeof(System.Version),                            //Property type
           typeof(SMARCApplicationInfoView),                  //Property owner type
            new FrameworkPropertyMetadata(VersionChangedCallback)
        );

        //Method called when the property is changed
        private static void VersionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is SMARCApplicationInfoView view))
                return;

            System.Version version = (System.Version)e.NewValue;
            // Only the two version properties register this callback, so any name other than
            // "CurrentVersion" selects AvailableVersionLabel.
            Label lblToUpdate = e.Property.Name == "CurrentVersion" ? view.CurrentVersionLabel : view.AvailableVersionLabel;

            // A null version shows a red "N/A"; Version 1.2.3 shows "v1.2.3" in the default
            // colour.
            if (version == null)
                SetUnknownVersion(lblToUpdate);
            else
            {
                lblToUpdate.Content = $"v{version}";
                lblToUpdate.Foreground = view.DefaultBrush;
            }
        }

        /// <summary>
        /// Shared marker for a version that is not known, used both at construction and when a
        /// version is set back to null.
        /// </summary>
        protected static void SetUnknownVersion(Label label)
        {
            label.Content = "N/A";
            label.Foreground = new SolidColorBrush(Colors.Red);
        }

        public SMARCApplicationInfoView()
        {
            InitializeComponent();

            // Both version properties default to null and no change callback fires for the
            // default, so the labels are set to "N/A" by hand.
            SetUnknownVersion(CurrentVersionLabel);
            SetUnknownVersion(AvailableVersionLabel);
            // AvailableVersion is still at its null default here, so the checkbox always starts
            // disabled and gray.
            UpdateCheckBox.IsEnabled = AvailableVersion != null;
            UpdateCheckBox.Foreground = UpdateCheckBox.IsEnabled ? DefaultBrush : new SolidColorBrush(Colors.Gray);

            // Pretty sure there's an easier way to get the accent colour so the foregrounds (text colours) match
            DefaultBrush = Foreground ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DDDDDD"));
        }
    }
}
