using NorviTo.Shared.BaseClasses;
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using System;
using System.Collections.Generic;

namespace NorviTo.Shared.ViewModels
{
    /// <summary>
    /// Holds the logs of the chosen type; setting LogType loads them and raises OnLogsChanged.
    /// </summary>
    public class LogViewerViewModel : BaseViewModel
    {
        private INorviToRepository _repo;

        // used to notify the view that a new set of logs has been loaded...
        public event EventHandler OnLogsChanged = delegate { };

        public List<Log> Logs { get; private set; }

        LogType _logType = LogType.All;
        public LogType LogType
        {
            get
            {
                return _logType;
            }
            set
            {
                _logType = value;

                LoadLogs();
            }
        }

        public LogViewerViewModel(INorviToRepository repo, ISettings settings) : base(settings)
        {
            _repo = repo;
            Logs = new List<Log>();
        }

        private async void LoadLogs()
        {
            IsBusy = true;

            try
            {
                Logs = _logType == LogType.All ? await _repo.GetAllLogsAsync() : await _repo.GetLogsByType(_logType);
            }
            finally
            {
                IsBusy = false;
            }

            OnLogsChanged(this, EventArgs.Empty);
        }
    }
}
