namespace AlraNix.Domain.Hubs
{
    /// <summary>
    /// Marks the classes whose static methods with TaskFormSubmitedData.CustomAction are run at
    /// start-up to register the custom form actions (the custom-action scan of Startup).
    /// </summary>
    public interface ITaskFormSubmitedData
    {
    }
}
