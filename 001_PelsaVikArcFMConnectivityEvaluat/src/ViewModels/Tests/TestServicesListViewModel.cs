/*
 * Runs a set of service tests in parallel, tracks their progress and results, and saves everything
 * as a PDF report. The constructor splits services into tests that have URLs and untested services
 * that lack them, and gives each one a callback into ProcessTestCompletion. TestServices starts or
 * stops a run, guarded by _lock and a CancellationTokenSource created per run. Each completion
 * updates a shared result dictionary, which drives the completed count, the percentage and the
 * failure flag. SaveTestReport renders both lists into a PDF, and an int flag swapped with
 * Interlocked lets only one save run at a time.
 */
using Caliburn.Micro;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.Desktop.Common;
using PelsaVik.Desktop.Common.ViewModels;
using PelsaVik.Metrics.Application;
using PelsaVik.Services.Common.SDK.Extensions;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.Tests;

public class TestServicesListViewModel : Conductor<TestServicesListViewModel>.Collection.OneActive
{
    /// <summary>
    /// This path is relative, so it resolves against the process's current working directory.
    /// </summary>
    private const string DefaultFolderPath = @".\Reports\";
    private readonly IUserInfoProvider _userInfoProvider;
    private readonly DiagnosticLoggingHandlerFactory _diagnosticLoggingHandlerFactory;
    private bool _isVisible = true;
    /// <summary>
    /// Holds only services that have URLs. Only these are run, counted in NumberOfTests and shown
    /// in TestResults.
    /// </summary>
    private readonly BindableCollection<ServiceStatusViewModel> _tests;
    /// <summary>
    /// Holds services without URLs. They are never run here and appear only in the saved report.
    /// </summary>
    private readonly BindableCollection<ServiceStatusViewModel> _untestedServices;
    /// <summary>
    /// Makes the check-and-set of TestsRunning atomic and serializes writes of the completed count.
    /// </summary>
    readonly object _lock = new();

    /// <summary>
    /// Maps each test to its latest non-cancelled status for the current run. A repeated completion
    /// for the same test overwrites its entry, and the map is cleared when each run starts.
    /// </summary>
    private readonly ConcurrentDictionary<ICloudServiceTest, TestResultEnum> _testResultDictionary = [];

    private bool _testsRunning;
    private bool _hasPreviousTab;
    private string? _testingStatus;
    private int _numberOfTestsCompleted;
    private int _numberOfTests;
    private bool _anyTestFailed;
    private double _percentageOfTestsCompleted;

    /// <summary>
    /// Replaced at the start of each run and kept afterwards. After a stop, its token stays
    /// cancelled, so completions are ignored until the next run.
    /// </summary>
    private CancellationTokenSource? _cts;

    public TextHeaderViewModel Header { get; }

    public TestServicesListViewModel(string header,
        IUserInfoProvider userInfoProvider,
        IEnumerable<ServiceDetail> tests,
        IEnumerable<ServiceDetail> nonTestedServices,
        DiagnosticLoggingHandlerFactory diagnosticLoggingHandlerFactory)
    {
        Header = new TextHeaderViewModel(header);
        // A service is a test only if Urls is non-null and non-empty. Its completion callback
        // feeds ProcessTestCompletion.
        _tests = new BindableCollection<ServiceStatusViewModel>(tests
            .Where(s => s.Urls != null && s.Urls.Any())
            .Select(t => new ServiceStatusViewModel(t, f =>
                {
                    ProcessTestCompletion(f);
                }, diagnosticLoggingHandlerFactory)));

        // Applies the opposite filter to the second input, so a service with URLs in that list is
        // dropped.
        _untestedServices = new BindableCollection<ServiceStatusViewModel>(nonTestedServices
            .Where(s => s.Urls == null || !s.Urls.Any())
            .Select(t => new ServiceStatusViewModel(t, f =>
            {
                ProcessTestCompletion(f);
            }, diagnosticLoggingHandlerFactory)));
        _userInfoProvider = userInfoProvider;
        _diagnosticLoggingHandlerFactory = diagnosticLoggingHandlerFactory;

        TestResults = CreateTestResultsCollectionView();
        NumberOfTests = _tests.Count;
        // Shows the initial status as 0 completed out of the test count.
        TestingStatus = string.Format(Resources.TestingStatus_Format, _numberOfTestsCompleted, _numberOfTests);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => Set(ref _isVisible, value);
    }

    public string? Instructions
    {
        get => _instructions;
        set => Set(ref _instructions, value);
    }

    public bool TestsRunning
    {
        get => _testsRunning;
        set
        {
            if (Set(ref _testsRunning, value))
            {
                NotifyOfPropertyChange(() => TestsNotRunning);
            }
        }
    }

    public bool TestsNotRunning => !TestsRunning;

    public string? TestingStatus
    {
        get => _testingStatus;
        set => Set(ref _testingStatus, value);
    }

    public int NumberOfTests
    {
        get => _numberOfTests;
        set
        {
            Set(ref _numberOfTests, value);
            // Recomputes the percentage every time the setter runs, even when the value did not
            // change. With zero tests, 0.0/0 yields NaN.
            PercentageOfTestsCompleted = (double)NumberOfTestsCompleted / NumberOfTests * 100;
        }
    }

    public int NumberOfTestsCompleted
    {
        get => _numberOfTestsCompleted;
        set
        {
            // Set returns true only on a real change, so the status text and the percentage update
            // only then. For example, 3 of 12 gives 25.
            if (Set(ref _numberOfTestsCompleted, value))
            {
                TestingStatus = string.Format(Resources.TestingStatus_Format, _numberOfTestsCompleted, _numberOfTests);
                PercentageOfTestsCompleted = (double)NumberOfTestsCompleted / NumberOfTests * 100;
            }
        }
    }

    public double PercentageOfTestsCompleted
    {
        get => _percentageOfTestsCompleted;
        set => Set(ref _percentageOfTestsCompleted, value);
    }

    public bool AnyTestFailed
    {
        get => _anyTestFailed;
        set => Set(ref _anyTestFailed, value);
    }

    public bool HasPreviousTab
    {
        get => _hasPreviousTab;
        set => Set(ref _hasPreviousTab, value);
    }

    /// <summary>
    /// Uses an int instead of a bool so that SaveTestReport can test and clear the flag atomically
    /// with Interlocked.Exchange: 1 means enabled and 0 means disabled.
    /// </summary>
    private int _isOpenTestReportEnabled = 1;  // we want to debounce the button press

    public bool IsOpenTestReportEnabled
    {
        get => _isOpenTestReportEnabled != 0;
        set
        {
            // Skips the notification when the value is unchanged.
            if (value == (_isOpenTestReportEnabled!=0)) return;
            _isOpenTestReportEnabled = value? 1 : 0;
            NotifyOfPropertyChange(() => IsOpenTestReportEnabled);
        }
    }

    public ListCollectionView TestResults { get; set; }

    /// <summary> run tests </summary>
    public async Task TestServices()
    {
        // A second call while a run is active works as a stop. It cancels the old token, keeps it
        // so late results are not recorded, clears TestsRunning and returns without starting new
        // tests. The first call's await then completes and clears TestsRunning again.
        _cts?.Cancel();
        // Inside the lock, only one caller can move TestsRunning from false to true, so two
        // concurrent starts cannot both begin a run.
        lock (_lock)
        {
            if (TestsRunning)
            {
                TestsRunning = false;
                return;
            }
            TestsRunning = true;
        }
        // The token source is created only after the lock decides that a new run starts.
        _cts = new CancellationTokenSource();
        AnyTestFailed = false;
        NumberOfTestsCompleted = 0;
        // Clears the earlier run's results so the count and the failure flag start fresh.
        _testResultDictionary.Clear();

        var ctsClosure = _cts; // capture the _cts object but don't hold on to it via the lambda
        // Runs every test through ParallelForEach and waits for all of them. A cancelled test
        // surfaces as TaskCanceledException and is swallowed so that it does not fault the run.
        await _tests.ParallelForEach(async test =>
        {
            try
            {
                await test.RunTest(ctsClosure.Token);
            }
            catch (TaskCanceledException)
            {
                // do nothing
            }
        });
        lock (_lock)
        {
            TestsRunning = false;
        }
        // Re-applies sorting and grouping once every result is in.
        TestResults.Refresh();
    }

    public void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var scrollViewer = (System.Windows.Controls.ScrollViewer)sender;
        // Delta is positive when the wheel rolls up, so subtracting it moves the view up by that
        // amount.
        scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
    }

    public async Task<string?> SaveTestReport(string folderPath)
    {
        // Exchange sets the flag to 0 and returns its old value. A value other than 1 means
        // another save is in progress, so the call returns null without saving.
        if (1!=Interlocked.Exchange(ref _isOpenTestReportEnabled,0)) return null; // debounce the button press
        NotifyOfPropertyChange(() => IsOpenTestReportEnabled);
        string? pdfFilename=null;
        try
        {
            // The report covers both tested and untested services. Union drops any item that
            // appears in both lists.
            var report = new WebServiceReport(_tests.Union(_untestedServices), Header.Text!, _userInfoProvider);
            var doc = report.CreateDocument();
            doc.UseCmykColor = true;

            var pdf = new PdfDocumentRenderer(true) { Document = doc };
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // need to register the encoding provider to use CP1252

            pdf.RenderDocument();

            // The file name carries the header text and a local timestamp to the second.
            var filename = Path.Combine(folderPath, $@"Report-{Header.Text}-{DateTime.Now:yyyyMMddTHHmmss}.pdf");
            var dir = Path.GetDirectoryName(filename);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            pdf.Save(filename);
            pdfFilename = filename;
        }
        catch (Exception ex)
        {
            // Any failure while rendering or saving is logged, and null is returned so callers
            // skip opening the file.
            Log.Error(ex, "Error creating report");
            pdfFilename = null;
        }

        // Keeps the button disabled for one more second, whether the save succeeded or failed,
        // before enabling it again.
        await Task.Delay(1000); //debounce the button press
        Interlocked.Exchange(ref _isOpenTestReportEnabled,1);
        NotifyOfPropertyChange(() => IsOpenTestReportEnabled);
        return pdfFilename;
    }

    public async Task OpenTestReport()
    {
        try
        {
            // A null result means the save failed or was skipped because another save was running.
            var filePath = await SaveTestReport(DefaultFolderPath); 
            if (filePath !=null)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath) {UseShellExecute = true});
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error opening report");
        }
    }

    public void OpenReportsLocation()
    {
        var folderName = AppDomain.CurrentDomain.BaseDirectory + @"Reports";
        if (!Directory.Exists(folderName))
        {
            Directory.CreateDirectory(folderName);
        }
        try
        {
            // Opening a folder path through the shell shows it in the file manager.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folderName ?? "") {UseShellExecute = true});
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error opening reports location");
        }
    }

    private ListCollectionView CreateTestResultsCollectionView()
    {
        // Builds the view over the tested services only.
        ListCollectionView view = new CollectionViewSource { Source = _tests }.View as
            ListCollectionView;

        // Sorts by result status and then by name. Live sorting and live grouping move items as
        // their status changes during a run.
        view.SortDescriptions.Add(new SortDescription
            { PropertyName = "TestResultStatus", Direction = ListSortDirection.Ascending });
        view.SortDescriptions.Add(new SortDescription
            { PropertyName = "ServiceName", Direction = ListSortDirection.Ascending });
        view.IsLiveSorting = true;
        view.GroupDescriptions.Add(new PropertyGroupDescription { PropertyName = "TestResultStatus" });
        view.IsLiveGrouping = true;
        ((System.Collections.Specialized.INotifyCollectionChanged)view).CollectionChanged += (s, e) =>
        {
            // When a removal leaves no current item, the view moves to the next one so that a
            // selection remains.
            if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Remove) return;
            if (view.CurrentItem == null)
            {
                view.MoveCurrentToNext();
            }
        };
        return view;
    }


    private void ProcessTestCompletion(ICloudServiceTest test)
    {
        // Drops results that arrive after a stop, so late completions cannot change the counts.
        if (_cts is { Token.IsCancellationRequested: true }) return;
        if (test.TestResultStatus == TestResultEnum.Cancelled) return;
        // The result is stored before the count is taken, so the count includes this test.
        _testResultDictionary[test] = test.TestResultStatus;
        // Only successes count as completed, so progress reaches 100% only when every test
        // succeeds. For example, 7 passes out of 10 gives 70% even if the other 3 failed.
        // Counted and set under the lock, so a stale count is never written last.
        lock (_lock)
            NumberOfTestsCompleted = _testResultDictionary.Count(p => p.Value == TestResultEnum.Succeeded);
        // While a run is active, the flag is only ever raised by the check below. Once no run is
        // active, it is recomputed from all stored results.
        lock (_lock)
        {
            if (!TestsRunning)
                AnyTestFailed = _testResultDictionary.Any(p => p.Value == TestResultEnum.Failed);
        }

        // Raises the flag for a failed test even while other tests are still running.
        if (test.TestSucceeded == false)
        {
            AnyTestFailed = true;
        }
    }

    private string? _instructions;

    /// <summary>
    /// Runs the tests first and waits for them to finish, then saves the report if asked. An empty
    /// or whitespace output folder falls back to the default Reports path.
    /// </summary>
    public async Task ProcessDeepLink(DeepLinkArgs deepLinkArgs)
    {
        if (deepLinkArgs.RunTests)
            await TestServices();
        if (deepLinkArgs.SaveResults)
        {
            string outputFolder = string.IsNullOrWhiteSpace(deepLinkArgs.OutputFolder)
                ? DefaultFolderPath
                : deepLinkArgs.OutputFolder;
            await SaveTestReport(outputFolder);
        }
    }
}
