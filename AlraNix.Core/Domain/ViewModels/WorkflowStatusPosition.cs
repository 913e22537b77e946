/*
 * Layout data for a workflow diagram: status box coordinates, position lists and the connections
 * between statuses with label and curve settings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
    public class WorkflowStatusPosition
    {
        #region Fields

        public int CorTop;

        public int CorLeft;

        public int WorkflowStatusId;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// A new position starts at left 40 and top 40.
        /// </summary>
        public WorkflowStatusPosition()
        {
            CorLeft = 40;
            CorTop = 40;
        }

        #endregion Constructor
    }

    public class WorkflowStatusPositions
    {
        public List<WorkflowStatusPosition> Statuses;

        /// <summary>
        /// Starts with an empty list, as does Connections below.
        /// </summary>
        public WorkflowStatusPositions()
        {
            Statuses = new List<WorkflowStatusPosition>();
        }
    }

    public class WorkflowStatusConnections
    {
        public List<WorkflowStatusConnection> Connections;

        public WorkflowStatusConnections()
        {
            Connections = new List<WorkflowStatusConnection>();
        }

        public class WorkflowStatusConnection
        {
            public int SourceId { get; set; }
            public int TargetId { get; set; }
            public string Title { get; set; }
            /// <summary>
            /// An int, not a bool.
            /// </summary>
            public int IsAuto { get; set; }
            public double LabelLocation { get; set; }
            public double CurvinessX { get; set; }
            public double CurvinessY { get; set; }
        }
    }
}
