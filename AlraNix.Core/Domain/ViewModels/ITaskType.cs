/*
 * Declares the shared task type contract and two extensions of it: one adds complex order
 * templates for submission, the other adds type settings and complex order views for display.
 */
using System.Collections.Generic;
namespace AlraNix.Domain.ViewModels;

public interface ITaskType : IEntityXmlMainFields
{
    string ControllerName { get; set; }
    string Image16 { get; set; }
    bool IsArchive { get; set; }
    bool NotDeleted { get; set; }

    bool IsStandart { get; set; }

    bool UseComplexOrder { get; set; }
}

/// <summary>
/// Listing IEntityXmlMainFields again adds no members, since ITaskType already inherits it.
/// </summary>
public interface ITaskTypeSubmitModel : ITaskType, IEntityXmlMainFields
{
    List<TaskTypeComplexOrderSubmitModel> ComplexOrderTemplates { get; set; }
}

public interface ITaskTypeViewModel : ITaskType, IEntityXmlMainFields
{
    List<TaskTypeSettingsView> TypeSettings { get; set; }

    List<TaskTypeComplexOrderViewModel> TypeComplexOrder { get; set; }
    bool ComplexOrderCanEditExecutors { get; set; }
}
