/*
 * Holds separate validity flags for main and additional fields; Valid requires both.
 */
namespace AlraNix.Domain.ViewModels;

public class CheckTaskTypeRequiredFieldsResult
{
    public bool MainFieldsValid { get; set; }
    public bool AddFieldsValid { get; set; }

    public bool Valid => MainFieldsValid && AddFieldsValid;
}
