/*
 * Contract for a setting that is filled from a string and rendered as text for list views.
 */
namespace AlraNix.Domain.Models.TaskTypeCustomSettings
{
    public interface ICustomSetting
    {
        void InitByString(string source);
        string ToStringForListView();
    }
}
