/*
 * Wires the add-in to the host. Initialize stores the host in static and instance fields, prepares
 * a temp folder, adds two ribbon buttons and subscribes to five host events; Unload removes the
 * same subscriptions and closes the panel. Only one panel exists at a time, and the view model
 * lives only while that panel is open. Each event handler therefore uses ?. and does nothing when
 * no panel is open.
 */
using System;
using System.IO;
using System.Windows;
using DriveTime.Properties;
using DriveTime.ViewModel;
using DriveTimeApi.Model;
using MapInfo.AddIns.Common;
using MapInfo.Types;

namespace DriveTime
{
    /// <summary>
    /// The add-in that the host loads: its ribbon buttons open the Create Drive Time panel and the
    /// routing service list, and it passes the host's table and sign-in events to the open panel.
    /// </summary>
    public sealed class DriveTimeAddIn : MapInfoProAddInBase
    {
        #region Private Fields

        private IMapInfoPro _app;
        private DriveTimeViewModel _viewModel;
        private IWindowInfo _panel;

        #endregion

        #region MapInfoProAddInBase

        public override void Initialize(IMapInfoPro app, string mbxPath)
        {
            _app = app;
            MapInfoApplication = app;
            ThisApplication = new AddInApplication { MbxPath = mbxPath };
            Ui = Application.Current;
            TempFolderPath = Path.Combine(Path.GetTempPath(), "DriveTime");
            // CreateDirectory does nothing if the folder already exists, so repeated loads don't
            // fail.
            Directory.CreateDirectory(TempFolderPath);

            app.AddRibbonButton(Resources.CreateDriveTimeButton_Caption_Text, new DelegateCommand(o => OpenPanel()));
            app.AddRibbonButton(Resources.ServerListButton_Caption_Text, new DelegateCommand(o => DriveTimeViewModel.ServerListDialog()));

            // Opening or closing a table calls Refresh(), a selection change calls Refresh(true),
            // and closing all tables calls Refresh(false, true).
            app.Catalog.TableOpened += OnTablesChanged;
            app.Catalog.TableClosed += OnTablesChanged;
            app.Catalog.SelectionChanged += OnSelectionChanged;
            app.Catalog.AllTablesClosed += OnAllTablesClosed;
            app.LiApiCredentialsChanged += OnLiApiCredentialsChanged;
        }

        public override void Unload()
        {
            _app.Catalog.TableOpened -= OnTablesChanged;
            _app.Catalog.TableClosed -= OnTablesChanged;
            _app.Catalog.SelectionChanged -= OnSelectionChanged;
            _app.Catalog.AllTablesClosed -= OnAllTablesClosed;
            _app.LiApiCredentialsChanged -= OnLiApiCredentialsChanged;
            // The ?. operators cover Unload with no panel open, or with the view model already
            // cleared by the panel's Closed handler.
            _panel?.Close();
            _viewModel?.CleanUpSampleImage();
        }

        #endregion

        #region Public Methods

        /// <summary>The host's distance unit (its session setting), Mile when the host names none that the service knows.</summary>
        public static DistanceUnit GetProPrefDistanceUnit()
        {
            // SessionInfo(2) is the session's distance unit, such as "mi" or "km".
            switch (MapInfoApplication?.EvalMapBasicCommand("SessionInfo(2)"))
            {
                case "ft":
                    return DistanceUnit.Foot;
                case "km":
                    return DistanceUnit.Kilometer;
                case "m":
                    return DistanceUnit.Meter;
                case "yd":
                    return DistanceUnit.Yard;
                // Covers "mi" and also any result that isn't one of the four codes above,
                // including null when no host is set.
                default:
                    return DistanceUnit.Mile;
            }
        }

        #endregion

        #region Private Methods

        private void OpenPanel()
        {
            // One panel at a time.
            if (_panel != null)
            {
                return;
            }
            // Each opening builds a new view model, so no panel state carries over from a previous
            // panel.
            _viewModel = new DriveTimeViewModel(_app);
            var view = new DriveTimeView { DataContext = _viewModel };
            _panel = _app.ShowDockedPanel(view, Resources.CreateDriveTimeButton_Caption_Text);
            // The view gets its window only after ShowDockedPanel has created it.
            view.WindowInfo = _panel;
            // Clearing both fields here lets the next button press open a new panel; the sample
            // image is cleaned up first, while the view model is still held.
            _panel.Closed += (s, e) =>
            {
                _viewModel.CleanUpSampleImage();
                _viewModel = null;
                _panel = null;
            };
            // The sample image is set up before the first Refresh fills the panel.
            _viewModel.SetupSampleImage();
            _viewModel.Refresh();
        }

        private void OnTablesChanged(object sender, EventArgs e) => _viewModel?.Refresh();

        private void OnSelectionChanged(object sender, EventArgs e) => _viewModel?.Refresh(true);

        private void OnAllTablesClosed(object sender, EventArgs e) => _viewModel?.Refresh(false, true);

        private void OnLiApiCredentialsChanged(object sender, LiApiCredentialsEventArgs e) => _viewModel?.InvalidateLiApiCredentials(e.EventType, e.Email);

        #endregion
    }
}
