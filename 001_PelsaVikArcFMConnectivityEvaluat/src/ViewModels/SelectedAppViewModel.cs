/*
 * Shows one selected application as a set of evaluator tabs and moves between them. The
 * constructor fills the tab list, in the given order, from the injected evaluators and sets the
 * icon and instructions. Initialize must then run: it hands the application's requirements to each
 * evaluator in turn, so each can load its data and decide whether it is visible. It then activates
 * a tab and replays any deep link on it. Back shows the app-selection view and hides the main view
 * 310 ms later, unless a later Initialize cancels that pending hide first.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using Caliburn.Micro;
    using Contracts;
    using Metrics.Application;
    using PelsaVik.Client.Auth.Contracts;

    public class SelectedAppViewModel : Conductor<IConnectivityEvaluator>.Collection.OneActive
    {
        private readonly AceMainViewModel _mainViewModel;

        private readonly IUserInfoProvider _userInfoProvider;

        private readonly DiagnosticLoggingHandlerFactory _diagnosticLoggingHandlerFactory;

        /// <summary>
        /// Null until Back first runs, hence the null-conditional cancel in Initialize; each Back
        /// call replaces it, so only the latest pending hide can be cancelled.
        /// </summary>
        private CancellationTokenSource _appSelectedCancellation;

        private AppViewModel _selectedApp;

        private string _instructions;

        private ContentControl _iconContent;

        public async Task Initialize(DeepLinkArgs deepLinkArgs)
        {
            // Evaluators are awaited one after another, not in parallel, so every tab has set
            // IsVisible before one is chosen below.
            foreach (var evaluator in Items)
            {
                await evaluator.AppSelected(SelectedApp.Requirements);
            }

            // Stops a pending Back delay so the main view is not collapsed after the user has
            // already come back into an app.
            _appSelectedCancellation?.Cancel();

            if (deepLinkArgs == null)
            {
                // First throws if no evaluator made itself visible.
                await ActivateItemAsync(Items.First(s => s.IsVisible));
            }
            else
            {
                // Tab names match case-insensitively; an unknown or null tab name falls back to
                // the first tab even if that tab is hidden.
                var viewModel = Items.FirstOrDefault(p => string.Equals(p.DeepLinkName, deepLinkArgs.TestTab, System.StringComparison.OrdinalIgnoreCase));
                await ActivateItemAsync(viewModel ?? Items.First());
            }

            if (ActiveItem != null && deepLinkArgs != null)
            {
                await ActiveItem.ProcessDeepLink(deepLinkArgs);
            }
        }

        public SelectedAppViewModel(AceMainViewModel mainViewModel, AppViewModel app, IUserInfoProvider userInfoProvider, DiagnosticLoggingHandlerFactory diagnosticLoggingHandlerFactory, List<IConnectivityEvaluator> evaluators)
        {
            _mainViewModel = mainViewModel;
            _userInfoProvider = userInfoProvider;
            _diagnosticLoggingHandlerFactory = diagnosticLoggingHandlerFactory;
            SelectedApp = app;
            Instructions = app.Requirements.Instructions;
            IconContent = new ContentControl();
            // A resource reference rather than a one-off lookup, so the icon follows the resource
            // registered under PathKey if it is replaced later.
            IconContent.SetResourceReference(ContentControl.ContentProperty, app.PathKey);
            IconContent.InvalidateVisual();
            Items.AddRange(evaluators);
        }

        public ContentControl IconContent
        {
            get
            {
                return _iconContent;
            }

            set
            {
                Set(ref _iconContent, value);
            }
        }

        public AppViewModel SelectedApp
        {
            get
            {
                return _selectedApp;
            }

            set
            {
                Set(ref _selectedApp, value);
            }
        }

        public string Instructions
        {
            get
            {
                return _instructions;
            }

            set
            {
                Set(ref _instructions, value);
            }
        }

        public async Task Back()
        {
            // A new source per call; Initialize cancels it, and the swallowed
            // TaskCanceledException below then skips the collapse.
            _appSelectedCancellation = new CancellationTokenSource();
            _mainViewModel.AppSelectionVisibility = Visibility.Visible;

            try
            {
                await Task.Delay(310, _appSelectedCancellation.Token);
                _mainViewModel.AceMainVisibility = Visibility.Collapsed;
            }
            catch (TaskCanceledException)
            {
            }
        }

        public async Task NextTab(IConnectivityEvaluator currentTab)
        {
            const int FirstTab = 1;
            IConnectivityEvaluator nextTab;

            // A tab not in the list gives IndexOf -1, so this is 0 and the first tab is chosen;
            // from the last tab it equals Items.Count and null is activated.
            var tabIndex = Items.IndexOf(currentTab) + 1;
            if (tabIndex == -1 && Items.Count > FirstTab)
            {
                nextTab = Items[FirstTab];
            }
            else if (tabIndex > -1 && tabIndex < Items.Count)
            {
                nextTab = Items[tabIndex];
            }
            else
            {
                nextTab = null;
            }

            await ActivateItemAsync(nextTab);
        }

        public async Task PreviousTab(IConnectivityEvaluator currentTab)
        {
            const int FirstTab = 1;
            IConnectivityEvaluator previousTab;

            // With three tabs, currentTab at index 2 gives 1, so the middle tab is activated.
            var tabIndex = Items.IndexOf(currentTab) - 1;
            if (tabIndex == -1 && Items.Count > FirstTab)
            {
                previousTab = Items[FirstTab];
            }
            else if (tabIndex > -1 && tabIndex < Items.Count - 1)
            {
                previousTab = Items[tabIndex];
            }
            else
            {
                previousTab = null;
            }

            await ActivateItemAsync(previousTab);
        }
    }
}
