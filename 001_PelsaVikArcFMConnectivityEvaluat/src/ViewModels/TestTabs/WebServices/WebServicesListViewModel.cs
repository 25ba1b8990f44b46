/*
 * Provides the web-services evaluator tab, exported through MEF under the evaluator contract. When
 * an application is selected it hides itself if the requirements object is exactly the AllServices
 * type. Otherwise it waits for the requirements to finish initializing and collects their service
 * details and other services. It then builds a TestServicesListViewModel from both and shows the
 * tab. ProcessDeepLink can then run the tests and save a report through that runner, so it depends
 * on AppSelected having set TestRunner.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.TestTabs.WebServices
{
    using Caliburn.Micro;
    using Contracts;
    using Desktop.Common.Composition;
    using Desktop.Common.ViewModels;
    using Metrics.Application;
    using Models;
    using Properties;
    using Services;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Controls;
    using System.Windows.Input;
    using ViewModels.Tests;

    using PelsaVik.Client.Auth.Contracts;

    [Export(typeof(IConnectivityEvaluator))]
    [Name("WebServicesListViewModel")]
    public class WebServicesListViewModel : Screen, IConnectivityEvaluator
    {
        private readonly List<ServiceDetail> _tests;

        private readonly IUserInfoProvider _userInfoProvider;

        private readonly DiagnosticLoggingHandlerFactory _diagnosticLoggingHandlerFactory;

        private TestServicesListViewModel _testRunner;

        private bool _isVisible;

        /// <summary>
        /// Relative path, so reports land under the process's current working directory.
        /// </summary>
        private const string DefaultFolderPath = @".\Reports\";

        private const string TenancyServiceName = "Tenancy";

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                Set(ref _isVisible, value);
            }
        }

        public string DeepLinkName
        {
            get { return "WebServices"; }
        }

        public TestServicesListViewModel TestRunner
        {
            get
            {
                return _testRunner;
            }

            set
            {
                Set(ref _testRunner, value);
            }
        }

        public TextHeaderViewModel Header { get; } = new TextHeaderViewModel(Resources.WebServicesViewModel_Header);

        [ImportingConstructor]
        public WebServicesListViewModel(IUserInfoProvider userInfoProvider, DiagnosticLoggingHandlerFactory diagnosticLoggingHandlerFactory)
        {
            _tests = new List<ServiceDetail>();
            _userInfoProvider = userInfoProvider;
            _diagnosticLoggingHandlerFactory = diagnosticLoggingHandlerFactory;
        }

        public async Task AppSelected(IApplicationRequirements applicationRequirements)
        {
            // Exact type comparison: a type derived from AllServices does not hide the tab.
            var isRequirementsAll = applicationRequirements.GetType() == typeof(Services.ApplicationRequirements.AllServices);

            if (isRequirementsAll)
            {
                IsVisible = false;
                return;
            }

            // Requirements load asynchronously; their lists are read only after this task
            // completes.
            await applicationRequirements.Initialization;
            LoadList(applicationRequirements);

            var webServices = Resources.WebServicesViewModel_Header;

            var serviceDetails = CreateServiceDetailsSummary(applicationRequirements);
            var otherServices = await CreateOtherServicesSummary(applicationRequirements);

            var testRunner = new TestServicesListViewModel(webServices, _userInfoProvider, serviceDetails, otherServices, _diagnosticLoggingHandlerFactory);
            testRunner.Instructions = string.Format(Resources.WebServices_Instructions_Format, applicationRequirements.ApplicationNameAlias);
            TestRunner = testRunner;
            IsVisible = true;
        }

        public async Task ProcessDeepLink(DeepLinkArgs deepLinkArgs)
        {
            // Tests run before the save, so a link asking for both saves the results of that run.
            if (deepLinkArgs.RunTests)
            {
                await TestRunner.TestServices();
            }

            if (deepLinkArgs.SaveResults)
            {
                var folderPath = string.IsNullOrWhiteSpace(deepLinkArgs.OutputFolder) ? DefaultFolderPath : deepLinkArgs.OutputFolder;
                await TestRunner.SaveTestReport(folderPath);
            }
        }

        public void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // Delta is positive when the wheel turns away from the user, so an offset of 300 with
            // a delta of 120 becomes 180 and the view scrolls up.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
        }

        private IEnumerable<ServiceDetail> CreateServiceDetailsSummary(IApplicationRequirements requirements)
        {
            // Copies the service details first, then appends every other service; duplicates
            // between the two lists are kept here.
            var tests = requirements.ServiceDetails.ToList();
            foreach (var service in requirements.OtherServices)
            {
                tests.Add(service);
            }

            return tests;
        }

        public async Task<IEnumerable<ServiceDetail>> CreateOtherServicesSummary(IApplicationRequirements app)
        {
            var otherServices = new List<ServiceDetail>();

            // Awaiting an already finished task returns at once, so calling this after
            // AppSelected's await costs nothing extra.
            await app.Initialization;

            otherServices.AddRange(app.OtherServices);

            // Distinct keeps the first entry of each group that the comparer treats as equal and
            // runs lazily, each time the result is enumerated.
            return otherServices.Distinct(new ServicesSummaryNameComparer());
        }

        private void LoadList(IApplicationRequirements applicationRequirements)
        {
            // Cleared first so that selecting another app replaces the list instead of adding to
            // it.
            _tests.Clear();
            _tests.AddRange(applicationRequirements.ServiceDetails);
            _tests.AddRange(applicationRequirements.OtherServices);
        }
    }
}
