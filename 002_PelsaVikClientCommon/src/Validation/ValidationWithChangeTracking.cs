/*
 * Adds change tracking to the view-model validator. InitChangesTracking records two baselines: a
 * JSON snapshot of the validated members, used by HasChanges, and a map of property values, used
 * by GetChanges. Call it before either one: until then HasChanges compares against a null snapshot
 * and GetChanges returns an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace PelsaVik.Client.Common.Validation
{
	public class ValidationWithChangeTracking<T> : ViewModelValidator<T>
		where T : INotifyPropertyChanged, INotifyDataErrorInfo
	{
		private readonly Dictionary<string, object> _originalPropertyValues = new Dictionary<string, object>();
		private readonly T _viewModel;
		private JToken _originalValues;
		private JsonSerializer _serializer;

		public ValidationWithChangeTracking(T viewModel) : base(viewModel)
		{
			_viewModel = viewModel;
			_serializer = new JsonSerializer();
			_serializer.Formatting = Formatting.Indented;
			_serializer.ContractResolver = new ChangeTrackedContractResolver();
		}

		public void InitChangesTracking()
		{
			_originalValues = JToken.FromObject(_viewModel, _serializer);
			if (_originalPropertyValues.Count > 0)
			{
				_originalPropertyValues.Clear();
			}
			// Records only properties that have validators, reading each value once by reflection.
			foreach (var p in _viewModel.GetType().GetProperties().Where(p => Validators.ContainsKey(p.Name)).ToArray())
			{
				_originalPropertyValues.Add(p.Name, p.GetValue(_viewModel));
			}
		}

		public bool HasChanges()
		{
			JToken curValues = JToken.FromObject(_viewModel, _serializer);
			// Compares serialized values, so a collection changed in place still counts as a
			// change.
			return !JToken.DeepEquals(_originalValues, curValues);
		}

		public Dictionary<string, object> GetChanges()
		{
			Dictionary<string, object> ret = new Dictionary<string, object>();
			if (_originalPropertyValues.Count > 0)
			{
				foreach (var p in _viewModel.GetType().GetProperties().Where(p => Validators.ContainsKey(p.Name)).ToArray().Where(p =>
				{
					object value = null;
					_originalPropertyValues.TryGetValue(p.Name, out value);
					// Compares with object.Equals. A reference-type value changed in place is
					// still the same object as the recorded one, so it is not listed here.
					return !object.Equals(p.GetValue(_viewModel), value);
				}).ToArray())
				{
					ret.Add(p.Name, p.GetValue(_viewModel));
				}
			}
			return ret;
		}
	}
}
