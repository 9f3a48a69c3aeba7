using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Drarovia.Scatter
{
	public class ObservableRangeCollection<T> : ObservableCollection<T>
	{
		/// <summary>
		/// Shadows the base event, so handlers subscribed through INotifyPropertyChanged are raised
		/// only by the private helper below.
		/// </summary>
		protected override event PropertyChangedEventHandler PropertyChanged;

		public void SetContent(IEnumerable<T> values)
		{
			// Changes go to Items directly so no per-item notifications fire; one Reset follows.
			Items.Clear();
			foreach (T value in values)
			{
				Items.Add(value);
			}
			
			OnPropertyChanged("Count");
			OnPropertyChanged("Item[]");
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		private void OnPropertyChanged(string property)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(property));
		}
	}
}
