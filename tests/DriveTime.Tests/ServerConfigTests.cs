/*
 * Tests the server configuration view model against the saved settings. Each test first clears the
 * saved server list and default, adds servers through the view model's commands, and reads the
 * result back through GetDefaultOrFirst or through reloaded settings.
 */
using System.Linq;
using DriveTime.Dialog;
using DriveTime.Properties;
using DriveTimeApi.Service;
using Xunit;

// The settings are one object in one file, which several test classes use; under Mono it is not
// safe to use from two threads, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriveTime.Tests
{
    public class ServerConfigTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this reset runs before every test.
        /// </summary>
        public ServerConfigTests()
        {
            // Settings persist in the user's profile between runs.
            Settings.Default.DT_SERVERS = null;
            Settings.Default.DT_DEFAULT_SERVER = string.Empty;
            Settings.Default.Save();
        }

        private static ServerConfigDialogViewModel AddServers(int count)
        {
            // The constructor takes the description of a server to select, as the reload in
            // AddedServerIsKeptInTheSettings shows; null passes none.
            var viewModel = new ServerConfigDialogViewModel(null);
            for (var i = 0; i < count; i++)
            {
                viewModel.AddCommand.Execute(null);
            }
            return viewModel;
        }

        [Fact]
        public void DefaultOrFirstIsTheDefaultWhenSetElseTheCloudService()
        {
            var viewModel = AddServers(2);
            // With no default saved, the answer is the cloud LitreApi service, even though two
            // servers were added.
            Assert.Equal(ServiceType.LitreApi, ServerConfigDialogViewModel.GetDefaultOrFirst().ServiceType);

            viewModel.SetDefaultCommand.Execute(null);
            // Index 2 is the second added server, after the list's first entry and the first added
            // server, and it is the one SetDefault marks.
            Assert.Equal(viewModel.Servers[2].Description, ServerConfigDialogViewModel.GetDefaultOrFirst().Description);
        }

        [Fact]
        public void AddedServerIsKeptInTheSettings()
        {
            var viewModel = AddServers(1);
            viewModel.SelectedServer.ServiceUrl = "http://127.0.0.1:9000/";
            viewModel.Save();
            // Reload reads the saved values back, so the lookup below depends on what was saved
            // rather than on the view model held in memory.
            Settings.Default.Reload();

            var saved = new ServerConfigDialogViewModel(viewModel.SelectedServer.Description).SelectedServer;
            // Servers added through the dialog are ProServer entries.
            Assert.Equal(ServiceType.ProServer, saved.ServiceType);
            Assert.Equal(viewModel.SelectedServer.ServiceUrl, saved.ServiceUrl);
        }

        [Fact]
        public void RemovingTheDefaultServerMakesTheFirstTheAnswer()
        {
            var viewModel = AddServers(2);
            viewModel.SetDefaultCommand.Execute(null);
            var removed = viewModel.SelectedServer.Description;
            viewModel.RemoveCommand.Execute(null);
            Settings.Default.Reload();

            Assert.DoesNotContain(Settings.Default.DT_SERVERS, s => s.Description == removed);
            Assert.Equal(viewModel.Servers[0].Description, ServerConfigDialogViewModel.GetDefaultOrFirst().Description);
            Assert.False(viewModel.RemoveCommand.CanExecute(null));
        }
    }
}
