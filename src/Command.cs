/*
 * Adapts WPF commands to the DataModel. The base class subscribes to the model's
 * CommandStateChanged event when it is constructed and re-raises it as CanExecuteChanged, so bound
 * controls query CanExecute again. The new-group command is always executable and asks the model
 * to create a group.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Drarovia.Scatter
{
	public abstract class ItemsCommandBase : ICommand
    {
        protected DataModel DataModel { get; private set; }
        public ItemsCommandBase(DataModel dataModel)
        {
            DataModel = dataModel;
            dataModel.CommandStateChanged += OnSelectionChanged;
        }

        /// <summary>
        /// Handles CommandStateChanged, which the model raises after recalculating its enabled
        /// flags, not only on selection changes.
        /// </summary>
        private void OnSelectionChanged(object sender, EventArgs e)
        {
            var ev = CanExecuteChanged;
            if (ev != null)
            {
                ev(this, new EventArgs());
            }
        }

        public abstract void Execute(object parameter);

        public abstract bool CanExecute(object parameter);

        public event EventHandler CanExecuteChanged;
    }

    public class NewGroupCommand : ItemsCommandBase
    {
        public NewGroupCommand(DataModel dataModel)
            : base(dataModel)
        {
        }

        public override void Execute(object parameter)
        {
            // CanExecute always returns true here, so this check never blocks the call.
            if (CanExecute(parameter))
                this.DataModel.CreateNewGroup();
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;
    }
}
