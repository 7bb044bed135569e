using NorviTo.Shared.Interfaces;
using System;

namespace NorviTo.Shared.BaseClasses
{
    /// <summary>
    /// Gives every view model the shared settings and a busy flag that notifies views when it
    /// changes.
    /// </summary>
    public class BaseViewModel
    {
        protected readonly ISettings settings;
        
        bool _isBusy;
        
        /// <summary>
        /// Used to notify any listening view that the state of the IsBusy property has changed...
        /// </summary>
        public event EventHandler IsBusyChanged = delegate { };
        
        /// <summary>
        /// Used to flag whether or not something is running in the background...
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                // The event fires on every set, even when the value has not changed, so listeners
                // may be called repeatedly with the same state.
                _isBusy = value;
                
                IsBusyChanged(this, EventArgs.Empty);
            }
        }

        public BaseViewModel(ISettings settings)
        {
            this.settings = settings;
        }
    }
}
