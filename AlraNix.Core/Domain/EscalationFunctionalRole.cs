/*
 * A single escalation functional role, ExecutorManager, with code 1.
 */
namespace AlraNix.Domain
{
    public enum EscalationFunctionalRole
    {
        ExecutorManager = 1 // Менеджер исполнителя
    }
}
