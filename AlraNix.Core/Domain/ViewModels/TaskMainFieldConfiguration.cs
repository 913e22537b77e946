/*
 * Describes how each built-in task field behaves when a task type is configured. MainField is a
 * bag of display and behaviour flags, and TaskMainFieldConfiguration.GetMainField maps a
 * TaskMainFieldsEnum value to a newly built MainField with its flags preset and its labels
 * resolved from the general resource set. Nothing is cached or shared, so each call does fresh
 * resource lookups and returns an independent instance that a caller may change without affecting
 * later calls. Enum values without an arm yield a MainField with every flag false and no names.
 */
#nullable enable
namespace AlraNix.Domain.ViewModels;

/// <summary>
/// The bool flags default to false, so each arm in GetMainField only has to list what differs; the
/// few explicit false assignments there change nothing.
/// </summary>
public class MainField
{
    /// <summary>
    /// Makes the nullable DefaultValueForEditBlock start as false rather than null; object
    /// initializers run after this constructor, so the explicit null in the Expenses arm does
    /// override it.
    /// </summary>
    public MainField() => DefaultValueForEditBlock = false;

    /// <summary>
    /// Which enum value this configuration describes; the fallback arm leaves it at the enum's
    /// default value.
    /// </summary>
    public TaskMainFieldsEnum FieldType { get; set; }
    /// <summary>
    /// Localized label resolved when the object is built; the fallback arm leaves it null.
    /// </summary>
    public string? DefaultName { get; set; }
    /// <summary>
    /// True for every configured field except Name, Description and IsCommentHiddenForClient.
    /// </summary>
    public bool HasNoDefaultValue { get; set; }
    /// <summary>
    /// True for every configured field except Status; the fallback arm leaves it false.
    /// </summary>
    public bool HasRolePermissions { get; set; }
    /// <summary>
    /// Non-null only for Expenses, which has its own message, and for Executors, ExecutorGroups and
    /// Participants, which share one resource key.
    /// </summary>
    public string? MessageInsteadOfPermissionTable { get; set; }
    /// <summary>
    /// Set for Priority, IsCommentHiddenForClient and SystemFields, and for every field that also
    /// has HasNoCreateBlock.
    /// </summary>
    public bool HasNoSelectRequired { get; set; }
    /// <summary>
    /// Set for Lifetime, Expenses, Creator, Executors, ExecutorGroups, Participants and Issuer.
    /// </summary>
    public bool HasNoCreateBlock { get; set; }

    // Нельзя изменить при редактировании заявки
    public bool WhenEditTaskCannotChange { get; set; }

    // поле .TaskMainFields имеет свои имена при разных действиях.
    public bool HasCustomNames { get; set; }
    /// <summary>
    /// EditCustomName and AllowEnterCustomName are filled only for Files and Comment; every other
    /// field leaves both null.
    /// </summary>
    public string? EditCustomName { get; set; }
    public string? AllowEnterCustomName { get; set; }
    /// <summary>
    /// Three-state value: false from the constructor, null only for Expenses; no arm sets it to
    /// true.
    /// </summary>
    public bool? DefaultValueForEditBlock { get; set; }
}

/// <summary>
/// Holds no state; GetMainField is its only member.
/// </summary>
public class TaskMainFieldConfiguration
{
    /// <summary>
    /// The switch expression picks one arm per enum value and calls ResourceHelper.GeneralResource
    /// for every name that arm sets. For example, Lifetime comes back with HasNoCreateBlock,
    /// HasNoSelectRequired and WhenEditTaskCannotChange all true and no custom names. Unlisted
    /// values reach the discard arm.
    /// </summary>
    public static MainField GetMainField(TaskMainFieldsEnum mainField) => mainField switch
    {
        TaskMainFieldsEnum.Name =>
            new MainField
            {
                FieldType = TaskMainFieldsEnum.Name, DefaultName = ResourceHelper.GeneralResource("Task.Name"),
                HasRolePermissions = true, HasCustomNames = false, WhenEditTaskCannotChange = false
            },

        TaskMainFieldsEnum.Description =>
            new MainField
            {
                FieldType = TaskMainFieldsEnum.Description,
                DefaultName = ResourceHelper.GeneralResource("Task.Description"), HasRolePermissions = true,
                HasCustomNames = false, WhenEditTaskCannotChange = false
            },

        TaskMainFieldsEnum.Status =>
            new MainField
            {
                FieldType = TaskMainFieldsEnum.Status, DefaultName = ResourceHelper.GeneralResource("Task.Status"),
                HasNoDefaultValue = true, HasRolePermissions = false
            },

        TaskMainFieldsEnum.Priority =>
            new MainField
            {
                FieldType = TaskMainFieldsEnum.Priority, DefaultName = ResourceHelper.GeneralResource("Task.Priority"),
                HasNoDefaultValue = true, HasRolePermissions = true, HasNoSelectRequired = true
            },

        TaskMainFieldsEnum.Deadline =>
            new MainField
            {
                FieldType = TaskMainFieldsEnum.Deadline, DefaultName = ResourceHelper.GeneralResource("Task.Deadline"),
                HasNoDefaultValue = true, HasRolePermissions = true
            },

        TaskMainFieldsEnum.Categories =>
            new MainField
            {
                FieldType = TaskMainFieldsEnum.Categories,
                DefaultName = ResourceHelper.GeneralResource("Task.TaskCategories"), HasNoDefaultValue = true,
                HasRolePermissions = true
            },

        TaskMainFieldsEnum.Files => new MainField
        {
            FieldType = TaskMainFieldsEnum.Files, DefaultName = ResourceHelper.GeneralResource("Task.AttachedFiles"),
            HasNoDefaultValue = true, HasRolePermissions = true,
            EditCustomName = ResourceHelper.GeneralResource("TaskType.MainFieldFilesEditName"),
            AllowEnterCustomName = ResourceHelper.GeneralResource("TaskType.MainFieldFilesAllowEnterName")
        },

        TaskMainFieldsEnum.Assets =>
            new MainField
            {
                FieldType = TaskMainFieldsEnum.Assets, DefaultName = ResourceHelper.GeneralResource("Task.Actives"),
                HasNoDefaultValue = true, HasRolePermissions = true
            },

        TaskMainFieldsEnum.Comment => new MainField
        {
            FieldType = TaskMainFieldsEnum.Comment, DefaultName = ResourceHelper.GeneralResource("Task.Comment"),
            HasNoDefaultValue = true, HasRolePermissions = true,
            AllowEnterCustomName = ResourceHelper.GeneralResource("TaskType.MainFieldFilesAllowEnterName"),
            EditCustomName = ResourceHelper.GeneralResource("TaskType.MainFieldFilesAllowEnterName")
        },

        TaskMainFieldsEnum.IsCommentHiddenForClient =>
            new MainField
            {
                FieldType = TaskMainFieldsEnum.IsCommentHiddenForClient,
                DefaultName = ResourceHelper.GeneralResource("Task.HideComments"), HasNoSelectRequired = true,
                HasRolePermissions = true
            },

        TaskMainFieldsEnum.Lifetime =>
            new MainField
            {
                FieldType = TaskMainFieldsEnum.Lifetime,
                DefaultName = ResourceHelper.GeneralResource("Task.LifeCycle"), HasNoDefaultValue = true,
                HasRolePermissions = true, HasNoSelectRequired = true, HasNoCreateBlock = true,
                WhenEditTaskCannotChange = true
            },

        TaskMainFieldsEnum.Expenses => new MainField
        {
            FieldType = TaskMainFieldsEnum.Expenses, DefaultName = ResourceHelper.GeneralResource("Task.Expenses"),
            HasNoDefaultValue = true, HasRolePermissions = true, HasNoCreateBlock = true, HasNoSelectRequired = true,
            DefaultValueForEditBlock = null,
            MessageInsteadOfPermissionTable = ResourceHelper.GeneralResource("TaskType.MainFieldExpencesMessage")
        },

        TaskMainFieldsEnum.Creator =>
            new MainField
            {
                FieldType = TaskMainFieldsEnum.Creator, DefaultName = ResourceHelper.GeneralResource("Task.Opener"),
                HasNoDefaultValue = true, HasRolePermissions = true, HasNoCreateBlock = true,
                HasNoSelectRequired = true
            },

        TaskMainFieldsEnum.Executors => new MainField
        {
            FieldType = TaskMainFieldsEnum.Executors, DefaultName = ResourceHelper.GeneralResource("Task.Executors"),
            HasNoDefaultValue = true, HasRolePermissions = true, HasNoCreateBlock = true, HasNoSelectRequired = true,
            WhenEditTaskCannotChange = true,
            MessageInsteadOfPermissionTable = ResourceHelper.GeneralResource("TaskType.MainFiedlExecutorsMessage")
        },
        TaskMainFieldsEnum.ExecutorGroups => new MainField
        {
            FieldType = TaskMainFieldsEnum.ExecutorGroups,
            DefaultName = ResourceHelper.GeneralResource("Task.ExecutorGroup"),
            HasNoDefaultValue = true, HasRolePermissions = true, HasNoCreateBlock = true, HasNoSelectRequired = true,
            WhenEditTaskCannotChange = true,
            MessageInsteadOfPermissionTable = ResourceHelper.GeneralResource("TaskType.MainFiedlExecutorsMessage")
        },

        TaskMainFieldsEnum.Participants => new MainField
        {
            FieldType = TaskMainFieldsEnum.Participants,
            DefaultName = ResourceHelper.GeneralResource("Task.Observers"),
            HasNoDefaultValue = true, HasRolePermissions = true, HasNoCreateBlock = true, HasNoSelectRequired = true,
            WhenEditTaskCannotChange = true,
            MessageInsteadOfPermissionTable = ResourceHelper.GeneralResource("TaskType.MainFiedlExecutorsMessage")
        },

        TaskMainFieldsEnum.SystemFields =>
            new MainField
            {
                FieldType = TaskMainFieldsEnum.SystemFields,
                DefaultName = ResourceHelper.GeneralResource("Task.SystemAttribute"), HasNoDefaultValue = true,
                HasRolePermissions = true, HasNoSelectRequired = true
            },

        TaskMainFieldsEnum.Issuer =>
            new MainField
            {
                FieldType = TaskMainFieldsEnum.Issuer, DefaultName = ResourceHelper.GeneralResource("Task.Issuer"),
                HasNoCreateBlock = true, HasNoDefaultValue = true, HasNoSelectRequired = true,
                HasRolePermissions = true
            },

        _ => new MainField()
    };
}
