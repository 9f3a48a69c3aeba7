using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Drarovia.Scatter
{
	public class ObservableRangeCollection<T> : ObservableCollection<T>
	{
		/// <summary>
		/// Overrides the base event, so handlers subscribed through INotifyPropertyChanged are kept
		/// here; the base class's own notifications reach them through OnPropertyChanged below.
		/// </summary>
		protected override event PropertyChangedEventHandler PropertyChanged;

		protected override void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, e);
		}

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
			OnPropertyChanged(new PropertyChangedEventArgs(property));
		}
	}
}
