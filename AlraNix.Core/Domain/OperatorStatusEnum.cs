/*
 * Operator states: Stop 0, Start 1, Unpause 2, Pause 3.
 */
namespace AlraNix.Domain
{
    public enum OperatorStatusEnum
    {
        Stop = 0,
        Start = 1,
        Unpause = 2,
        Pause = 3
    }
}
