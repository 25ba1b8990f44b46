/*
 * Header item that acts as its own WPF command for opening the update stage, exported through MEF
 * with a new instance per import. It can execute only after IAppUpdate reports that an update has
 * been applied. CanExecuteChanged is raised when the update status changes or when CommandManager
 * suggests a requery. IsEnabled mirrors the applied state for binding. The stage is Lazy, so it is
 * created on first use.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Input;
using Caliburn.Micro;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.Desktop.Update;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.Header
{
    [Export(typeof (IRightHeaderItem))]
    [Export(typeof (UpdatesIconViewModel))]
    [Name("UpdatesIconViewModel")]
    [Order("", "UserStatusViewModel")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class UpdatesIconViewModel : PropertyChangedBase, IRightHeaderItem, ICommand
    {
        private readonly Lazy<IStage> _stage;
        private readonly IAppUpdate _appUpdate;
        private bool _isEnabled;

        [ImportingConstructor]
        public UpdatesIconViewModel(
            [Import(Stages.UpdateStageViewModel.UpdateStageName)] Lazy<IStage> stage,
            IAppUpdate appUpdate)
        {
            _stage = stage;
            _appUpdate = appUpdate;
            _appUpdate.AppUpdateStatusChanged += AppUpdateStatusChanged;
            _isEnabled = false;

            CommandManager.RequerySuggested += RequerySuggested;
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Raises a change notification on every assignment, even when the value is the
                // same.
                _isEnabled = value;
                NotifyOfPropertyChange(() => IsEnabled);
            }
        }

        private void AppUpdateStatusChanged(object sender, AppUpdateStatusChangedEventArgs args)
        {
            // The command state is requeried before IsEnabled changes. CanExecute reads the
            // applied state from IAppUpdate, while IsEnabled takes it from the event arguments.
            OnCanExecuteChanged();
            IsEnabled = args.UpdateHasBeenApplied;
        }

        private  void RequerySuggested(object sender, EventArgs e)
        {
            OnCanExecuteChanged();
        }

        public void ShowUpdates()
        {
            _stage.Value.Show();
        }

        public void Execute(object parameter)
        {
            ShowUpdates();
        }

        #region ICommand

        public bool CanExecute(object parameter) => _appUpdate.UpdateHasBeenApplied;

        public event EventHandler CanExecuteChanged;

        protected virtual void OnCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        #endregion
    }
}
