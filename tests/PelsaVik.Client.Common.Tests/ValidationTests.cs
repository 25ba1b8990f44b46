/*
 * Tests the validation helper that checks data-annotation rules when a property changes, raises
 * and clears errors and tracks changes against a baseline, and the aggregator that merges change,
 * error and initialization notifications from several view models. SettingsViewModel hands all
 * error reporting to its validator and only raises PropertyChanged in its setters, which the tests
 * rely on to trigger validation.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Nito.Mvvm;
using PelsaVik.Client.Common;
using PelsaVik.Client.Common.Validation;
using PelsaVik.Client.Common.Validation.Aggregation;
using Xunit;

namespace PelsaVik.Client.Common.Tests;

public class SettingsViewModel : INotifyPropertyChanged, INotifyDataErrorInfo
{
    private string _name = "first";
    private int _port = 80;

    public SettingsViewModel()
    {
        // Created in the constructor because the ErrorsChanged accessors, HasErrors and GetErrors
        // all go straight to it.
        Validator = new ValidationWithChangeTracking<SettingsViewModel>(this);
    }

    public ValidationWithChangeTracking<SettingsViewModel> Validator { get; }

    [Required(ErrorMessage = "Name is required")]
    public string Name
    {
        get => _name;
        set { _name = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Port carries no validation rule but is still change tracked.
    /// </summary>
    [ChangeTrackedProperty]
    public int Port
    {
        get => _port;
        set { _port = value; OnPropertyChanged(); }
    }

    /// <summary>No validation attribute, so neither validated nor change tracked.</summary>
    public string Note { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged
    {
        add => Validator.ErrorsChanged += value;
        remove => Validator.ErrorsChanged -= value;
    }

    public bool HasErrors => Validator.HasErrors;
    public IEnumerable GetErrors(string propertyName) => Validator.GetErrors(propertyName);

    private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public class ValidationTests
{
    /// <summary>
    /// Caps each wait at ten seconds, so an event that never comes fails the test instead of
    /// hanging it.
    /// </summary>
    private static async Task<T> Within<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task A_changed_property_is_validated_and_its_errors_are_raised_and_cleared()
    {
        var vm = new SettingsViewModel();
        var raised = new TaskCompletionSource<string>();
        // The test waits for the event through this source rather than checking right after the
        // setter.
        vm.ErrorsChanged += (_, e) => raised.TrySetResult(e.PropertyName);

        vm.Name = "";

        Assert.Equal(nameof(SettingsViewModel.Name), await Within(raised.Task));
        Assert.True(vm.HasErrors);
        Assert.Equal(new[] { "Name is required" }, vm.GetErrors(nameof(SettingsViewModel.Name)).Cast<string>());

        // A completed source ignores later TrySetResult calls, so a fresh one is needed to see the
        // next event.
        raised = new TaskCompletionSource<string>();
        vm.Name = "second";
        await Within(raised.Task);
        Assert.False(vm.HasErrors);
        // Once cleared, a property's errors are null, not an empty list.
        Assert.Null(vm.GetErrors(nameof(SettingsViewModel.Name)));
    }

    [Fact]
    public async Task Entity_level_errors_are_given_only_when_supported()
    {
        var vm = new SettingsViewModel { Name = null };
        await vm.Validator.ValidateAllAsync();

        // Entity-level errors, asked for with a null or empty name, stay null until
        // SupportEntityLevelErrors is turned on; then they hold the property errors, here the Name
        // message.
        Assert.Null(vm.Validator.GetErrors(null));
        vm.Validator.SupportEntityLevelErrors = true;
        Assert.Equal(new[] { "Name is required" }, vm.Validator.GetErrors("").Cast<string>());
    }

    [Fact]
    public void Change_tracking_compares_only_validated_properties_against_the_baseline()
    {
        var vm = new SettingsViewModel();
        // Before InitChangesTracking there is no baseline and so no changes.
        Assert.Empty(vm.Validator.GetChanges());
        vm.Validator.InitChangesTracking();

        vm.Note = "not tracked";
        Assert.False(vm.Validator.HasChanges());

        // Changing Port from 80 to 8080 shows as one change holding the new value; the unchanged
        // Name does not appear.
        vm.Port = 8080;
        Assert.True(vm.Validator.HasChanges());
        Assert.Equal(8080, Assert.Single(vm.Validator.GetChanges(), c => c.Key == nameof(SettingsViewModel.Port)).Value);
        Assert.DoesNotContain(vm.Validator.GetChanges(), c => c.Key == nameof(SettingsViewModel.Name));

        // Calling it again takes the current values as the new baseline.
        vm.Validator.InitChangesTracking();
        Assert.False(vm.Validator.HasChanges());
        Assert.Empty(vm.Validator.GetChanges());
    }
}

public class AggregatorTests
{
    /// <summary>
    /// Wraps a task so it can be connected as something with pending initialization.
    /// </summary>
    private class Initializing : IAsyncInitialization
    {
        public Initializing(Task task)
        {
            InitializationNotifier = NotifyTask.Create(task);
        }

        public NotifyTask InitializationNotifier { get; }
        public Task Initialization => InitializationNotifier.Task;
    }

    [Fact]
    public async Task A_connected_screen_forwards_changes_errors_and_initialization()
    {
        var aggregator = new ViewModelAggregator();
        var vm = new SettingsViewModel();
        var pending = new TaskCompletionSource();
        var initializing = new Initializing(pending.Task);
        var changed = new TaskCompletionSource<object>();
        var errors = new TaskCompletionSource<object>();
        var initialized = new TaskCompletionSource<object>();
        aggregator.Changes.PropertyChanged += (s, _) => changed.TrySetResult(s);
        aggregator.Errors.ErrorsChanged += (s, _) => errors.TrySetResult(s);
        aggregator.Initialization.PropertyChanged += (s, _) => initialized.TrySetResult(s);

        aggregator.Connect(vm);
        // Connecting the same view model twice keeps one source, and it is not an initialization
        // source since it has no initialization.
        aggregator.Connect(vm);
        aggregator.Connect(initializing);
        Assert.Single(aggregator.Changes.Sources);
        Assert.Empty(aggregator.Initialization.Sources.OfType<SettingsViewModel>());

        vm.Name = null;
        Assert.Same(vm, await changed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Same(vm, await errors.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(aggregator.Errors.HasErrors);

        Assert.False(aggregator.Initialization.AllCompleted);
        pending.SetResult();
        // The initialization event fires once the pending task finishes, with the NotifyTask as
        // sender.
        Assert.Same(initializing.InitializationNotifier, await initialized.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(aggregator.Initialization.AllSuccessfullyCompleted);

        // Disconnecting drops every source, and their errors with them.
        aggregator.DisconnectAll();
        Assert.Empty(aggregator.Changes.Sources);
        Assert.False(aggregator.Errors.HasErrors);
    }
}
