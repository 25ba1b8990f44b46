/*
 * Serves as the base for stage screens. Each stage gets a DisplayName that raises a notification
 * only when the value changes, a Name that subclasses set, and Show and Close methods that start
 * Caliburn activation and deactivation.
 */
using System.ComponentModel;
using Caliburn.Micro;
using PelsaVik.Desktop.Common.Interfaces;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.Stages
{
    public abstract class StageViewModelBase : Screen, IStage
    {
        protected StageViewModelBase()
        {
        }

        private string _displayName = string.Empty;

        public override string DisplayName
        {
            get => _displayName;
            set
            {
                if (value == _displayName) return;
                _displayName = value;
                NotifyOfPropertyChange(()=>DisplayName);
            }
        }

        public string Name { get; protected set; }

        /// <summary>
        /// Deactivates the stage without closing it. The returned task is not awaited, so Close
        /// returns before deactivation finishes.
        /// </summary>
        public virtual void Close()
        {
            ((IDeactivate)this).DeactivateAsync(false, default);
        }

        public virtual void Show()
        {
            ((IActivate)this).ActivateAsync(default);
        }
    }
}
