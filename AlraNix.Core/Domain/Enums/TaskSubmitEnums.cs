namespace AlraNix.Domain.Enums
{
    /// <summary>
    /// Names of the task form blocks (as posted in BlocksChanged) and the origin of a submit.
    /// </summary>
    public static class TaskSubmitEnums
    {
        public enum SubmitFrom { Web, Portal, Mail, Api }

        public const string name = "name", description = "description", deadline = "deadline", statusid = "statusid",
            priorityid = "priorityid", creatorid = "creatorid", closed = "closed", reactiondate = "reactiondate",
            reactiondatefact = "reactiondatefact", resolutiondatefact = "resolutiondatefact", evaluationid = "evaluationid",
            massincidents = "massincidents", taskexecutors = "taskexecutors", taskparticipants = "taskparticipants",
            taskexecutorgroup = "taskexecutorgroup", taskexpenses = "taskexpenses", assetids = "assetids",
            categoryids = "categoryids", comment = "comment", mainfilelist = "mainfilelist", serviceid = "serviceid", typeid = "typeid";
    }
}
