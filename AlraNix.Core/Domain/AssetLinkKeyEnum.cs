/*
 * Two asset link keys: Default as 1 and ZabbixSoftLink as 2.
 */
namespace AlraNix.Domain
{
    public enum AssetLinkKeyEnum
    {
        Default = 1,
        ZabbixSoftLink = 2
    }
}
