/*
 * A log entry stored through sqlite-net with an auto-incremented key in column "_id";
 * ActionDateTime falls back to LogDate until it is given a value.
 */
using SQLite;
using System;

namespace NorviTo.Shared.Models
{
    public class Log
    {
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int Id { get; set; }
        public int LogTypeId { get; set; }
        public string Message { get; set; }
        public string SubMessage { get; set; }
        public int StationId { get; set; }
        public DateTime LogDate { get; set; }
        private DateTime _actionDateTime;
        public DateTime ActionDateTime
        {
            get
            {
                // MinValue is the field's default, so an unset value, or one explicitly set to
                // MinValue, reads as LogDate.
                if (_actionDateTime == DateTime.MinValue)
                    return LogDate;
                return _actionDateTime;
            }
            set
            {
                _actionDateTime = value;
            }
        }
    }
}
