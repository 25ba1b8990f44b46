using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using MigraDocCore.Rendering;
using Newtonsoft.Json.Linq;
using Serilog;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Client.DeepLinking;
using PelsaVik.Desktop.Common.ViewModels;
using Nito.Mvvm;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.TestTabs.ServicesList
{
    public class ServicesListViewModel : Caliburn.Micro.Conductor<ServiceDetail>.Collection.OneActive, IConnectivityEvaluator
    {
        /// <summary>
        /// Relative path, so it resolves against the process working directory, not
        /// AppDomain.CurrentDomain.BaseDirectory, which the folder checks in OpenServicesReport and
        /// OpenReportsLocation use.
        /// </summary>
        private const string DefaultFolderPath = ".\\Reports\\"; // Default output path for the generated reports

        // App Shell for events etc
        private readonly AceMainViewModel _mainViewModel;
        // User information provider for retrieving user identity
        private readonly IUserInfoProvider _userInfoProvider;
        
        public ListCollectionView Services { get; }

        private bool _isVisible;
        public bool IsVisible
        {
            get { return _isVisible; }
            set { Set(ref _isVisible, value); }
        }

        public string DeepLinkName => "AllServices";

        // NotifyTask object for executing asynchronous initialization tasks
        public NotifyTask NotifyCompletion { get; }
        // Initialization task property reflecting the initialization operation status
        public Task Initialization => NotifyCompletion.Task;

        // The header for the tab map
        public TextHeaderViewModel Header { get; } = new TextHeaderViewModel(Resources.AllServices_Header);

        public ServicesListViewModel(AceMainViewModel mainViewModel, IUserInfoProvider userInfoProvider)
        {
            _mainViewModel = mainViewModel;
            _userInfoProvider = userInfoProvider;
            // The task starts here, before Services is built. Services wraps Items itself, so
            // items added later still show up through its change notifications.
            NotifyCompletion = NotifyTask.Create(InitializeServices);

            Services = CreateServicesCollectionView();
        }

        /// <summary>
        /// Initializes the list of services.
        /// </summary>
        private async Task InitializeServices()
        {
            // Service details go in before other services. Each app's Requirements.Initialization
            // is awaited in turn, so one slow app holds back the rest.
            Items.AddRange(await CreateServiceDetailsSummary(_mainViewModel));
            Items.AddRange(await CreateOtherServicesSummary(_mainViewModel));
        }

        /// <summary>
        /// This method aggregates services from the context.
        /// </summary>
        public async Task<IEnumerable<ServiceDetail>> CreateServiceDetailsSummary(AceMainViewModel mainViewModel)
        {
            var services = new List<ServiceDetail>();

            foreach (var app in mainViewModel.Apps)
            {
                await app.Requirements.Initialization;
                var requirementsServiceDetails = app.Requirements.ServiceDetails;
                services.AddRange(requirementsServiceDetails);
            }

            return services;
        }

        /// <summary>
        /// This method aggregates services from the context.
        /// </summary>
        public async Task<IEnumerable<ServiceDetail>> CreateOtherServicesSummary(AceMainViewModel mainViewModel)
        {
            var result = new List<ServiceDetail>();
            foreach (var app in mainViewModel.Apps)
            {
                await app.Requirements.Initialization;
                // Keeps only entries with at least one URL. A null Urls gives null, and null ==
                // true is false, so those entries are dropped too.
                var filterDetails = app.Requirements.OtherServices.Where(p => p.Urls?.Any() == true).ToList();
                result.AddRange(filterDetails);
            }

            return result;
        }

        /// <summary>
        /// Handles the app selected event and updates the visibility of the component based on the selected application requirements.
        /// </summary>
        /// <param name="requirements">The application requirements.</param>
        public Task AppSelected(IApplicationRequirements requirements)
        {
            // Exact type match, so a subclass of AllServices does not make this list visible.
            IsVisible = requirements.GetType() == typeof(Services.ApplicationRequirements.AllServices);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Creates and configures a collection view for querying and grouping service details.
        /// </summary>
        /// <returns>The created collection view.</returns>
        private ListCollectionView CreateServicesCollectionView()
        {
            // Create a CollectionViewSource for the service items
            var collectionViewSource = new CollectionViewSource { Source = Items };

            // Obtain the ICollectionView from the CollectionViewSource
            if (collectionViewSource.View is not ListCollectionView view)
            {
                throw new InvalidOperationException("The CollectionViewSource is not of the expected type.");
            }

            // Define the sort descriptions for the view
            view.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            // Name is the primary sort key, so ApplicationName only orders services that share the
            // same Name.
            view.SortDescriptions.Add(new SortDescription("ApplicationName", ListSortDirection.Ascending));

            // Define the group by property and direction for the view
            view.GroupDescriptions.Add(new PropertyGroupDescription("ApplicationName"));

            // Subscribes to the CollectionChanged event of the view.
            // Ensures that the current item is moved to the next item if the current item is removed from the collection.
            ((INotifyCollectionChanged)view).CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    // Only when a removal leaves no current item. The view then moves to the next
                    // item so the selection does not stay empty.
                    if (view.CurrentItem == null)
                    {
                        view.MoveCurrentToNext();
                    }
                }
            };

            return view;
        }

        public async Task<string> SaveServicesReport(string folderPath)
        {
            // The local-time stamp only goes down to seconds, so two saves into one folder within
            // the same second get the same file name.
            var filename = Path.Combine(folderPath, $"AllServicesReport-{DateTime.Now:yyyyMMddTHHmmss}.pdf");

            var failoverLocations = ServiceNames.GetFailoverIps(_userInfoProvider);

            var allServicesReport = new AllServicesReport(_userInfoProvider, Items, failoverLocations);
            var document = allServicesReport.CreateDocument();

            //For accessing unsupported code pages from your application you need to call once: System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            document.UseCmykColor = true;
            var pdfRenderer = new PdfDocumentRenderer(true) { Document = document };

            // This runs on every save and has to come before RenderDocument.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            pdfRenderer.RenderDocument();

            // The folder is created only after rendering, so a failed render leaves no new
            // directory behind.
            var directoryName = Path.GetDirectoryName(filename);
            if (!Directory.Exists(directoryName))
                Directory.CreateDirectory(directoryName);

            pdfRenderer.Save(filename);
            await Task.Delay(1000);
            return filename;
        }

        public async Task OpenServicesReport()
        {
            var reportFolder = AppDomain.CurrentDomain.BaseDirectory + "Reports";
            if (!Directory.Exists(reportFolder))
                Directory.CreateDirectory(reportFolder);

            try
            {
                var filepath = await SaveServicesReport(DefaultFolderPath);
                if (filepath != null)
                {
                    var processInfo = new ProcessStartInfo(filepath) { UseShellExecute = true };
                    // UseShellExecute opens the PDF with whatever viewer the system has registered
                    // for the file type.
                    Process.Start(processInfo);
                }
            }
            catch (Exception ex)
            {
                // Any failure to save or open is only logged, and the caller is not told.
                Log.Error(ex, "Error opening report");
            }
        }

        public void OpenReportsLocation()
        {
            var reportFolder = AppDomain.CurrentDomain.BaseDirectory + "Reports";
            if (!Directory.Exists(reportFolder))
                Directory.CreateDirectory(reportFolder);

            try
            {
                var processInfo = new ProcessStartInfo(reportFolder ?? string.Empty) { UseShellExecute = true };
                Process.Start(processInfo);
            }
            catch (Exception ex)
            {
                Log.Error(ex,  "Error opening reports location");
            }
        }

        /// <summary>
        /// Handles deep link calls and saves the services report when requested.
        /// </summary>
        /// <param name="deepLinkArgs">Deep Link arguments that triggered the method.</param>
        /// <returns>A Task representing the asynchronous process.</returns>
        public async Task ProcessDeepLink(DeepLinkArgs deepLinkArgs)
        {
            // A null argument or SaveResults other than true does nothing. A blank OutputFolder
            // falls back to DefaultFolderPath.
            if (deepLinkArgs?.SaveResults == true)
            {
                var folderPath = string.IsNullOrWhiteSpace(deepLinkArgs.OutputFolder)
                    ? DefaultFolderPath
                    : deepLinkArgs.OutputFolder;
                await SaveServicesReport(folderPath);
            }
        }
    }
}
