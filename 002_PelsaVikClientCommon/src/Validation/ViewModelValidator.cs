using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaVik.Client.Common.Validation
{
	/// <summary>
	/// Runs each property's validation attributes whenever the view model reports that property
	/// changed, and raises ErrorsChanged through the creating thread's context.
	/// </summary>
	public class ViewModelValidator<T> : IDisposable, INotifyDataErrorInfo
		where T : INotifyPropertyChanged, INotifyDataErrorInfo
	{
		private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeValidations;
		private readonly ConcurrentDictionary<string, IEnumerable<string>> _errors;
		private readonly Dictionary<string, Func<object, object>> _propertyGetters;
		private readonly SynchronizationContext _syncContext;
		private readonly T _viewModel;

		public ViewModelValidator(T viewModel)
		{
			// Captured at construction, so create this on the UI thread if ErrorsChanged handlers
			// touch UI.
			_syncContext = SynchronizationContext.Current ?? new SynchronizationContext();

			_viewModel = viewModel;

			// save validators.
			var properties = viewModel.GetType().GetProperties().Select(p => new { Property = p, Validations = GetValidations(p) }).Where(x => x.Validations.Any()).ToArray();
			Validators = properties.ToDictionary(p => p.Property.Name, p => p.Validations);

			_errors = new ConcurrentDictionary<string, IEnumerable<string>>();
			_activeValidations = new ConcurrentDictionary<string, CancellationTokenSource>();
			_propertyGetters = properties.ToDictionary(p => p.Property.Name, p => GetValueGetter(p.Property));

			// The subscription keeps this validator alive as long as the view model; Dispose
			// removes it.
			viewModel.PropertyChanged += ViewModelPropertyChanged;
		}

		protected Dictionary<string, ValidationAttribute[]> Validators { get; }

		public bool HasErrors => _errors.Any();
		public bool IsValid => !HasErrors;

		public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

		/// <summary>
		/// A null or empty name returns every error only when SupportEntityLevelErrors is set;
		/// otherwise it returns null.
		/// </summary>
		public IEnumerable GetErrors(string propertyName)
		{
			if (string.IsNullOrEmpty(propertyName))
			{
				if (!SupportEntityLevelErrors)
					return null;
				//Root error requested - give all.
				return _errors.Values.SelectMany(p => p);
			}

			IEnumerable<string> propertyErrors;
			return _errors.TryGetValue(propertyName, out propertyErrors)
				? propertyErrors
				: null;
		}

		public bool SupportEntityLevelErrors { get; set; }

		public async Task ValidateAllAsync()
		{
			await Task.WhenAll(_propertyGetters.Keys.Select(ValidateProperty));
		}

		[Obsolete("Use ValidateAllAsync and HasErrors instead")]
		public async Task<bool> AllPropertiesValidAsync()
		{
			if (HasErrors)
			{
				return false;
			}
			return await Task.Run(() =>
			{
				foreach (var p in _propertyGetters)
				{
					var propertyValue = _propertyGetters[p.Key](_viewModel);
					if (Validators[p.Key].Any(v => !v.IsValid(propertyValue)))
						return false;
				}

				return true;
			});
		}

		/// <summary>
		/// async void, because event handlers must return void; exceptions here are not observable
		/// by callers.
		/// </summary>
		private async void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			await ValidateProperty(e.PropertyName);
		}

		/// <summary>
		/// Names without validators, including null for a change to all properties, are ignored.
		/// </summary>
		private async Task ValidateProperty(string propertyName)
		{
			if (propertyName != null && _propertyGetters.TryGetValue(propertyName, out var propertyGetter))
			{
				// If we are validating as a result of a change, cancel any active validation. The
				// cancel and an older run's check-and-write share a lock, so that run either writes
				// before this one starts or not at all.
				lock (_activeValidations)
				{
					if (_activeValidations.TryGetValue(propertyName, out var currentValidation))
					{
						currentValidation.Cancel();
					}
				}

				// 1) create a new cancellation token we can cancel if this property is changed again
				var cts = new CancellationTokenSource();
				// Replaces the older source, so only the newest run for a property can publish its
				// results.
				_activeValidations[propertyName] = cts;

				// 2) Spin a new validation task attached to the new token
				try
				{
					// Passing cts.Token means a run cancelled before it starts throws
					// TaskCanceledException instead of running.
					await Task.Run(() =>
					{
						var propertyValue = propertyGetter(_viewModel);
						var errors = Validators[propertyName]
							.Where(v => !v.IsValid(propertyValue))
							.Select(v => v.FormatErrorMessage(propertyName)).ToArray();

						// 3) Observe the cancellation token; it's better if we cancel before triggering the err
						// changes and handling the results of this task, so we halt the broadcasting if we have
						// a stale call to broadcast on.
						lock (_activeValidations)
						{
							if (cts.IsCancellationRequested)
								return;

							if (errors.Any())
							{
								_errors[propertyName] = errors.ToArray();
							}
							else
							{
								_errors.TryRemove(propertyName, out var _);
							}
						}

						NotifyErrorsChanged(propertyName);
					}, cts.Token);
				}
				catch (TaskCanceledException)
				{
					//task cancelled ok. 
				}
			}
		}


		private static ValidationAttribute[] GetValidations(PropertyInfo property)
		{
			return property.GetCustomAttributes(true).OfType<ValidationAttribute>().ToArray();
		}

		/// <summary>
		/// Uses reflection on every call; the getter is cached per property but not compiled.
		/// </summary>
		private static Func<object, object> GetValueGetter(PropertyInfo property)
		{
			return viewmodel => property.GetValue(viewmodel, null);
		}

		/// <summary>
		/// Posts rather than sends, so handlers run later and never inside the validation task.
		/// </summary>
		public void NotifyErrorsChanged(string propertyName)
		{
			var handler = ErrorsChanged;
			if (handler != null)
			{
				_syncContext.Post(
					state => handler(_viewModel, new DataErrorsChangedEventArgs(propertyName)),
					null);
			}
		}

		public void Dispose()
		{
			if (_viewModel != null)
				_viewModel.PropertyChanged -= ViewModelPropertyChanged;
		}
	}
}
