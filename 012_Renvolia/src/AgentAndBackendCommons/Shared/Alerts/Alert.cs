using AgentAndBackendCommons.Shared.Enums;
using System;
using System.Diagnostics;

namespace AgentAndBackendCommons.Shared.Alerts
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class Alert
    {

        public int Index { get; set; }

        public PrtAlertSeverityLevelTc? SeverityLevel { get; set; }

        public PrtAlertTrainingLevelTc? TrainingLevel { get; set; }

        public PrtAlertGroupTc? Group { get; set; }

        public int? GroupIndex { get; set; }

        public int? Location { get; set; }

        public PrtAlertCodeTc? Code { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// This object indicates the amount of time the alert has been present since the printer's local operational clock was last initialized.
        /// </summary>
        public TimeSpan? Time { get; set; }

        /// <summary>
        /// Joins seven members with '-' in a fixed order and leaves out Time. A null member prints
        /// as empty text, so an alert with only Location 3 set reads "3------".
        /// </summary>
        public override string ToString()
            => $"{Location}-{Group}-{Code}-{SeverityLevel}-{Description}-{TrainingLevel}-{GroupIndex}";
    }
}
