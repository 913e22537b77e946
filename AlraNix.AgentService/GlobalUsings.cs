// The workers use Task next to AlraNix.Domain.Models (which has a Task entity): Task is the
// threading one here.
global using Task = System.Threading.Tasks.Task;
